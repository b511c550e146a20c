using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// On Awake, disables its GameObject unless a roll passes. Group 0 rolls alone. Members sharing a
/// nonzero Group under one root share one roll, each accepting its own [SelectionStart,
/// SelectionStart + Probability] range.
/// </summary>
public class ComponentActivateRandomRuntime : MonoBehaviour
{
    public float Probability;
    public int Group;
    public float SelectionStart;

    /// <summary>
    /// These fields are not serialized, so a copied instance starts unresolved and takes part in a
    /// fresh roll.
    /// </summary>
    [NonSerialized]
    private bool rollResolved;
    [NonSerialized]
    private float sharedRoll;

    private void Awake()
    {
        // Probability 1 or more always stays active without rolling.
        if (Probability >= 1f)
        {
            return;
        }

        bool shouldBeActive;
        if (Group != 0)
        {
            // The first grouped member to wake assigns rolls to every grouped member under the
            // root, inactive ones included. Later members find their roll already set.
            if (!rollResolved)
            {
                ResolveGroupRollsForRoot();
            }

            // Both ends are inclusive. With ranges 0–0.5 and 0.5–1, a roll of exactly 0.5 keeps
            // both.
            shouldBeActive = sharedRoll >= SelectionStart && sharedRoll <= SelectionStart + Probability;
        }
        else
        {
            shouldBeActive = Random.value <= Probability;
        }

        if (!shouldBeActive)
        {
            gameObject.SetActive(false);
        }
    }

    private void ResolveGroupRollsForRoot()
    {
        ComponentActivateRandomRuntime[] grouped =
            transform.root.GetComponentsInChildren<ComponentActivateRandomRuntime>(true);

        Dictionary<int, float> groupRolls = new Dictionary<int, float>();
        for (int i = 0; i < grouped.Length; i++)
        {
            ComponentActivateRandomRuntime member = grouped[i];
            // A member that already has a roll keeps it and is never rolled twice.
            if (member.Group == 0 || member.rollResolved)
            {
                continue;
            }

            float roll;
            if (!groupRolls.TryGetValue(member.Group, out roll))
            {
                roll = Random.value;
                groupRolls[member.Group] = roll;
            }

            member.sharedRoll = roll;
            member.rollResolved = true;
        }
    }
}

/// <summary>
/// Plays an erosion (dissolve) animation on the target renderers on demand.
/// Drive it from any event by setting Burn from 0 (normal) to 1 (fully
/// dissolved), either instantly or over a duration.
///
/// The material is then frozen at Burn = 1, with nothing left dissolving.
/// Restore() snaps everything back to Burn = 0 for reuse — call it when
/// resetting for a fresh start.
/// </summary>
[ExecuteInEditMode]
public class CryErosionDriver : MonoBehaviour
{
    private static readonly int ErosionValueId = Shader.PropertyToID("_ErosionValue");

    public Renderer[] Renderers;

    [Range(0f, 1f)]
    public float Burn = 0f;

    public bool HideWhenGone = true;

    private MaterialPropertyBlock _block;
    private float _burnRate;   // nonzero while a timed burn is running
    /// <summary>
    /// -1 lies outside 0..1, so the first Apply always writes.
    /// </summary>
    private float _lastApplied = -1f;

    /// <summary>
    /// Dissolves fully over <paramref name="seconds"/>, from the current
    /// Burn value up to 1. Stays dissolved afterwards.
    /// </summary>
    public void BurnOver(float seconds)
    {
        // The rate covers only the remaining distance. For example, Burn 0.4 over 2 s gives 0.3
        // per second. A near-zero duration, or Burn already at or above 1, gives 0 and jumps
        // straight to 1.
        _burnRate = seconds > 0.0001f ? (1f - Burn) / seconds : 0f;
        if (_burnRate <= 0f)
        {
            Burn = 1f;
        }
    }

    /// <summary>Snaps straight back to normal, ready to be burned again.</summary>
    public void Restore()
    {
        _burnRate = 0f;
        Burn = 0f;
        Apply(force: true);
    }

