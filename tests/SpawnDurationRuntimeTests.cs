/*
 * Checks that the spawn duration component stops emission only once delay plus duration has
 * passed, here 0.5 s plus 1 s for 1.5 s in all. A zero duration leaves emission running.
 */
using UnityEngine;
using Xunit;

public class SpawnDurationRuntimeTests {
    readonly GameObject root = TestScene.Root();

    ParticleSystem Host(float delay, float duration) {
        var host = TestScene.Child(root, Vector3.zero);
        var ps = host.AddComponent<ParticleSystem>();
        var spawn = host.AddComponent<SpawnDurationRuntime>();
        spawn.Delay = delay;
        spawn.Duration = duration;
        root.SetActive(true);
        return ps;
    }

    [Fact]
    public void EmissionStopsAfterDelayPlusDurationAndNotBefore() {
        var ps = Host(0.5f, 1f);
        // 1.4 s is still short of 1.5, and the next 0.2 s passes it.
        TestScene.Run(1.4f);
        Assert.True(ps.isEmitting);
        TestScene.Run(0.2f);
        Assert.False(ps.isEmitting);
    }

    [Fact]
    public void WithoutADurationEmissionGoesOn() {
        var ps = Host(0.5f, 0f);
        TestScene.Run(3f);
        Assert.True(ps.isEmitting);
    }
}
