/*
 * Assembles one scene tree under an inactive root: a scoped, shouldered pistol with
 * EyeReliefAutoStock and the player body and options in GM, a particle host with
 * ParticleAffectorCoordinator and SpawnDurationRuntime seen by a main camera, a renderer with
 * CryErosionDriver, and two ComponentActivateRandomRuntime parts in group 1. Main moves time
 * forward only through Run. Run steps UnityHost one FrameTime at a time and, after each frame,
 * pulls the pistol back so that its StockPos lies on the shoulder point taken at setup. Between
 * runs, the Print methods read results straight from the scene objects. m_stockPos and m_shoulder
 * are shared by Main, Run and PrintStock, so Main must set them before the first Run.
 */
using System;
using System.Linq;
using FistVR;
using GarlaTro.Breech;
using UnityEngine;

// Does the host's part that Unity and H3VR do in the game: builds one scene with the
// stand-ins, sets the inspector fields before it activates the root (as a prefab does),
// runs frames and prints what each component computed.
internal static class Program
{
    /// <summary>
    /// Equal to the host's default Time.fixedDeltaTime of 0.02 s, so each Step normally sends one
    /// FixedUpdate.
    /// </summary>
    private const float FrameTime = 0.02f;

    private static Transform m_stockPos;
    /// <summary>
    /// The world point where StockPos starts: (0, 0, -0.3), because the pistol sits at the origin
    /// with no rotation.
    /// </summary>
    private static Vector3 m_shoulder;

    private static void Main()
    {
        // A fixed seed makes Random.value repeat from run to run, so the printed choice of active
        // parts is the same each time.
        UnityEngine.Random.InitState(7);
        GameObject root = new GameObject("Scene");
        // UpdateState sends Awake and OnEnable only once activeInHierarchy is true, and every
        // child checks its parents, so nothing added below fires until the root is activated.
        root.SetActive(false);

        // A pistol with a scope, held and shouldered; the head 3 cm behind the scope's eye point.
        GameObject pistol = Child(root, "Pistol", Vector3.zero);
        m_stockPos = Child(pistol, "StockPos", new Vector3(0f, 0f, -0.3f)).transform;
        m_shoulder = m_stockPos.position;
        Child(pistol, "Scope", new Vector3(0f, 0.05f, 0f)).AddComponent<PIPScope>().eyeReliefOcular = 0.08f;
        FVRFireArm firearm = pistol.AddComponent<FVRFireArm>();
        firearm.StockPos = m_stockPos;
        firearm.HasActiveShoulderStock = true;
        firearm.IsHeld = true;
        firearm.ShoulderStabilized = true;
        firearm.AltGrip = Child(pistol, "AltGrip", new Vector3(0f, -0.05f, 0.1f)).AddComponent<FVRAlternateGrip>();
        firearm.AltGrip.FunctionalityEnabled = true;
        EyeReliefAutoStock autoStock = pistol.AddComponent<EyeReliefAutoStock>();
        GameObject body = Child(root, "PlayerBody", Vector3.zero);
        GM.CurrentPlayerBody = body.AddComponent<FVRPlayerBody>();
        // z = -0.11 is the scope's 0.08 m eye relief plus 0.03 m; the scope lies in the pistol's z
        // = 0 plane.
        GM.CurrentPlayerBody.Head = Child(body, "Head", new Vector3(0f, 0.05f, -0.11f)).transform;
        GM.Options = new GameOptions();
        GM.Options.ControlOptions.UseVirtualStock = true;

        // A particle host: gravity towards a target, a beam between two anchors, a timed emission.
        GameObject host = Child(root, "Particles", new Vector3(0f, 0f, 2f));
        ParticleSystem particles = host.AddComponent<ParticleSystem>();
        // With 0.02 s frames, Simulate turns 200 per second into exactly 4 new particles a frame,
        // and each one lives 150 frames.
        particles.emissionRate = 200f;
        particles.startLifetime = 3f;
        host.AddComponent<ParticleSystemRenderer>();
        Transform target = Child(root, "GravityTarget", new Vector3(0f, 1f, 2f)).transform;
        ParticleAffectorCoordinator affector = host.AddComponent<ParticleAffectorCoordinator>();
        affector.GravityEntries = new[] { new ParticleAffectorCoordinator.GravityEntry { Accel = 3f, Target = target } };
        affector.HasBeam = true;
        affector.Beam.SourceTransform = Child(root, "BeamSource", new Vector3(-1f, 0f, 2f)).transform;
        affector.Beam.DestTransform = Child(root, "BeamDest", new Vector3(1f, 0f, 2f)).transform;
        SpawnDurationRuntime spawnDuration = host.AddComponent<SpawnDurationRuntime>();
        spawnDuration.Delay = 0.5f;
        spawnDuration.Duration = 1f;
        GameObject viewer = Child(root, "Camera", new Vector3(0f, 1f, -3f));
        // Camera.main finds a camera by this tag, and only while the camera is active and enabled.
        viewer.tag = "MainCamera";
        viewer.AddComponent<Camera>();

        // A renderer that dissolves, and two parts in one random group.
        GameObject shell = Child(root, "Shell", Vector3.zero);
        Renderer shellRenderer = shell.AddComponent<Renderer>();
        CryErosionDriver erosion = shell.AddComponent<CryErosionDriver>();
        GameObject attachments = Child(root, "Attachments", Vector3.zero);
        GameObject[] parts = { Child(attachments, "PartA", Vector3.zero), Child(attachments, "PartB", Vector3.zero) };
        for (int i = 0; i < parts.Length; i++)
        {
            ComponentActivateRandomRuntime random = parts[i].AddComponent<ComponentActivateRandomRuntime>();
            random.Group = 1;
            random.Probability = 0.5f;
            random.SelectionStart = 0.5f * i;
        }

        // Refresh walks the tree parents first and, on each object, in the order its components
        // were added, sending Awake and then OnEnable.
        root.SetActive(true);
        Console.WriteLine("ComponentActivateRandomRuntime: active parts: "
                          + string.Join(", ", parts.Where(p => p.activeSelf).Select(p => p.name)));

        // Time.time reaches 0.02, 0.52, 1.12, 2.02 and 3.02 s after the successive Run calls.
        Run(FrameTime);
        PrintErosion("start", shellRenderer);
        erosion.BurnOver(1f);
        Run(0.5f);
        PrintErosion("midway", shellRenderer);
        PrintParticles(particles, target);
        Run(0.6f);
        PrintErosion("end", shellRenderer);
        erosion.Restore();
        PrintErosion("after Restore()", shellRenderer);
        PrintStock("aiming", autoStock);
        Run(0.9f);
        PrintParticles(particles, target);
        firearm.IsHeld = false;
        Run(1f);
        PrintStock("let go", autoStock);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        GameObject child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.position = position;
        return child;
    }