    private void LateUpdate()
    {
        // Timed burns advance only in play mode. In edit mode this still pushes inspector changes
        // of Burn.
        if (_burnRate > 0f && Application.isPlaying)
        {
            Burn = Mathf.Min(1f, Burn + _burnRate * Time.deltaTime);
            if (Burn >= 1f)
            {
                _burnRate = 0f;
            }
        }

        Apply(force: false);
    }

    private void OnValidate() => Apply(force: true);

    private void Apply(bool force)
    {
        float clamped = Mathf.Clamp01(Burn);
        // Unforced calls skip unchanged values, so an idle frame costs one comparison.
        if (!force && clamped == _lastApplied)
        {
            return;
        }
        _lastApplied = clamped;

        // A null or empty array is filled from children, inactive ones included, and kept for
        // later calls.
        if (Renderers == null || Renderers.Length == 0)
        {
            Renderers = GetComponentsInChildren<Renderer>(true);
        }

        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
        }

        bool fullyGone = HideWhenGone && clamped >= 1f;

        for (int i = 0; i < Renderers.Length; i++)
        {
            Renderer renderer = Renderers[i];
            if (renderer == null)
            {
                continue;
            }

            // Reading the block first keeps other per-renderer properties instead of replacing
            // them with this one float.
            renderer.GetPropertyBlock(_block);
            // The shader value runs the other way: Burn 0.25 writes 0.75.
            _block.SetFloat(ErosionValueId, 1f - clamped);
            renderer.SetPropertyBlock(_block);

            // With HideWhenGone off, renderer visibility is never touched. With it on, Restore
            // re-enables the renderers.
            if (HideWhenGone)
            {
                renderer.enabled = !fullyGone;
            }
        }
    }
}

namespace GarlaTro.Breech
{
    // =====================================================================
    //  EyeReliefAutoStock
    // ---------------------------------------------------------------------
    //  While your eye is looking through a PIPScope, the firearm's stock
    //  position is nudged along its own Z axis, within MaxLengthen /
    //  MaxShorten, to put your eye at the scope's design eye-relief.
    //
    //  Release behaviour: once the eye goes outside the limits, the
    //  correction fades out and the stock returns at a speed paced by the
    //  head. Move the head away faster and the gun follows faster.
    //
    //  The limits on the way out are deliberately generous (Release Distance /
    //  Angle) and the fade-out is smoothstepped, so the retraction runs
    //  right through every boundary of the sight window instead of stopping at
    //  the edge.
    //
    //  It also retracts unconditionally when shouldering is gone, the virtual
    //  stock is off, UseGunRigMode2 is on, a bipod is active, or the firearm is
    //  un-held / held pivot-locked / not aimed at an enabled scope.
    // =====================================================================
    [RequireComponent(typeof(FVRFireArm))]
    public class EyeReliefAutoStock : MonoBehaviour
    {
        [Header("References (auto-detected if null)")]
        public FVRFireArm Firearm;
        public PIPScope Scope;
        [Tooltip("Optional. Used for the flip-cap state and external-zero rigs.")]
        public PIPScopeController ScopeController;

        // ----------------------------------------------------------------
        //  Eye relief
        // ----------------------------------------------------------------
        [Header("Eye Relief")]
        [Tooltip("Offset from the scope's own ideal eye point. + holds the eye further back. Meters.")]
        public float ManualTrim = 0.0f;

        // ----------------------------------------------------------------
        //  Authority
        // ----------------------------------------------------------------
        [Header("Authority (meters of stock-length change)")]
        [Tooltip("How much the stock may lengthen (pushes gun AWAY from face).")]
        public float MaxLengthen = 0.07f;
        [Tooltip("How much the stock may shorten (pulls gun TOWARD face).")]
        public float MaxShorten = 0.07f;

