// Stand-in for Amplify Bloom (AmplifyBloom), a camera effect: a component that keeps the settings
// the game sets on it. Nothing is drawn here.
using UnityEngine;

namespace AmplifyBloom
{
    /// <summary>
    /// Only CrossScreen is defined in this stub, while Amplify Bloom's own GlareLibType offers
    /// several other glare types.
    /// </summary>
    public enum GlareLibType { CrossScreen }

    public class AmplifyGlare
    {
        public GlareLibType CurrentGlare { get; set; }
        public float Intensity { get; set; }
        public float OverallStreakScale { get; set; }
    }

    public class AmplifyLensFlare
    {
        public float OverallIntensity { get; set; }
    }

    public class AmplifyBloomEffect : MonoBehaviour
    {
        [SerializeField] AmplifyGlare m_anamorphicGlare = new AmplifyGlare();
        [SerializeField] AmplifyLensFlare m_lensFlare = new AmplifyLensFlare();

        public AmplifyGlare LensGlareInstance { get { return m_anamorphicGlare; } }
        public AmplifyLensFlare LensFlareInstance { get { return m_lensFlare; } }
        public float OverallIntensity { get; set; }
        public float OverallThreshold { get; set; }
        public bool ApplyLensDirt { get; set; }
        public float LensDirtStrength { get; set; }
        public bool ApplyLensStardurst { get; set; }
        public float LensStarburstStrength { get; set; }
        public bool ApplyLensFlare { get; set; }
        public bool ApplyLensGlare { get; set; }
    }
}
