/*
 * Exercises the auto-stock component on a shouldered, scoped gun. Each test places the head on the
 * scope axis some distance behind the eye point and runs frames, pinning the gun back to the
 * shoulder after each one. It then reads how far the stock point has moved from its local z of
 * -0.3. GM keeps the player body and options statically, so the constructor sets them again for
 * every test.
 */
using FistVR;
using GarlaTro.Breech;
using UnityEngine;
using Xunit;

public class EyeReliefAutoStockTests
{
    private const float BaseZ = -0.3f;

    private readonly GameObject m_root = TestScene.Root();
    private readonly FVRFireArm m_firearm;
    private readonly PIPScopeController m_controller;
    private readonly EyeReliefAutoStock m_autoStock;
    private readonly Transform m_head;
    /// <summary>
    /// World position of the stock point as built; Run slides the gun after each frame so the stock
    /// point returns here, whatever the component did to it.
    /// </summary>
    private readonly Vector3 m_shoulder;

    // A gun held at the shoulder with a scope (eye relief 0.08 m) whose controller
    // has a flip cap, the virtual stock on.
    public EyeReliefAutoStockTests()
    {
        GameObject gun = TestScene.Child(m_root, Vector3.zero);
        m_firearm = gun.AddComponent<FVRFireArm>();
        m_firearm.StockPos = TestScene.Child(gun, new Vector3(0f, 0f, BaseZ)).transform;
        m_shoulder = m_firearm.StockPos.position;
        m_firearm.HasActiveShoulderStock = true;
        m_firearm.IsHeld = true;
        m_firearm.ShoulderStabilized = true;
        m_firearm.AltGrip = gun.AddComponent<FVRAlternateGrip>();
        m_firearm.AltGrip.FunctionalityEnabled = true;
        m_firearm.Bipod = gun.AddComponent<FVRFireArmBipod>();
        GameObject scope = TestScene.Child(gun, new Vector3(0f, 0.05f, 0f));
        scope.AddComponent<PIPScope>().eyeReliefOcular = 0.08f;
        m_controller = scope.AddComponent<PIPScopeController>();
        m_controller.PScope = scope.GetComponent<PIPScope>();
        m_controller.FlipTransform = scope.transform;
        m_autoStock = gun.AddComponent<EyeReliefAutoStock>();

        GameObject body = TestScene.Child(m_root, Vector3.zero);
        GM.CurrentPlayerBody = body.AddComponent<FVRPlayerBody>();
        m_head = TestScene.Child(body, Vector3.zero).transform;
        GM.CurrentPlayerBody.Head = m_head;
        GM.Options = new GameOptions();
        GM.Options.ControlOptions.UseVirtualStock = true;
    }

    /// <summary>
    /// Positive means the stock point moved forward along the gun, so re-pinning slides the whole
    /// gun back by the same amount. For example, with the eye 0.03 behind, a shift of 0.03 moves
    /// the scope's eye point from z -0.08 to -0.11, onto the head.
    /// </summary>
    private float Shift => m_firearm.StockPos.localPosition.z - BaseZ;

    [Fact]
    public void StockMovesByTheEyeReliefErrorThenGoesBackWhenLetGo()
    {
        Aim(0.03f);
        Run(1f);
        Assert.True(m_autoStock.IsEngaged);
        Assert.Equal(0.03f, Shift, 0.001f);

        m_firearm.IsHeld = false;
        Run(1f);
        Assert.False(m_autoStock.IsEngaged);
        Assert.Equal(0f, Shift, 0.0001f);
    }

    [Theory]
    [InlineData(0.1f, 0.07f)]
    [InlineData(-0.05f, -0.02f)]
    public void TheShiftStopsAtMaxShortenAndMaxLengthen(float eyeBehind, float shift)
    {
        // An eye 0.1 behind asks for 0.1 but stops at 0.07, the shortening limit the test expects.
        // An eye 0.05 in front asks for -0.05 but stops at the 0.02 lengthening limit set here.
        m_autoStock.MaxLengthen = 0.02f;
        Aim(eyeBehind);
        Run(1f);
        Assert.Equal(shift, Shift, 0.0001f);
    }