        // ----------------------------------------------------------------
        //  Gating
        // ----------------------------------------------------------------
        [Header("Gating")]
        public bool RequireShouldered = true;
        /// <summary>
        /// The latch engages at or below this distance and releases only above ShoulderReleaseDist;
        /// in between it keeps its last state.
        /// </summary>
        public float ShoulderEngageDist = 0.25f;
        [Tooltip("Disengage only beyond this StockDist (hysteresis at the shoulder boundary).")]
        public float ShoulderReleaseDist = 0.32f;
        [Tooltip("Max angle between head forward and the scope axis. Degrees.")]
        public float AimAngleLimit = 25f;
        [Tooltip("Max eye distance from the scope axis. Meters.")]
        public float LateralLimit = 0.06f;
        [Tooltip("Max eye distance from the ideal eye point along the axis to count as looking through the scope. Must cover the uncorrected error. Meters.")]
        public float SightDistanceWindow = 0.15f;
        public bool DisableWhenBipod = true;

        [Tooltip("Once the eye is outside the sight limits, how much further (lateral / along the axis) before the correction has fully faded out. Meters.")]
        public float ReleaseDistance = 0.10f;

        [Tooltip("Once the head is past Aim Angle Limit, how many more degrees before the correction has fully faded out.")]
        public float ReleaseAngle = 20f;

        // ----------------------------------------------------------------
        //  Smoothing
        // ----------------------------------------------------------------
        [Header("Smoothing")]
        [Tooltip("Approximate time to settle into eye relief. The approach accelerates and decelerates smoothly (critically damped), so it is quick but never a hard snap. Lower = snappier. Seconds.")]
        public float CorrectTime = 0.12f;
        [Tooltip("Speed cap on the approach into eye relief. Meters per second.")]
        public float CorrectRate = 2.0f;
        [Tooltip("Release speed per unit of head speed. 1 = the gun keeps pace with the head leaving the scope.")]
        public float HeadSpeedGain = 1.0f;
        [Tooltip("Head speed smoothing time constant. Seconds.")]
        public float HeadSpeedSmoothing = 0.05f;
        [Tooltip("Release speed with a still head. Meters per second.")]
        public float MinReleaseRate   = 0.08f;
        [Tooltip("Speed cap when zooming out (looking away or lowering the gun). Meters per second.")]
        public float ReleaseRate = 1.0f;
        [Tooltip("Hold correction still this long after a recoil kick is seen.")]
        public float RecoilFreezeTime = 0.15f;
        public float RecoilKickThreshold = 0.004f;

        // ----------------------------------------------------------------
        //  Debug
        // ----------------------------------------------------------------
        [Header("Debug")]
        public bool LogToConsole = false;
        public float LogInterval = 1f;

        // state written each FixedUpdate (so other scripts can read it)
        [NonSerialized] public float CurrentAxialError;
        [NonSerialized] public float CurrentLateral;
        [NonSerialized] public float CurrentAdjust;
        [NonSerialized] public bool IsEngaged;
        [NonSerialized] public float CurrentHeadSpeed;
        [NonSerialized] public float CurrentFade;

        /// <summary>
        /// Captured once and never cleared, so every offset, including after re-enabling, is
        /// relative to the first cached position.
        /// </summary>
        private Vector3 m_baseStockLocalPos;
        private bool m_hasBase;
        private float m_curAdjust;
        private float m_adjustVel;
        private float m_heldAdjust;
        private Vector3 m_lastOnScopeEyeRig;
        private float m_lastOnScopeBehind;
        private bool m_hasOnScopeRef;
        private float m_freezeUntil;
        private float m_resolveTimer;
        private float m_logTimer;
        private bool m_shoulderLatch;
        private Vector3 m_lastHeadRigPos;
        private bool m_hasHeadSample;

        public void Awake()
        {
            if (Firearm == null)
            {
                Firearm = GetComponent<FVRFireArm>();
            }
            // This puts the freeze end in the past, so no freeze applies at start.
            m_freezeUntil = -10f;
        }

        public void OnEnable()
        {
            CacheBaseStock();
        }

