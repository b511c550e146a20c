using UnityEngine;

/// <summary>
/// Stops a host ParticleSystem's emission after <see cref="Delay"/> plus
/// <see cref="Duration"/> seconds from being enabled. A non-positive
/// duration leaves emission running.
/// </summary>
public class SpawnDurationRuntime : MonoBehaviour {
    public float Delay;
    public float Duration;

    ParticleSystem ps;

    void Awake() {
        ps = GetComponent<ParticleSystem>();
    }

    void OnEnable() {
        // Invoke uses scaled time. Each enable schedules another stop.
        if (Duration > 0f)
            Invoke(nameof(StopEmission), Delay + Duration);
    }

    void StopEmission() {
        // StopEmitting lets alive particles finish their lifetimes.
        if (ps != null)
            ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
