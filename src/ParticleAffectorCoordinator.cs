using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Coordinator component placed on a particle host GameObject.
///
/// Runs each frame after the simulation, reads the host ParticleSystem's
/// per-particle state, and applies a composite of effects:
///
///   - Beam placement of newly spawned particles along a source/destination line
///   - Per-spawn location offsets and extra initial velocities
///   - Per-particle gravity pull towards a target (radial or around an axis)
///   - Optional linear gravity drag and curve-driven drag toward a wind vector
///   - Per-particle rotational vortex around an axis
///   - Inheritance of the emitter's per-frame motion
///   - Alignment of particle rotation to the viewer camera
///
/// Also disables the particle renderer beyond a configurable camera distance.
/// </summary>
public class ParticleAffectorCoordinator : MonoBehaviour {

    /// <summary>
    /// Beam-layer config: source and destination anchors with offsets.
    /// </summary>
    [Serializable]
    public struct BeamConfig {
        public Transform SourceTransform;
        public Vector3 SourceOffset;
        public Transform DestTransform;
        public Vector3 DestOffset;
        public bool HasLine;
    }

    /// <summary>One inspector-populated gravity source.</summary>
    [Serializable]
    public struct GravityEntry {
        public bool UseAxis;
        /// <summary>Gravity field strength at the source.</summary>
        public float Accel;
        /// <summary>
        /// Distance-weight tuning. 0 = keep constant field intensity,
        /// positive = taper out with distance.
        /// </summary>
        public float Decay;
        public Vector3 Axis;
        public Transform Target;
    }

    /// <summary>
    /// One "offset from emitter origin" layer. The direction is rotated by
    /// the shape aim and scaled by a random value in [ScaleMin, ScaleMax].
    /// </summary>
    [Serializable]
    public struct LocationOffsetEntry {
        public Vector3 Direction;
        public float ScaleMin;
        public float ScaleMax;
    }

    /// <summary>
    /// One "extra initial velocity sample" layer. The runtime samples a
    /// direction inside the configured cone, applies the static rotation, then
    /// scales by a random magnitude in [SpeedMin, SpeedMax].
    /// </summary>
    [Serializable]
    public struct VelocityExtraEntry {
        public Vector3 Direction;
        public float ConeAngleDeg;
        public float SpeedMin;
        public float SpeedMax;
    }

    /// <summary>One inspector-populated vortex: rotational field around an axis.</summary>
    [Serializable]
    public struct VortexEntry {
        public float Speed;
        public float Decay;
        public Vector3 Axis;
        public Transform Target;
        public float Drag;
    }

    public ParticleSystem Ps;

    public bool HasBeam;
    public BeamConfig Beam;

    public LocationOffsetEntry[] LocationOffsets;

    /// <summary>
    /// Optional per-layer scale curves as "time,value;time,value" key strings.
    /// When present for a layer, the curve replaces the ScaleMin/ScaleMax lerp.
    /// </summary>
    public string[] LocationOffsetScaleCurveKeysStrs;
    [NonSerialized] AnimationCurve[] _locationOffsetScaleCurves;

    public VelocityExtraEntry[] VelocityExtras;

    public GravityEntry[] GravityEntries;
    public VortexEntry[] VortexEntries;

    /// <summary>
    /// Scalar linear velocity damping applied after the gravity pass.
    /// </summary>
    public bool HasGravityDrag;
    public float GravityDrag;

    /// <summary>
    /// Optional per-frame drag-strength curve, evaluated at
    /// <c>1 - remainingLife/startLifetime</c>. Drives the rate at which each
    /// particle's velocity is nudged toward <see cref="DragWind"/>.
    /// </summary>
    public bool HasDragCurve;
    public AnimationCurve DragCurve;

    /// <summary>
    /// World-space velocity that <see cref="DragCurve"/> nudges particles toward.
    /// </summary>
    public Vector3 DragWind;