        public void OnDisable()
        {
            // This snaps the stock straight back to base, without easing.
            RestoreBaseStock();
        }

        private void CacheBaseStock()
        {
            if (!m_hasBase && Firearm != null && Firearm.StockPos != null)
            {
                m_baseStockLocalPos = Firearm.StockPos.localPosition;
                m_hasBase = true;
            }
        }

        private void RestoreBaseStock()
        {
            m_curAdjust = 0f;
            m_heldAdjust = 0f;
            m_adjustVel = 0f;
            m_hasOnScopeRef = false;
            ApplyAdjust();
            IsEngaged = false;
            m_shoulderLatch = false;
        }

        public void FixedUpdate()
        {
            // Firearm or its base stock position may not be resolved yet;
            // there is no stock to drive without both.
            float dt = Time.fixedDeltaTime;
            if (Firearm == null || !m_hasBase)
            {
                if (Firearm == null)
                {
                    Firearm = GetComponent<FVRFireArm>();
                }
                CacheBaseStock();
                if (!m_hasBase)
                {
                    return;
                }
            }

            if (!IsVirtualStockAvailable())
            {
                // Dropping the sample keeps head speed from being measured across the gap when the
                // stock becomes available again.
                m_hasHeadSample = false;
                // This path eases back at the fixed ReleaseRate, not head-paced.
                MoveTo(0f, ReleaseRate, dt);
                m_heldAdjust = m_curAdjust;
                m_hasOnScopeRef = false;
                IsEngaged = false;
                return;
            }

            m_resolveTimer -= dt;
            // While no scope is found, the search runs at most once per second.
            if (Scope == null && m_resolveTimer <= 0f)
            {
                m_resolveTimer = 1f;
                ResolveScope();
            }

            Transform eye = GetEyeTransform();
            UpdateHeadSpeed(eye, dt);
            float axialError = 0f;
            float outside = 1f;
            SightState state = eye != null
                ? EvaluateSight(eye, out axialError, out outside)
                : SightState.Unavailable;
            bool onScope = state == SightState.OnScope;

            // recoil: the stock script slams StockPos forward; do not chase that.
            if (Mathf.Abs(Firearm.m_recoilLinearZ) > RecoilKickThreshold)
            {
                m_freezeUntil = Time.time + RecoilFreezeTime;
            }

            // IsEngaged still tracks the look state during a recoil freeze.
            IsEngaged = onScope;

            // During the freeze the offset is neither moved nor reapplied, in any state. Zeroing
            // the velocity makes SmoothDamp restart from rest afterwards.
            if (Time.time < m_freezeUntil)
            {
                m_adjustVel = 0f;
            }
            else if (onScope)
            {
                // The target is the current offset plus the remaining error, so each step drives
                // the error toward zero. The result is limited to -MaxLengthen..MaxShorten. For
                // example, with defaults, 0.02 + 0.08 clamps to 0.07.
                float want = Mathf.Clamp(m_curAdjust + axialError, -MaxLengthen, MaxShorten);
                m_curAdjust = Mathf.SmoothDamp(
                    m_curAdjust, want, ref m_adjustVel,
                    Mathf.Max(0.01f, CorrectTime), CorrectRate, dt);
                ApplyAdjust();
                // The fade scales this last on-scope value, not the current one. The released
                // position is then a function of how far outside the eye is, not of how long it
                // has been outside.
                m_heldAdjust = m_curAdjust;
                CurrentFade = 0f;
            }
            else if (state == SightState.Outside)
            {
                // Eye has strayed past the sight limits. Fade the correction out
                // smoothly - ending on the real stock distance - while the gun
                // retracts at the pace of the head, so the motion runs through
                // every boundary of the window rather than stopping at the edge.
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(outside));
                CurrentFade = fade;
                MoveTo(
                    m_heldAdjust * (1f - fade),
                    HeadPacedRate(MinReleaseRate, ReleaseRate),
                    dt);
            }
            else
            {
                // Gone for good (shoulder released, bipod engaged, ...). Return
                // the stock to its base position and drop the on-scope reference.
                CurrentFade = 1f;
                MoveTo(0f, HeadPacedRate(MinReleaseRate, ReleaseRate), dt);
                // Tracking the current value means a later Outside fade starts from where the
                // stock is now, not from an older held correction.
                m_heldAdjust = m_curAdjust;
                m_hasOnScopeRef = false;
            }