    // Frames of the host. As the game's virtual stock does, the gun is kept with its
    // stock point at the shoulder.
    private static void Run(float seconds)
    {
        // The 1 ms margin absorbs float drift: 25 additions of 0.02 can land just under 0.5, and
        // without the margin Run(0.5) would take a 26th frame.
        for (float t = 0f; t < seconds - 0.001f; t += FrameTime)
        {
            UnityHost.Step(FrameTime);
            // The shift only translates the gun, leaving its rotation alone, so any local move of
            // StockPos shows up as the whole gun sliding forward or back.
            Transform gun = m_stockPos.parent;
            gun.position = gun.position + (m_shoulder - m_stockPos.position);
        }
    }

    private static void PrintStock(string when, EyeReliefAutoStock autoStock)
    {
        // Adding back the starting local z of -0.3 gives the shift from the start position,
        // printed with its sign.
        Console.WriteLine($"EyeReliefAutoStock at {Time.time:F2} s, {when}: stock shift "
                          + $"{m_stockPos.localPosition.z + 0.3f:+0.000;-0.000} m, IsEngaged {autoStock.IsEngaged}");
    }

    private static void PrintParticles(ParticleSystem particles, Transform target)
    {
        ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[particles.particleCount];
        int count = particles.GetParticles(buffer);
        // Needs at least one live particle, because Average throws on an empty sequence.
        float meanDistance = buffer.Take(count).Average(p => (p.position - target.position).magnitude);
        Console.WriteLine($"Particles at {Time.time:F2} s: {count} particles, isEmitting {particles.isEmitting}, "
                          + $"mean distance to the gravity target {meanDistance:F3} m");
    }

    private static void PrintErosion(string when, Renderer renderer)
    {
        // GetPropertyBlock fills a copy of the block; a property that was never set reads as 0, so
        // _ErosionValue prints 0.00 until something writes it.
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        Console.WriteLine($"CryErosionDriver {when}: _ErosionValue {block.GetFloat(Shader.PropertyToID("_ErosionValue")):F2}, "
                          + $"renderer enabled {renderer.enabled}");
    }
}
