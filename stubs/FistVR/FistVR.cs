// Stand-in for the game H3VR (namespace FistVR), whose assemblies are not used here: not
// the game's code. Plain members that a scene sets, with only those that this project's
// components, its example and its tests call; the game's own logic is not rebuilt.
using UnityEngine;

namespace FistVR
{
    public class FVRFireArm : MonoBehaviour
    {
        public Transform StockPos;
        public bool HasActiveShoulderStock;
        public float m_recoilLinearZ;
        public bool IsHeld;
        public bool IsPivotLocked;
        public FVRAlternateGrip AltGrip;
        public FVRFireArmBipod Bipod;
        public float StockDist;
        public bool ShoulderStabilized;

        public bool IsShoulderStabilized()
        {
            return ShoulderStabilized;
        }
    }

    public class FVRAlternateGrip : MonoBehaviour
    {
        public bool FunctionalityEnabled;
    }

    public class FVRFireArmBipod : MonoBehaviour
    {
        public bool IsBipodActive;
    }

    public class PIPScope : MonoBehaviour
    {
        public float eyeReliefOcular;
        public bool isDecorative;

        // The transform stands at the ocular lens; the eye point is eyeReliefOcular behind it.
        public Vector3 GetWorldEyeReliefPosition()
        {
            return transform.position - transform.forward * eyeReliefOcular;
        }
    }

    public class PIPScopeController : MonoBehaviour
    {
        public PIPScope PScope;
        public Transform FlipTransform;
        public int Flipped;
        public FVRFireArm OverrideFireArm;
        public Transform OverrideMuzzle;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Transform FilteredHead;
    }

    public class ControlOptions
    {
        public enum HandFilteringMode
        {
            Off,
            On
        }

        public bool UseVirtualStock;
        public bool UseGunRigMode2;
        public HandFilteringMode HandFiltering;
    }

    public class GameOptions
    {
        public ControlOptions ControlOptions = new ControlOptions();
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static GameOptions Options;
    }
}
