/*
 * Base behaviour for one slider group in the bloom settings panel, tied to one AppBloomControl
 * mode. Setup and the slider setup calls give it ranges and callbacks, and clicking asks
 * bloomControl to switch to this mode. OnChangeMode then tells the group whether its mode index is
 * at or below the selected one. Active groups push their slider values to the callbacks and fade
 * in. Inactive groups push zero without saving and dim, with delays staggered by mode distance.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using DG.Tweening;

namespace Rallavio {
    public class SliderBloom : MonoBehaviour {
        // Setup
        public AppBloomControl bloomControl;
        public Image imgButton;
        public Image imgButtonSelection;
        public Image imgBackground;

        public Slider sliderMain;
        public Slider sliderAux;

        public bool isActive;
        public AppBloomControl.Mode mode;

        /// <summary>
        /// Each callback receives a slider value and a flag saying whether it should be saved.
        /// </summary>
        protected Action<float, bool> mainCallback, auxCallback;
        protected int oldIdx;
        protected float animDelay;
        protected float animTime = 0.2f;

        #region Setup

        internal virtual void Setup(AppBloomControl bloomControl, AppBloomControl.Mode mode) {
            this.bloomControl = bloomControl;
            this.mode = mode;
        }

        internal void SetupMainSlider(AppBloomControl.SliderValues values, Action<float, bool> mainCallback) {
            if (sliderMain != null) {
                sliderMain.minValue = values.Min;
                sliderMain.maxValue = values.Max;
                sliderMain.value = values.DefaultValue;
            }
            this.mainCallback = mainCallback;
        }       
        internal void SetupAuxSlider(AppBloomControl.SliderValues values, Action<float, bool> auxCallback) {
            SetupAuxSliderValues(values, true);
            this.auxCallback = auxCallback;
        }
        public void SetupAuxSliderValues(AppBloomControl.SliderValues values, bool applyDefaultValue) {
            if (sliderAux != null) {
                sliderAux.minValue = values.Min;
                sliderAux.maxValue = values.Max;
                if (applyDefaultValue) {
                    sliderAux.value = values.DefaultValue;
                }
                else {
                    // Without the default, the current value is kept but pulled into the new
                    // range: 8 with a range of 0 to 5 becomes 5.
                    sliderAux.value = Mathf.Clamp(sliderAux.value, values.Min, values.Max);
                }
            }
        }
        #endregion

        #region Runtime
        // Change to this 
        public void OnClick() {
            bloomControl.SetMode(mode, true);
        }

        // Update
        public void UpdateMainSlider() {
            // Ignored while the group is inactive, so slider moves do not reach the callback then.
            if (mainCallback != null && isActive) {
                mainCallback(sliderMain.value, true);
            }
        }

        public void UpdateAuxSlider() {
            if (auxCallback != null && isActive) {
                auxCallback(sliderAux.value, true);
            }
        }

        internal virtual void OnChangeMode(AppBloomControl.Mode appMode, bool saveData = true) {
            imgButtonSelection.gameObject.SetActive(this.mode == appMode);

            //Animation
            var newIdx = (int)appMode;
            var currIdx = (int)mode;

            // The stagger grows with distance from the previously selected mode: this group at
            // index 3 after a selection at index 1 waits 0.1 seconds.
            animDelay = (currIdx - oldIdx) * 0.05f;

            //Set isActive if the mode is valid
            isActive = (currIdx <= newIdx);

            // Modes are ordered by enum value, so selecting a higher mode keeps every lower group
            // active.
            if (isActive ) {
                if(mainCallback != null && sliderMain != null)
                    mainCallback(sliderMain.value, saveData);
                if(auxCallback != null && sliderAux != null)
                    auxCallback(sliderAux.value, saveData);
            }
            else {
                // Passes zero with the save flag off.
                if (mainCallback != null)
                    mainCallback(0f, false);
                if (auxCallback != null)
                    auxCallback(0f, false);
            }


            if (sliderMain != null) {
                sliderMain.interactable = isActive;
                sliderMain.targetGraphic.DOFade((isActive) ? 1 : 0.5f, animTime).SetDelay(animDelay);
            }
            if (sliderAux != null) {
                sliderAux.interactable = isActive;
                sliderAux.targetGraphic.DOFade((isActive) ? 1 : 0.5f, animTime).SetDelay(animDelay);
            }
            imgBackground.DOFade((isActive) ? 1 : 0.3f, animTime).SetDelay(animDelay);
            oldIdx = newIdx;
        }

        public void SetMainSliderValue(float val) {
            if (sliderMain != null)
                sliderMain.value = val;
        }

        public void SetAuxSliderValue(float val) {
            if (sliderAux != null)
                sliderAux.value = val;
        }

        #endregion
    }
}