    /// <summary>
    /// Camera distance beyond which the particle renderer is disabled.
    /// Zero disables the cull.
    /// </summary>
    public float MaxCameraDistance;
    [NonSerialized] ParticleSystemRenderer _cullRenderer;
    static Camera s_viewerCamera;

    /// <summary>
    /// Whether alive particles follow the emitter's per-frame motion.
    /// </summary>
    public bool HasMoveRelativeToEmitter;
    public Transform MoveRelEmitter;

    /// <summary>
    /// Blend fraction in [0, 1]: how much of the emitter's per-frame motion
    /// is applied to alive particle positions.
    /// </summary>
    public float MoveRelPositionInherit;

    /// <summary>
    /// Blend fraction in [0, 1]: how much of the emitter's per-frame rotation
    /// is applied to alive particle velocities.
    /// </summary>
    public float MoveRelVelocityInherit;

    /// <summary>
    /// Whether to set each particle's rotation to a screen-plane angle that
    /// aligns the configured axis with the camera's up direction.
    /// </summary>
    public bool HasAlignRotation;
    public Transform AlignParentTransform;

    /// <summary>
    /// Axis to align, in the align parent's local frame.
    /// </summary>
    public Vector3 AlignAxisLocal;

    [NonSerialized] Vector3 _alignTargetWorldDir;

    public Quaternion ShapeAimRotation = Quaternion.identity;
    [NonSerialized] Quaternion _inverseShapeAim = Quaternion.identity;

    ParticleSystem.Particle[] buffer;
    Vector3 beamSourceWorld;
    Vector3 beamDestWorld;
    Vector3 lastEmitterPos;
    Quaternion lastEmitterRot;

    /// <summary>
    /// Random seeds of the particles seen in the previous and current frame,
    /// used to detect newly spawned particles.
    /// </summary>
    HashSet<uint> lastFrameSeeds = new HashSet<uint>();
    HashSet<uint> currentFrameSeeds = new HashSet<uint>();

    void Awake() {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
        var q = ShapeAimRotation;
        // An all-zero quaternion is not a rotation, and inverting it would corrupt every
        // shape-relative direction, so it is treated as identity.
        if (q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0) q = Quaternion.identity;
        _inverseShapeAim = Quaternion.Inverse(q);

        if (LocationOffsetScaleCurveKeysStrs != null && LocationOffsetScaleCurveKeysStrs.Length > 0) {
            _locationOffsetScaleCurves = new AnimationCurve[LocationOffsetScaleCurveKeysStrs.Length];
            for (var i = 0; i < LocationOffsetScaleCurveKeysStrs.Length; i++)
                _locationOffsetScaleCurves[i] = ParseScaleCurveKeysStr(LocationOffsetScaleCurveKeysStrs[i]);
        }

        if (HasBeam) {
            // Cache the beam endpoints once at Awake.
            var srcPos = Beam.SourceTransform != null ? Beam.SourceTransform.position : transform.position;
            // A missing anchor falls back to this object's position. Later anchor movement does
            // not move the beam.
            var dstPos = Beam.DestTransform != null ? Beam.DestTransform.position : transform.position;
            beamSourceWorld = srcPos + Beam.SourceOffset;
            beamDestWorld = dstPos + Beam.DestOffset;

            if (Beam.HasLine) {
                var lr = GetComponent<LineRenderer>();
                if (lr == null) lr = gameObject.AddComponent<LineRenderer>();
                var psRenderer = GetComponent<ParticleSystemRenderer>();
                if (psRenderer != null) lr.material = psRenderer.sharedMaterial;
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, beamSourceWorld);
                lr.SetPosition(1, beamDestWorld);
            }
        }

        if (HasMoveRelativeToEmitter) {
            // Defaults to this object's own transform.
            if (MoveRelEmitter == null) MoveRelEmitter = transform;
            lastEmitterPos = MoveRelEmitter.position;
            lastEmitterRot = MoveRelEmitter.rotation;
        }

