/*
 * Tests the particle affector component one feature at a time. The host's own emission is zeroed,
 * so the only particles are the ones emitted by hand at the host's origin. Each frame steps the
 * host by 0.02 s and reads the particles back, and expected values are worked out from that step.
 * The features covered are point and axis gravity, curve or range location offsets, coned extra
 * velocity, drag toward a wind by a curve over age, a vortex, following the emitter, alignment to
 * the camera's up, and culling by camera distance.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ParticleAffectorCoordinatorTests {
    const float Dt = TestScene.FrameTime;

    readonly GameObject root = TestScene.Root();
    GameObject host;
    ParticleSystem ps;

    ParticleAffectorCoordinator Coordinator() {
        host = TestScene.Child(root, Vector3.zero);
        ps = host.AddComponent<ParticleSystem>();
        // A zero rate keeps the system from adding particles of its own, so counts and positions
        // come only from Emit.
        ps.emissionRate = 0f;
        return host.AddComponent<ParticleAffectorCoordinator>();
    }

    // Emits at the host, runs one frame and returns the particles.
    ParticleSystem.Particle[] Frame(int emit = 0) {
        root.SetActive(true);
        ps.Emit(emit);
        // Steps the host directly rather than through TestScene.Run, so exactly one 0.02 s frame
        // passes per call.
        UnityHost.Step(Dt);
        var buffer = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(buffer);
        return buffer;
    }

    Transform At(Vector3 position) => TestScene.Child(root, position).transform;

    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

    [Fact]
    public void GravityPullsTowardsTheTargetAndABeamLaysNewParticlesEvenly() {
        var c = Coordinator();
        var target = At(new Vector3(0f, 3f, 0f));
        c.GravityEntries = new[] { new ParticleAffectorCoordinator.GravityEntry { Accel = 5f, Target = target } };
        c.HasBeam = true;
        c.Beam.SourceTransform = At(new Vector3(-2f, 0f, 0f));
        c.Beam.DestTransform = At(new Vector3(2f, 0f, 0f));
        c.Beam.HasLine = true;

        var spawned = Frame(5);
        // Five new particles lie evenly from the beam source at x = -2 to the destination at x =
        // 2, one unit apart: i - 2 gives -2, -1, 0, 1, 2.
        for (var i = 0; i < 5; i++) Near(new Vector3(i - 2f, 0f, 0f), spawned[i].position);
        var line = host.GetComponent<LineRenderer>();
        Near(new Vector3(-2f, 0f, 0f), line.GetPosition(0));
        Near(new Vector3(2f, 0f, 0f), line.GetPosition(1));

        float MeanDistance(ParticleSystem.Particle[] ps) => ps.Average(p => (p.position - target.position).magnitude);
        var before = MeanDistance(spawned);
        ParticleSystem.Particle[] later = null;
        for (var i = 0; i < 10; i++) later = Frame();
        // Ten more frames of 5 units/s² toward the target at y = 3 must cut the mean distance by
        // more than 0.1.
        Assert.True(MeanDistance(later) < before - 0.1f);
    }

    [Fact]
    public void LocationOffsetsUseTheirCurveElseTheScaleRange() {
        var c = Coordinator();
        c.LocationOffsets = new[] {
            new ParticleAffectorCoordinator.LocationOffsetEntry { Direction = Vector3.up },
            new ParticleAffectorCoordinator.LocationOffsetEntry { Direction = new Vector3(1f, 0f, 0f), ScaleMin = 3f, ScaleMax = 3f },
        };
        // The first offset has a constant curve of 2 along up. The second has an empty key string,
        // so it falls back to its fixed scale of 3 along x. Summed, each particle lands at (3, 2,
        // 0).
        c.LocationOffsetScaleCurveKeysStrs = new[] { "0,2;1,2", "" };
        foreach (var p in Frame(3)) Near(new Vector3(3f, 2f, 0f), p.position);
    }

    [Fact]
    public void ExtraVelocityStaysInsideItsConeAndSpeedRange() {
        var c = Coordinator();
        c.VelocityExtras = new[] {
            new ParticleAffectorCoordinator.VelocityExtraEntry { Direction = Vector3.forward, ConeAngleDeg = 10f, SpeedMin = 2f, SpeedMax = 3f },
        };
        // Fifty particles sample the random cone and speed, and the angle bound leaves 0.01° for
        // rounding.
        foreach (var p in Frame(50)) {
            Assert.InRange(p.velocity.magnitude, 2f, 3f);
            Assert.InRange(Vector3.Angle(Vector3.forward, p.velocity), 0f, 10.01f);
        }
    }

    [Fact]
    public void GravityAroundAnAxisPullsSidewaysTaperedAndDragged() {
        var c = Coordinator();
        // The axis runs up through (-1, 7, 0): the nearest point to the particle is (-1, 0, 0).
        c.GravityEntries = new[] {
            new ParticleAffectorCoordinator.GravityEntry { UseAxis = true, Axis = Vector3.up, Accel = 10f, Decay = 1f, Target = At(new Vector3(-1f, 7f, 0f)) },
        };
        // With r = 1 and decay 1 the pull is 10 / 2 = 5, giving 0.1 toward -x after one frame;
        // drag 5 keeps 0.9 of that, so -0.09.
        c.HasGravityDrag = true;
        c.GravityDrag = 5f;
        // accel / (1 + r²/decay²) = 5, times dt, then drag keeps 1 - 5 dt.
        Near(new Vector3(-0.09f, 0f, 0f), Frame(1)[0].velocity);
    }

    [Fact]
    public void TheDragCurveAtTheParticleAgeNudgesTowardsTheWind() {
        var c = Coordinator();
        c.HasDragCurve = true;
        c.DragCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f), new Keyframe(1f, 20f, 0f, 0f));
        c.DragWind = new Vector3(1f, 0f, 0f);
        // A lifetime of 0.08 s puts one frame at a quarter of the life. The flat-tangent keys ease
        // the curve, so it gives 20 × (3·0.25² − 2·0.25³) = 3.125. The velocity then moves that
        // fraction of the way from zero toward the wind.
        ps.startLifetime = 0.08f;
        // Age 0.25 of the life: the curve gives 3.125; 1 - e^(-3.125 dt).
        Near(new Vector3(0.060587f, 0f, 0f), Frame(1)[0].velocity);
    }

    [Fact]
    public void AVortexTurnsParticlesAroundItsAxis() {
        var c = Coordinator();
        c.VortexEntries = new[] {
            new ParticleAffectorCoordinator.VortexEntry { Axis = Vector3.up, Speed = 2f, Drag = 5f, Target = At(new Vector3(-1f, 0f, 0f)) },
        };
        // The particle sits 1 to the +x side of the axis, and up × (1, 0, 0) points along −z. At
        // speed 2, drag 5 over one frame moves the velocity 0.1 of the way there, giving (0, 0,
        // −0.2).
        Near(new Vector3(0f, 0f, -0.2f), Frame(1)[0].velocity);
    }

    [Fact]
    public void AliveParticlesFollowTheEmitterMotion() {
        var c = Coordinator();
        c.HasMoveRelativeToEmitter = true;
        c.MoveRelPositionInherit = 1f;
        c.MoveRelVelocityInherit = 1f;
        c.VelocityExtras = new[] {
            new ParticleAffectorCoordinator.VelocityExtraEntry { Direction = Vector3.forward, SpeedMin = 1f, SpeedMax = 1f },
        };
        Frame(1);
        host.transform.position = new Vector3(1f, 0f, 0f);
        host.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
        var moved = Frame()[0];
        // With full inheritance the particle is carried as if fixed in the emitter. The 90° turn
        // about up swings its forward velocity onto +x, and the move by 1 puts it at x = 1 plus
        // one frame's travel at 1 unit/s.
        Near(new Vector3(1f + Dt, 0f, 0f), moved.position);
        Near(new Vector3(1f, 0f, 0f), moved.velocity);
    }

    [Fact]
    public void RotationAlignsTheAxisWithTheCameraUp() {
        var c = Coordinator();
        At(Vector3.zero).gameObject.AddComponent<Camera>().gameObject.tag = "MainCamera";
        c.HasAlignRotation = true;
        c.AlignAxisLocal = new Vector3(1f, 0f, 0f);
        // The camera at the origin keeps its default up of +y, and the local x axis set here must
        // turn a quarter turn to meet it, read back as −90.
        Assert.Equal(-90f, Frame(1)[0].rotation, 0.01f);
    }

    [Fact]
    public void TheRendererIsCulledBeyondMaxCameraDistance() {
        var c = Coordinator();
        var renderer = host.AddComponent<ParticleSystemRenderer>();
        var cam = At(new Vector3(0f, 0f, -20f));
        cam.gameObject.AddComponent<Camera>().gameObject.tag = "MainCamera";
        c.MaxCameraDistance = 10f;
        // A camera 20 away is beyond the 10 limit, so the renderer is disabled; moved to 5 away,
        // the next frame enables it again.
        Frame();
        Assert.False(renderer.enabled);
        cam.position = new Vector3(0f, 0f, -5f);
        Frame();
        Assert.True(renderer.enabled);
    }
}