            // Logging pauses during a recoil freeze, and its timer does not advance.
            if (LogToConsole && Time.time >= m_freezeUntil)
            {
                m_logTimer -= dt;
                if (m_logTimer <= 0f)
                {
                    m_logTimer = LogInterval;
                    Debug.Log("[EyeRelief] state=" + state +
                              " fade=" + CurrentFade.ToString("F2") +
                              " axialErr=" + CurrentAxialError.ToString("F3") +
                              " lat=" + CurrentLateral.ToString("F3") +
                              " relief=" + (Scope != null ? Scope.eyeReliefOcular.ToString("F3") : "-") +
                              " adj=" + m_curAdjust.ToString("F3") +
                              " headSpd=" + CurrentHeadSpeed.ToString("F2"));
                }
            }
        }

        private bool IsVirtualStockAvailable()
        {
            if (Firearm.StockPos == null || !Firearm.HasActiveShoulderStock)
            {
                return false;
            }
            if (GM.CurrentPlayerBody == null || GM.Options == null || GM.Options.ControlOptions == null)
            {
                return false;
            }

            ControlOptions options = GM.Options.ControlOptions;
            return options.UseVirtualStock && !options.UseGunRigMode2;
        }

        private void UpdateHeadSpeed(Transform eye, float dt)
        {
            if (eye == null)
            {
                m_hasHeadSample = false;
                return;
            }

            Vector3 eyeRigPos = GM.CurrentPlayerBody.transform.InverseTransformPoint(eye.position);
            // Measured in rig space, so body or rig movement does not count as head motion. The
            // first sample after a gap reads 0.
            float sample = m_hasHeadSample ? (eyeRigPos - m_lastHeadRigPos).magnitude / dt : 0f;
            m_lastHeadRigPos = eyeRigPos;
            m_hasHeadSample = true;

            // This is frame-rate-independent exponential smoothing; a step equal to the time
            // constant moves about 63% of the way.
            float t = 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, HeadSpeedSmoothing));
            CurrentHeadSpeed = Mathf.Lerp(CurrentHeadSpeed, sample, t);
        }

        private float HeadPacedRate(float min, float max)
        {
            // For example, min 0.08, gain 1 and head speed 0.5 give 0.58 m/s, capped at
            // ReleaseRate. If max is below min, min is used.
            return Mathf.Clamp(min + CurrentHeadSpeed * HeadSpeedGain, min, Mathf.Max(min, max));
        }

        private void MoveTo(float target, float rate, float dt)
        {
            // Zeroing the velocity lets a later SmoothDamp start from rest instead of inheriting
            // stale speed.
            m_adjustVel = 0f;
            m_curAdjust = Mathf.MoveTowards(m_curAdjust, target, rate * dt);
            ApplyAdjust();
        }

        private void ApplyAdjust()
        {
            if (m_hasBase && Firearm != null && Firearm.StockPos != null)
            {
                // +z of StockPos = away from face; +ve m_curAdjust = that.
                Firearm.StockPos.localPosition = m_baseStockLocalPos
                                                 + new Vector3(0f, 0f, m_curAdjust);
            }
            CurrentAdjust = m_curAdjust;
        }

        // ----------------------------------------------------------------
        //  Sight detection
        // ----------------------------------------------------------------
        private Transform GetEyeTransform()
        {
            // The player body and options were already checked by IsVirtualStockAvailable earlier
            // in the same FixedUpdate.
            FVRPlayerBody body = GM.CurrentPlayerBody;
            // Follow the game's own HandFiltering setting.
            if (GM.Options.ControlOptions.HandFiltering
                    != ControlOptions.HandFilteringMode.Off
                && body.FilteredHead != null)
            {
                return body.FilteredHead;
            }
            else
            {
                return body.Head;
            }
        }

        private void ResolveScope()
        {
            // This takes the first non-decorative scope in hierarchy order. Scopes on inactive
            // objects are not returned.
            PIPScope[] scopes = Firearm.GetComponentsInChildren<PIPScope>();
            for (int i = 0; i < scopes.Length; i++)
            {
                if (scopes[i] != null && !scopes[i].isDecorative)
                {
                    Scope = scopes[i];
                    break;
                }
            }
            if (Scope != null && ScopeController == null)
            {
                PIPScopeController[] controllers = Firearm.GetComponentsInChildren<PIPScopeController>();
                for (int i = 0; i < controllers.Length; i++)
                {
                    // A controller is paired only if it drives the chosen scope.
                    if (controllers[i] != null && controllers[i].PScope == Scope)
                    {
                        ScopeController = controllers[i];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Three-way look test. OnScope = the eye is looking through the scope and
        /// the correction is wanted. Outside = the eye has left the sight limits;
        /// <paramref name="outside"/> tells how far past them, in release-window
        /// units, for the fade. Unavailable = the correction does not apply at all
        /// (not held, pivot-locked, no enabled alternate grip, bipod active, no
        /// enabled scope, flip cap closed, not shouldered) and the stock is handed back.
        /// </summary>
        private SightState EvaluateSight(Transform eye, out float axialError, out float outside)
        {
            axialError = 0f;
            outside = 1f;

            if (!Firearm.IsHeld || Firearm.IsPivotLocked)
            {
                return SightState.Unavailable;
            }

            FVRAlternateGrip altGrip = Firearm.AltGrip;
            if (altGrip == null || !altGrip.FunctionalityEnabled)
            {
                return SightState.Unavailable;
            }

            if (DisableWhenBipod && Firearm.Bipod != null && Firearm.Bipod.IsBipodActive)
            {
                return SightState.Unavailable;
            }

            if (Scope == null)
            {
                return SightState.Unavailable;
            }

            // A scope outside the firearm is kept only when its controller overrides the firearm
            // or muzzle.
            if (!Scope.transform.IsChildOf(Firearm.transform) && !HasExternalZero())
            {
                // Reset on unmount so a scope later remounted elsewhere is rediscovered
                Scope = null;
                ScopeController = null;
                return SightState.Unavailable;
            }

            if (!Scope.isActiveAndEnabled || Scope.eyeReliefOcular <= 0f)
            {
                return SightState.Unavailable;
            }

            // Flipped == 1 counts as a closed cap, and only when a FlipTransform exists.
            if (ScopeController != null
                    && ScopeController.FlipTransform != null
                    && ScopeController.Flipped == 1)
            {
                return SightState.Unavailable;
            }

            if (RequireShouldered && !IsShoulderLatched())
            {
                return SightState.Unavailable;
            }

            Vector3 tubeAxis = Scope.transform.forward;
            float headAngle = Vector3.Angle(eye.forward, tubeAxis);

            // Ideal eye point = design eye-relief from the ocular lens, offset by ManualTrim.
            Vector3 idealEye = Scope.GetWorldEyeReliefPosition() - tubeAxis * ManualTrim;
            Vector3 viewOffset = eye.position - idealEye;
            // The reading is positive when the eye sits behind the ideal point (against the
            // scope's forward). Adding back the axial part leaves only the perpendicular offset
            // for lateral.
            float alongAxis = -Vector3.Dot(viewOffset, tubeAxis);
            float lateral = (viewOffset + tubeAxis * alongAxis).magnitude;

            CurrentAxialError = alongAxis;
            CurrentLateral = lateral;

            // Applying the correction shifts the axial reading, so the axial test
            // also uses a second reading that discounts it: the eye's travel along
            // the tube axis since the last on-scope frame, or, without such a
            // reference, the raw reading minus the part of the correction not yet
            // held. The axis only counts as outside when both readings are.
            Vector3 tubeAxisRig = GM.CurrentPlayerBody.transform.InverseTransformDirection(tubeAxis);
            float behind;
            if (m_hasOnScopeRef)
            {
                // Measured in rig space (travels with the body), along the tube
                // axis, from the last on-scope eye position.
                Vector3 eyeRig = GM.CurrentPlayerBody.transform.InverseTransformPoint(eye.position);
                // Rig-space travel along the tube axis since the last on-scope frame, added to
                // that frame's reading. Moving the stock shifts the eye point but not the head, so
                // this reading ignores the correction.
                behind = m_lastOnScopeBehind - Vector3.Dot(eyeRig - m_lastOnScopeEyeRig, tubeAxisRig);
            }
            else
            {
                // Without a reference, the correction applied since the last held value is taken
                // back out. For example, a held 0.01 and a current 0.04 turn a raw 0.05 into 0.08.
                behind = alongAxis - (m_heldAdjust - m_curAdjust);
            }

            // The floors keep the divisions finite when a release setting is zero.
            float window = Mathf.Max(0.001f, ReleaseDistance);
            float angleOutside = Mathf.Max(0f, headAngle - AimAngleLimit)
                                 / Mathf.Max(0.001f, ReleaseAngle);
            float lateralOutside = Mathf.Max(0f, lateral - LateralLimit) / window;
            // The axis counts as outside only when both readings are, so an eye that only seems to
            // drift because the stock itself moved stays on scope.
            float axialOutside = Mathf.Min(AxialOutside(alongAxis, window),
                                           AxialOutside(behind, window));

            // This is the worst of the three excesses; 0 means all are inside. For example, a 35°
            // head angle with limit 25 and ReleaseAngle 20 gives 0.5.
            outside = Mathf.Max(Mathf.Max(angleOutside, lateralOutside), axialOutside);
            if (outside > 0f)
            {
                return SightState.Outside;
            }

            // The error and the on-scope reference are written only on an OnScope result; an
            // Outside frame leaves the previous reference in place.
            axialError = alongAxis;
            m_lastOnScopeEyeRig = GM.CurrentPlayerBody.transform.InverseTransformPoint(eye.position);
            m_lastOnScopeBehind = alongAxis;
            m_hasOnScopeRef = true;
            return SightState.OnScope;
        }

        // How far an axial reading lies beyond the sight window (further than
        // SightDistanceWindow either way, or in front of the ocular lens), in
        // units of dist.
        private float AxialOutside(float behindReading, float dist)
        {
            // tooClose fires when the reading lies more than the eye relief plus trim in front of
            // the ideal point, i.e. ahead of the ocular lens. For example, relief 0.09 and trim 0
            // mean readings below -0.09. tooFar compares against SightDistanceWindow either way.
            float eyePoint = Scope.eyeReliefOcular + ManualTrim;
            float tooFar = Mathf.Max(0f, Mathf.Abs(behindReading) - SightDistanceWindow);
            float tooClose = Mathf.Max(0f, -eyePoint - behindReading);
            return Mathf.Max(tooFar, tooClose) / dist;
        }

        private bool IsShoulderLatched()
        {
            // StockDist alone flickers across the threshold as the correction
            // changes it, so latch on shoulder stabilisation or the engage
            // distance, and only let go beyond the release distance.
            if (Firearm.IsShoulderStabilized()
                    || Firearm.StockDist <= ShoulderEngageDist)
            {
                m_shoulderLatch = true;
            }
            else if (Firearm.StockDist > ShoulderReleaseDist)
            {
                m_shoulderLatch = false;
            }
            return m_shoulderLatch;
        }

        private bool HasExternalZero()
        {
            return ScopeController != null
                   && (ScopeController.OverrideFireArm != null
                   || ScopeController.OverrideMuzzle != null);
        }

        private enum SightState
        {
            OnScope,
            Outside,
            Unavailable
        }
    }
}
