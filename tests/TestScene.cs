using System;
using UnityEngine;
using Xunit;

// The host and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds a scene the way a prefab does (fields set before the root is activated)
// and runs frames, as the example does.
internal static class TestScene
{
    public const float FrameTime = 0.02f;

    public static GameObject Root()
    {
        // This runs at the start of each test, so no frames or objects leak across tests.
        UnityHost.Reset();
        GameObject root = new GameObject("Root");
        // While inactive, components do not wake up, so the test can set fields before activation
        // starts them.
        root.SetActive(false);
        return root;
    }

    public static GameObject Child(GameObject parent, Vector3 position)
    {
        GameObject child = new GameObject("Child");
        child.transform.parent = parent.transform;
        child.transform.position = position;
        return child;
    }

    public static void Run(float seconds, Action afterFrame = null)
    {
        // The 0.001 slack keeps summed float steps from adding a frame: Run(1f) is 50 frames and
        // Run(0.06f) is 3.
        for (float t = 0f; t < seconds - 0.001f; t += FrameTime)
        {
            UnityHost.Step(FrameTime);
            afterFrame?.Invoke();
        }
    }
}
