/*
 * Drives an Amplify Bloom post effect from six slider widgets, one for each mode from OFF through
 * GLARE. Setup links each slider to its mode and to private Update callbacks, which push values
 * into the effect and, when asked, into App.CurrentSaveData.bloomData. LoadConfig must run after
 * Setup: it resets out-of-mode settings, switches mode without saving, then feeds the stored
 * numbers back through the sliders. SetMode is the one place that toggles the effect, sends the
 * mode to every slider and swaps the threshold range.
 */
using System.Collections.Generic;
using AmplifyBloom;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio
{
    public class AppBloomControl : MonoBehaviour
    {
        public Mode currentMode;
        public App app;
        public AmplifyBloomEffect amplifyBloom;
        public SliderBloom sliderOFF;
        public SliderBloom sliderBloom;
        public SliderBloom sliderLensDirt;
        public SliderBloom sliderLensStarburst;
        public SliderBloom sliderLensFlare;
        public SliderBloom sliderLensGlare;
        /// <summary>
        /// Filled by Setup in Mode order and iterated by SetMode, so SetMode throws a
        /// NullReferenceException if Setup has not built it yet.
        /// </summary>
        private List<SliderBloom> sliders;

        /// <summary>
        /// The Update callbacks and SetMode test this before writing, so without a save slot a
        /// change still reaches the effect but is not stored.
        /// </summary>
        private bool CanSaveData { get { return (App.CurrentSaveData != null); } }

        /// <summary>
        /// Each field holds min, max and default for one slider; for example, BLOOM_INTENSITY maps
        /// a normalised 0.5 to 0.1 + 9.9 * 0.5 = 5.05.
        /// </summary>
        private SliderValues BLOOM_INTENSITY = new SliderValues(0.1f, 10.0f, 1.0f);
        private SliderValues BLOOM_THRESHOLD = new SliderValues(0.1f, 0.95f, 0.525f);
        /// <summary>
        /// Takes the place of BLOOM_THRESHOLD on the bloom aux slider while GLARE mode is active.
        /// </summary>
        private SliderValues BLOOM_THRESHOLD_GLARE = new SliderValues(0.1f, 0.95f, 0.525f);
        private SliderValues DIRT_INTENSITY = new SliderValues(0.0f, 10.0f, 5.0f);
        private SliderValues STARBURST_INTENSITY = new SliderValues(0.0f, 5.0f, 2.75f);
        private SliderValues FLARE_INTENSITY = new SliderValues(0.0f, 2.0f, 0.95f);
        private SliderValues GLARE_INTENSITY = new SliderValues(0.05f, 0.15f, 0.1f);
        private SliderValues GLARE_SCALE = new SliderValues(0.3f, 2.0f, 0.75f);

        public void Setup()
        {
            // Under BuildConfig.UseLD nothing is wired and sliders stays null.
            if (BuildConfig.UseLD) return;

            sliders = new List<SliderBloom>()
            {
                sliderOFF,
                sliderBloom,
                sliderLensDirt,
                sliderLensStarburst,
                sliderLensFlare,
                sliderLensGlare
            };

            // OFF gets no value sliders. Every other slider gets a main slider, and BLOOM and
            // GLARE also get an aux one. Each callback receives the slider value and a save flag.
            sliderOFF.Setup(this, Mode.OFF);

            sliderBloom.Setup(this, Mode.BLOOM);
            sliderBloom.SetupMainSlider(BLOOM_INTENSITY, UpdateBloomIntensity);
            sliderBloom.SetupAuxSlider(BLOOM_THRESHOLD, UpdateBloomThreshold);

            sliderLensDirt.Setup(this, Mode.DIRT);
            sliderLensDirt.SetupMainSlider(DIRT_INTENSITY, UpdateLensDirt);

            sliderLensStarburst.Setup(this, Mode.STARBURST);
            sliderLensStarburst.SetupMainSlider(STARBURST_INTENSITY, UpdateLensStartburst);

            sliderLensFlare.Setup(this, Mode.FLARE);
            sliderLensFlare.SetupMainSlider(FLARE_INTENSITY, UpdateLensFlare);

            sliderLensGlare.Setup(this, Mode.GLARE);
            sliderLensGlare.SetupMainSlider(GLARE_INTENSITY, UpdateLensGlare);
            sliderLensGlare.SetupAuxSlider(GLARE_SCALE, UpdateLensGlareScale);

            // Starts with the effect disabled and writes nothing to the save.
            SetMode(Mode.OFF, false);
        }

        public void LoadConfig()
        {
            if (BuildConfig.UseLD) return;

            // App.CurrentSaveData must be set here, because it is read without the CanSaveData
            // check.
            SlotSaveData.BloomSettingsData bloomData = App.CurrentSaveData.bloomData;
            CheckValues(ref bloomData);

            // Mode is applied first, with saving off, so the sliders see the loaded mode before
            // their values are set.
            SetMode(bloomData.mode, false);
            sliderBloom.SetMainSliderValue(bloomData.bloomIntensity);
            sliderBloom.SetAuxSliderValue(bloomData.bloomThreshold);
            sliderLensDirt.SetMainSliderValue(bloomData.lensDirt);
            sliderLensFlare.SetMainSliderValue(bloomData.lensFlare);
            sliderLensStarburst.SetMainSliderValue(bloomData.lensStartburst);
            sliderLensGlare.SetMainSliderValue(bloomData.glareIntensity);
            // The cast on the next line needs sliderLensGlare to be a SliderGlare instance;
            // otherwise it throws InvalidCastException.
            sliderLensGlare.SetAuxSliderValue(bloomData.glareScale);
            ((SliderGlare)sliderLensGlare).SetType(bloomData.glareType);
        }

        /// <summary>
        /// Resets every setting that belongs to a mode above the saved one, by comparing Mode
        /// ordinals OFF=0 to GLARE=5. For example, a saved DIRT (2) keeps the bloom and dirt values
        /// but returns starburst, flare and all glare values to their defaults, with the glare type
        /// set to CrossScreen. OFF resets everything and GLARE keeps everything.
        /// </summary>
        public void CheckValues(ref SlotSaveData.BloomSettingsData bloomData)
        {
            int modeInt = (int)bloomData.mode;

            if (modeInt < 1)
            {
                bloomData.bloomIntensity = BLOOM_INTENSITY.DefaultValue;
                bloomData.bloomThreshold = BLOOM_THRESHOLD.DefaultValue;
            }

            if (modeInt < 2)
            {
                bloomData.lensDirt = DIRT_INTENSITY.DefaultValue;
            }

            if (modeInt < 3)
            {
                bloomData.lensStartburst = STARBURST_INTENSITY.DefaultValue;
            }

            if (modeInt < 4)
            {
                bloomData.lensFlare = FLARE_INTENSITY.DefaultValue;
            }

            if (modeInt < 5)
            {
                bloomData.glareIntensity = GLARE_INTENSITY.DefaultValue;
                bloomData.glareScale = GLARE_SCALE.DefaultValue;
                bloomData.glareType = GlareLibType.CrossScreen;
            }
        }

        public void Disable()
        {
            SetMode(Mode.OFF, false);
        }

        public void SetMode(Mode mode, bool saveData)
        {
            if (BuildConfig.UseLD) return;

            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.mode = mode;
            }

            // The effect runs only outside OFF.
            amplifyBloom.enabled = (mode != Mode.OFF);
            currentMode = mode;

            // Each slider receives the same saveData flag as this call.
            sliders.ForEach(slider => slider.OnChangeMode(mode, saveData));

            // Set threshold params
            if (mode == Mode.GLARE)
            {
                // Runs after the sliders have been updated, and always passes false as the second
                // argument, whatever saveData is.
                sliderBloom.SetupAuxSliderValues(BLOOM_THRESHOLD_GLARE, false);
            }
            else
            {
                sliderBloom.SetupAuxSliderValues(BLOOM_THRESHOLD, false);
            }
        }

        private void UpdateBloomIntensity(float intensity, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.bloomIntensity = intensity;
            }
            amplifyBloom.OverallIntensity = intensity;
        }

        private void UpdateBloomThreshold(float threshold, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.bloomThreshold = threshold;
            }
            amplifyBloom.OverallThreshold = threshold;
        }

        private void UpdateLensDirt(float value, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.lensDirt = value;
            }
            // Zero is the slider minimum, and it switches lens dirt off rather than drawing it at
            // zero strength; starburst and flare follow the same rule.
            amplifyBloom.ApplyLensDirt = value > 0;
            amplifyBloom.LensDirtStrength = value;
        }

        private void UpdateLensStartburst(float value, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.lensStartburst = value;
            }
            amplifyBloom.ApplyLensStardurst = value > 0;
            amplifyBloom.LensStarburstStrength = value;
        }

        private void UpdateLensFlare(float value, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.lensFlare = value;
            }
            amplifyBloom.ApplyLensFlare = value > 0;
            amplifyBloom.LensFlareInstance.OverallIntensity = value;
        }

        private void UpdateLensGlare(float value, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.glareIntensity = value;
            }
            // GLARE_INTENSITY starts at 0.05, so any value inside its range keeps the glare
            // applied.
            amplifyBloom.ApplyLensGlare = value > 0;
            amplifyBloom.LensGlareInstance.Intensity = value;
        }

        private void UpdateLensGlareScale(float value, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.glareScale = value;
                Debug.Log("SAVE DATA: GLARE SCALE >> " + value);
            }
            // Scale has no on/off flag of its own.
            amplifyBloom.LensGlareInstance.OverallStreakScale = value;
        }

        public struct SliderValues
        {
            public SliderValues(float min, float max, float defaultValue)
            {
                this.Min = min;
                this.Max = max;
                this.DefaultValue = defaultValue;
            }

            public float Min { get; private set; }
            public float Max { get; private set; }
            public float DefaultValue { get; private set; }

            /// <summary>
            /// Maps 0..1 linearly onto Min..Max without clamping, so GLARE_SCALE with 1.2 gives 0.3
            /// + 1.7 * 1.2 = 2.34.
            /// </summary>
            public float GetValue(float normalized)
            {
                return Min + (Max - Min) * normalized;            
            }
        }

        /// <summary>
        /// CheckValues compares the integer values, so the order of these members matters.
        /// </summary>
        public enum Mode
        {
            OFF,
            BLOOM,
            DIRT,
            STARBURST,
            FLARE,
            GLARE
        }

        /// <summary>
        /// Follows the same save-then-apply pattern as the Update callbacks, here for the glare
        /// look.
        /// </summary>
        internal void SetGlareType(GlareLibType glareType, bool saveData)
        {
            if (saveData && CanSaveData)
            {
                App.CurrentSaveData.bloomData.glareType = glareType;
            }
            amplifyBloom.LensGlareInstance.CurrentGlare = glareType;    
        }
    }
}
