/*
 * Runs the erosion component frame by frame and reads the _ErosionValue it writes into the child
 * renderer's property block. After the first frame the value is 1, and a one-second burn is about
 * halfway at half a second. At 0 the renderer is disabled, and Restore puts both back at once. The
 * second test covers an instant burn with hiding turned off.
 */
using UnityEngine;
using Xunit;

public class CryErosionDriverTests
{
    private readonly GameObject m_root = TestScene.Root();
    private Renderer m_renderer;

    [Fact]
    public void BurnOverDissolvesOverTheFramesThenHidesAndRestoreShowsAgain()
    {
        CryErosionDriver driver = Driver();
        TestScene.Run(TestScene.FrameTime);
        Assert.Equal(1f, Erosion());

        driver.BurnOver(1f);
        TestScene.Run(0.5f);
        // After half of the one-second burn the value should sit near 0.5, the range allowing for
        // frame timing, and the renderer is still on.
        Assert.InRange(Erosion(), 0.45f, 0.55f);
        Assert.True(m_renderer.enabled);
        TestScene.Run(0.6f);
        Assert.Equal(0f, Erosion());
        Assert.False(m_renderer.enabled);

        driver.Restore();
        Assert.Equal(1f, Erosion());
        Assert.True(m_renderer.enabled);
    }

    [Fact]
    public void WithHideWhenGoneOffAnInstantBurnLeavesTheRendererAlone()
    {
        CryErosionDriver driver = Driver();
        driver.HideWhenGone = false;
        // The renderer starts disabled, so staying disabled shows the component left enabled
        // alone; a zero-second burn reaches 0 within one frame.
        m_renderer.enabled = false;
        driver.BurnOver(0f);
        TestScene.Run(TestScene.FrameTime);
        Assert.Equal(0f, Erosion());
        Assert.False(m_renderer.enabled);
    }

    private CryErosionDriver Driver()
    {
        m_renderer = TestScene.Child(m_root, Vector3.zero).AddComponent<Renderer>();
        CryErosionDriver driver = m_root.AddComponent<CryErosionDriver>();
        m_root.SetActive(true);
        return driver;
    }

    private float Erosion()
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        m_renderer.GetPropertyBlock(block);
        return block.GetFloat(Shader.PropertyToID("_ErosionValue"));
    }
}