        if (HasAlignRotation) {
            var parentRot = AlignParentTransform != null
                ? AlignParentTransform.rotation
                : Quaternion.identity;
            // The direction is fixed here, so the parent rotating later does not change it. A zero
            // AlignAxisLocal gives a zero vector, and alignment is then always skipped.
            _alignTargetWorldDir = (parentRot * AlignAxisLocal).normalized;
        }
    }

    // LateUpdate runs after the ParticleSystem has finished simulating this
    // frame, so our writes land on the final simulated state.
    void LateUpdate() {
        if (Ps == null) return;

        var hasGravity = GravityEntries != null && GravityEntries.Length > 0;
        var hasVortex = VortexEntries != null && VortexEntries.Length > 0;
        var hasLocationOffsets = LocationOffsets != null && LocationOffsets.Length > 0;
        var hasVelocityExtras = VelocityExtras != null && VelocityExtras.Length > 0;

        if (MaxCameraDistance > 0f) UpdateDistanceCull();

        // The distance cull runs above this early-out, so it works even with no particle effect
        // configured.
        if (!HasBeam && !hasLocationOffsets && !hasVelocityExtras && !hasGravity && !hasVortex
            && !HasMoveRelativeToEmitter && !HasAlignRotation && !HasDragCurve) return;

        // The 0.0001 s floor keeps every per-frame term nonzero even when the frame delta is zero.
        var dt = Mathf.Max(Time.deltaTime, 0.0001f);

        // Capture this frame's emitter position and rotation delta
        // before the particle pass.
        var thisFramePos = Vector3.zero;
        var thisFrameRot = Quaternion.identity;
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null) {
            thisFramePos = MoveRelEmitter.position;
            // Rotation since last frame, in world space. It is identity when the emitter did not
            // turn.
            thisFrameRot = MoveRelEmitter.rotation * Quaternion.Inverse(lastEmitterRot);
        }

        var count = Ps.particleCount;
        if (count > 0) {
            // The buffer only grows, with a floor of 64 so small counts don't reallocate as they
            // fluctuate.
            if (buffer == null || buffer.Length < count) buffer = new ParticleSystem.Particle[Mathf.Max(count, 64)];
            // Only the first got entries are valid. That count, not particleCount, bounds every
            // loop and the write-back.
            var got = Ps.GetParticles(buffer);

            // World rotation of the shape, with the authored aim removed.
            var shapeRot = transform.rotation * _inverseShapeAim;

            var beamDelta = HasBeam ? (beamDestWorld - beamSourceWorld) : Vector3.zero;

            // Pre-pass: compute the screen-plane angle that makes the align
            // axis appear to point along the camera's up. The angle is the
            // same for all alive particles.
            var hasAlign = false;
            var alignAngle = 0f;
            if (HasAlignRotation) {
                var viewCam = ResolveViewerCamera();
                if (viewCam != null) {
                    var viewTx = viewCam.transform;
                    // Project the target direction into the camera plane.
                    var f = viewTx.forward;
                    var target = _alignTargetWorldDir - Vector3.Dot(_alignTargetWorldDir, f) * f;
                    // When the axis points along the view direction, its projection vanishes and
                    // the particle rotation is left untouched.
                    if (target.sqrMagnitude > 1e-6f) {
                        // Vector3.Angle is unsigned (0 to 180). The cross product along the view
                        // direction gives the sign for a full signed angle.
                        var raw = Vector3.Angle(viewTx.up, target);
                        var sign = Mathf.Sign(Vector3.Dot(viewTx.forward,
                            Vector3.Cross(viewTx.up, target)));
                        alignAngle = raw * sign;
                        hasAlign = true;
                    }
                }
            }


            currentFrameSeeds.Clear();
            for (var i = 0; i < got; i++) currentFrameSeeds.Add(buffer[i].randomSeed);

            // New particles are counted before the main loop so they can be spread evenly along
            // the beam by index.
            var newInBeam = 0;
            if (HasBeam) {
                for (var i = 0; i < got; i++) {
                    if (!lastFrameSeeds.Contains(buffer[i].randomSeed)) newInBeam++;
                }
            }

            var beamIdx = 0;
            for (var i = 0; i < got; i++) {
                // A particle counts as new when its random seed was absent last frame. The first
                // frame with particles treats all of them as new.
                var isNew = !lastFrameSeeds.Contains(buffer[i].randomSeed);
                var pos = buffer[i].position;
                var vel = buffer[i].velocity;

                if (HasBeam) {
                    // Beam-layer spawn pin: only newly-seen particles get
                    // their position overridden, spread evenly along the beam.
                    if (isNew) {
                        // With 3 new particles, t is 0, 0.5 and 1. A single new particle lands at
                        // the midpoint, which also avoids dividing by zero.
                        var t = newInBeam <= 1
                            ? 0.5f
                            : (float)beamIdx / (newInBeam - 1);
                        pos = beamSourceWorld + beamDelta * t;
                        beamIdx++;
                    }
                }

                if (hasLocationOffsets) {
                    // Per-spawn location offsets; one random draw is shared
                    // by all layers of a particle.
                    if (isNew) {
                        // Every layer reads the same u, so a curve or lerp position is correlated
                        // across layers.
                        var u = UnityEngine.Random.value;
                        for (var k = 0; k < LocationOffsets.Length; k++) {
                            // The curve array may be shorter than LocationOffsets, or hold nulls.
                            // Those layers use the lerp.
                            var curve = (_locationOffsetScaleCurves != null && k < _locationOffsetScaleCurves.Length)
                                ? _locationOffsetScaleCurves[k] : null;
                            var scale = curve != null
                                ? curve.Evaluate(u)
                                : Mathf.Lerp(LocationOffsets[k].ScaleMin, LocationOffsets[k].ScaleMax, u);
                            pos += shapeRot * LocationOffsets[k].Direction * scale;
                        }
                    }
                }

                if (hasVelocityExtras) {
                    // Per-spawn extra velocity: a random direction in the
                    // configured cone, rotated by the shape rotation and scaled
                    // by a random magnitude.
                    if (isNew) {
                        for (var k = 0; k < VelocityExtras.Length; k++) {
                            var theta = UnityEngine.Random.value;
                            var phi = UnityEngine.Random.value;
                            var m = UnityEngine.Random.value;
                            var localDir = RandomDirectionInCone(
                                VelocityExtras[k].Direction,
                                VelocityExtras[k].ConeAngleDeg,
                                theta, phi);
                            var vxMag = Mathf.Lerp(
                                VelocityExtras[k].SpeedMin,
                                VelocityExtras[k].SpeedMax,
                                m);
                            vel += shapeRot * localDir * vxMag;
                        }
                    }
                }

                if (hasGravity) {
                    // Per-particle gravity:
                    //   velocity += dir · (accel / (1 + r² / decay²)) · dt
                    for (var g = 0; g < GravityEntries.Length; g++) {
                        var entry = GravityEntries[g];
                        var sourcePos = entry.Target != null
                            ? entry.Target.position
                            : transform.position;
                        var localDir = entry.Axis.sqrMagnitude > 1e-6f
                            ? entry.Axis.normalized
                            : Vector3.up;
                        // A Decay of 0 keeps the field at full Accel everywhere. With Decay 2 at
                        // distance 2, the strength is Accel / (1 + 4/4) = half of Accel.
                        var decayTerm = entry.Decay > 0f
                            ? 1f / (entry.Decay * entry.Decay)
                            : 0f;

                        // Field direction from particle to source; with
                        // UseAxis it points to the nearest point on the
                        // source axis instead.
                        Vector3 dirVec;
                        if (entry.UseAxis) {
                            var axisWorld = shapeRot * localDir;
                            var toParticle = pos - sourcePos;
                            var along = Vector3.Dot(axisWorld, toParticle);
                            // This vector runs perpendicular to the axis, so the pull never moves
                            // a particle along the axis.
                            dirVec = (sourcePos + axisWorld * along) - pos;
                        } else {
                            dirVec = sourcePos - pos;
                        }

                        var distSq = dirVec.sqrMagnitude;
                        // A particle sitting on the source (or axis) gets no pull, since a zero
                        // vector has no direction to normalize.
                        if (distSq <= 1e-8f) continue;

                        var magnitude = entry.Accel / (1f + decayTerm * distSq);
                        vel += dirVec.normalized * (magnitude * dt);
                    }
                    // Linear damping, applied only when at least one gravity entry exists. A
                    // GravityDrag * dt of 1 zeroes the velocity.
                    if (HasGravityDrag) {
                        vel -= vel * (GravityDrag * dt);
                    }
                }

                if (HasDragCurve && DragCurve != null) {
                    // Curve-driven drag: evaluate the curve at the particle's
                    // normalized age and exponentially pull velocity toward
                    // DragWind.
                    var startLife = buffer[i].startLifetime;
                    // ageT runs from 0 at spawn to 1 at death. A zero start lifetime evaluates the
                    // curve at 0.
                    var ageT = startLife > 0f
                        ? Mathf.Clamp01(1f - buffer[i].remainingLifetime / startLife)
                        : 0f;
                    var dragStrength = DragCurve.Evaluate(ageT);
                    if (dragStrength > 0f) {
                        // The exponential factor makes the pull independent of frame rate. With
                        // strength 2 and dt 0.5, about 63% of the gap to DragWind closes.
                        vel += (DragWind - vel) * (1f - Mathf.Exp(-dragStrength * dt));
                    }
                }

                if (hasVortex) {
                    // Per-particle rotational vortex around an axis; the
                    // tangential speed decays with distance from the axis.
                    for (var v = 0; v < VortexEntries.Length; v++) {
                        var entry = VortexEntries[v];
                        var axisOrigin = entry.Target != null
                            ? entry.Target.position
                            : transform.position;
                        var localAxis = entry.Axis.sqrMagnitude > 1e-6f
                            ? entry.Axis.normalized
                            : Vector3.up;
                        var axisWorld = shapeRot * localAxis;
                        var decayTerm = entry.Decay > 0f ? 1f / (entry.Decay * entry.Decay) : 0f;

                        var toParticle = pos - axisOrigin;
                        var lateral = (axisOrigin + axisWorld * Vector3.Dot(axisWorld, toParticle)) - pos;
                        var rSq = lateral.sqrMagnitude;
                        if (rSq > 1e-8f) {
                            var tangentialSpeed = entry.Speed / (1f + decayTerm * rSq);
                            // The lateral vector points from the particle to the axis, and
                            // crossing it with the axis fixes the spin direction.
                            var tangentDir = Vector3.Cross(lateral.normalized, axisWorld);
                            var targetVel = tangentDir * tangentialSpeed;
                            // A linear blend at rate Drag * dt, unlike the exponential drag curve.
                            // A Drag * dt of 1 snaps to the target velocity.
                            vel += (targetVel - vel) * entry.Drag * dt;
                        }
                    }
                }

                // Particles spawned this frame are skipped, so their spawn placement and velocity
                // are not moved by the emitter.
                if (HasMoveRelativeToEmitter && MoveRelEmitter != null && !isNew) {
                    // Alive particles follow the emitter's motion since the
                    // last frame; newly spawned particles keep their spawn state.
                    if (MoveRelPositionInherit > 0f) {
                        // This rotates the particle about last frame's emitter position by the
                        // rotation delta, then carries it to the new emitter position. With no
                        // rotation, an emitter move of (1,0,0) shifts the particle by the same
                        // amount.
                        var newPosInEmitterFrame = thisFrameRot * (pos - lastEmitterPos) + thisFramePos;
                        pos = Vector3.Lerp(pos, newPosInEmitterFrame, MoveRelPositionInherit);
                    }
                    if (MoveRelVelocityInherit > 0f) {
                        var newVelInEmitterFrame = thisFrameRot * vel;
                        vel = Vector3.Lerp(vel, newVelInEmitterFrame, MoveRelVelocityInherit);
                    }
                }

                if (hasAlign) {
                    // Override the particle rotation with the camera-aligned
                    // angle computed in the pre-pass.
                    buffer[i].rotation = alignAngle;
                }

                buffer[i].position = pos;
                buffer[i].velocity = vel;
            }
            Ps.SetParticles(buffer, got);

            // Snapshot for the next frame.
            var swap = lastFrameSeeds;
            lastFrameSeeds = currentFrameSeeds;
            currentFrameSeeds = swap;
        } else {
            // With no particles alive, the seed history is dropped so the next spawn is detected
            // as new.
            lastFrameSeeds.Clear();
        }

        // Refresh emitter tracking after this frame's particle work.
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null) {
            // thisFramePos was captured before the particle pass, so position and rotation both
            // describe this frame.
            lastEmitterPos = thisFramePos;
            lastEmitterRot = MoveRelEmitter.rotation;
        }
    }

    void UpdateDistanceCull() {
        if (_cullRenderer == null) _cullRenderer = GetComponent<ParticleSystemRenderer>();
        if (_cullRenderer == null) return;
        var cam = ResolveViewerCamera();
        if (cam == null) return;
        var d = (cam.transform.position - transform.position).sqrMagnitude;
        // Squared distances are compared to avoid a square root.
        _cullRenderer.enabled = d <= MaxCameraDistance * MaxCameraDistance;
    }

    static Camera ResolveViewerCamera() {
        // The cache is static, so it is shared by every instance. It is re-resolved once the
        // cached camera is disabled or destroyed.
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        // Prefer Camera.main, then Camera.current, then the first camera.
        s_viewerCamera = Camera.main;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        s_viewerCamera = Camera.current;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        var cams = Camera.allCameras;
        s_viewerCamera = cams != null && cams.Length > 0 ? cams[0] : null;
        return s_viewerCamera;
    }

    static AnimationCurve ParseScaleCurveKeysStr(string keysStr) {
        // A null or empty key string yields a null curve, so that layer falls back to the
        // ScaleMin/ScaleMax lerp.
        if (string.IsNullOrEmpty(keysStr)) return null;
        var keys = keysStr.Split(';');
        var kfs = new Keyframe[keys.Length];
        for (var i = 0; i < keys.Length; i++) {
            var parts = keys[i].Split(',');
            // Each key must be "time,value" with '.' decimals, whatever the machine's locale. A
            // key without a comma or number throws, which aborts Awake.
            var t = float.Parse(parts[0], CultureInfo.InvariantCulture);
            var v = float.Parse(parts[1], CultureInfo.InvariantCulture);
            // Zero tangents give flat keys, so the curve eases between points.
            kfs[i] = new Keyframe(t, v, 0f, 0f);
        }
        return new AnimationCurve(kfs);
    }

    static Vector3 RandomDirectionInCone(Vector3 axis, float halfAngleDeg, float u1, float u2) {
        // u1 in [0, 1] samples the axial component; u2 samples the angle
        // around the axis.
        if (halfAngleDeg >= 179.9f || axis.sqrMagnitude < 1e-8f) {
            // Full sphere, uniform.
            var z = 1f - 2f * u1;
            var r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            var psi = u2 * 2f * Mathf.PI;
            return new Vector3(r * Mathf.Cos(psi), r * Mathf.Sin(psi), z);
        }
        var halfAngleRad = halfAngleDeg * Mathf.Deg2Rad;
        var cosMin = Mathf.Cos(halfAngleRad);
        // cos(t) is uniform on [cosMin, 1]
        var cosT = Mathf.Lerp(cosMin, 1f, u1);
        var sinT = Mathf.Sqrt(Mathf.Max(0f, 1f - cosT * cosT));
        var psi2 = u2 * 2f * Mathf.PI;
        var local = new Vector3(sinT * Mathf.Cos(psi2), sinT * Mathf.Sin(psi2), cosT);
        // The cone is built around +Z, then turned onto the requested axis.
        var toAxis = Quaternion.FromToRotation(Vector3.forward, axis.normalized);
        return toAxis * local;
    }
}
