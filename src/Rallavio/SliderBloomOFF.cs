/*
 * Adds a CPU indicator to the bloom slider group. After the base mode change, it shows the off
 * sprite when the OFF mode is selected and the on sprite for any other mode.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio {
    public class SliderBloomOFF : SliderBloom {
        public Image imgCPU;
        public Sprite sptCpuOn, sptCpuOff;

        internal override void Setup(AppBloomControl bloomControl, AppBloomControl.Mode mode) {
            base.Setup(bloomControl, mode);
        }
        internal override void OnChangeMode(AppBloomControl.Mode appMode, bool saveData = true) {
            base.OnChangeMode(appMode, saveData);

            if(appMode == AppBloomControl.Mode.OFF) {
                imgCPU.sprite = sptCpuOff;
            }
            else {
                imgCPU.sprite = sptCpuOn;
            }
        }
    }
}
