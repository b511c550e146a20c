/*
 * Checks the random activation component on parts whose fields are set while the root is inactive,
 * then activates the root so the component sees them already in place. Two parts in one group with
 * adjoining windows must end with exactly one of them active. An ungrouped part is kept or hidden
 * by its probability alone.
 */
using UnityEngine;
using Xunit;

public class ComponentActivateRandomRuntimeTests
{
    [Fact]
    public void GroupedPartsShareOneRollSoExactlyOneWindowStaysActive()
    {
        for (int seed = 0; seed < 20; seed++)
        {
            // Each seed resets Unity's random state, so a failing run can be repeated from the
            // seed in the message.
            Random.InitState(seed);
            GameObject root = TestScene.Root();
            GameObject first = Part(root, 1, 0.5f, 0f);
            // The second window starts where the first 0.5-wide window ends, so together they
            // cover 0 to 1 and one shared roll lands in exactly one of them.
            GameObject second = Part(root, 1, 0.5f, 0.5f);
            root.SetActive(true);
            Assert.True(first.activeSelf != second.activeSelf, "seed " + seed);
        }
    }

    /// <summary>
    /// Probability 0 must hide the part and 1 must keep it, the two endpoints that give the same
    /// result for any roll.
    /// </summary>
    [Theory]
    [InlineData(0f, false)]
    [InlineData(1f, true)]
    public void WithoutAGroupProbabilityKeepsOrHides(float probability, bool kept)
    {
        GameObject root = TestScene.Root();
        GameObject part = Part(root, 0, probability, 0f);
        root.SetActive(true);
        Assert.Equal(kept, part.activeSelf);
    }

    private static GameObject Part(GameObject root, int group, float probability, float selectionStart)
    {
        GameObject part = TestScene.Child(root, Vector3.zero);
        ComponentActivateRandomRuntime random = part.AddComponent<ComponentActivateRandomRuntime>();
        random.Group = group;
        random.Probability = probability;
        random.SelectionStart = selectionStart;
        return part;
    }
}