    [Theory]
    [InlineData("virtual stock off")]
    [InlineData("bipod active")]
    [InlineData("flip cap closed")]
    public void EachGateHandsTheStockBack(string gate)
    {
        Aim(0.03f);
        Run(1f);
        // Each case turns off one condition only after the correction has engaged; a Flipped value
        // of 1 is the closed-cap case.
        switch (gate)
        {
            case "virtual stock off":
                GM.Options.ControlOptions.UseVirtualStock = false;
                break;
            case "bipod active":
                m_firearm.Bipod.IsBipodActive = true;
                break;
            default:
                m_controller.Flipped = 1;
                break;
        }
        Run(1f);
        Assert.False(m_autoStock.IsEngaged);
        Assert.Equal(0f, Shift, 0.0001f);
    }

    [Fact]
    public void TheShoulderLatchEngagesCloseAndLetsGoOnlyPastTheReleaseDistance()
    {
        // With shoulder stabilisation off, engagement depends on StockDist alone. 0.3 does not
        // engage, 0.2 does, 0.3 keeps it engaged, and only 0.4 lets go, so the release distance is
        // farther than the engage distance.
        m_firearm.ShoulderStabilized = false;
        Aim(0.03f);
        float[] stockDists = { 0.3f, 0.2f, 0.3f, 0.4f };
        bool[] engaged = { false, true, true, false };
        for (int i = 0; i < stockDists.Length; i++)
        {
            m_firearm.StockDist = stockDists[i];
            Run(0.1f);
            Assert.Equal(engaged[i], m_autoStock.IsEngaged);
        }
    }

    [Fact]
    public void ARecoilKickHoldsTheCorrectionStill()
    {
        // After 0.06 s the correction is partway in. One frame of recoil on linear z must freeze
        // the shift for the next 0.1 s, even though the recoil is cleared at once. A further
        // second lets the shift finish at 0.03.
        Aim(0.03f);
        Run(0.06f);
        m_firearm.m_recoilLinearZ = 0.01f;
        Run(TestScene.FrameTime);
        m_firearm.m_recoilLinearZ = 0f;
        float held = Shift;
        Run(0.1f);
        Assert.Equal(held, Shift);
        Run(1f);
        Assert.Equal(0.03f, Shift, 0.001f);
    }

    [Fact]
    public void LeavingTheSightLimitsFadesTheCorrectionOut()
    {
        Aim(0.03f);
        Run(1f);
        // Half the release distance past the lateral limit: half faded.
        m_head.position = m_head.position + new Vector3(0.11f, 0f, 0f);
        Run(1f);
        Assert.False(m_autoStock.IsEngaged);
        // A fade of 0.5 scales the 0.03 correction to 0.015 on the stock, and the component
        // reports not engaged while it fades.
        Assert.Equal(0.5f, m_autoStock.CurrentFade, 0.01f);
        Assert.Equal(0.015f, Shift, 0.001f);
    }

    // The eye on the scope axis, this far behind the scope's eye point.
    private void Aim(float eyeBehind)
    {
        m_head.position = new Vector3(0f, 0.05f, -0.08f - eyeBehind);
    }

    // Frames, the gun kept with its stock point at the shoulder, as the game's virtual stock does.
    private void Run(float seconds)
    {
        // Activates the root on the first call; later calls find it already active.
        m_root.SetActive(true);
        TestScene.Run(seconds, () =>
        {
            Transform gun = m_firearm.transform;
            // Moves the gun by the gap between the shoulder and the stock point, so any stock
            // shift shows up as motion of the gun instead.
            gun.position = gun.position + (m_shoulder - m_firearm.StockPos.position);
        });
    }
}
