/*
 * Bloom slider group that also holds glare type buttons found among its children at Setup. Mode
 * changes enable and fade those buttons along with the group. SetType records the chosen glare
 * type in the current save data when one exists, applies it through bloomControl and marks only
 * the matching button selected.
 */
using UnityEngine;
using System.Collections.Generic;
using AmplifyBloom;
using DG.Tweening;

namespace Rallavio {
    public class SliderGlare : SliderBloom {
        public List<FilterGlareButton> glareTypeButtons;

        internal override void Setup(AppBloomControl bloomControl, AppBloomControl.Mode mode) {
            base.Setup(bloomControl, mode);

            glareTypeButtons = new List<FilterGlareButton>(GetComponentsInChildren<FilterGlareButton>());
            for(int i = 0; i < glareTypeButtons.Count; i++)
                glareTypeButtons[i].Setup(this);
        }

        internal override void OnChangeMode(AppBloomControl.Mode appMode, bool saveData = true) {
            base.OnChangeMode(appMode, saveData);

            FilterGlareButton glareButton;
            for (int i = 0; i < glareTypeButtons.Count; i++) {
                glareButton = glareTypeButtons[i];
                glareButton.SetActive(isActive);
                // Integer division pairs the buttons: 0 and 1 add no delay, while 2 and 3 add 0.05
                // seconds. Each button refreshes its selection when its fade ends.
                glareButton.btn.image.DOFade((isActive) ? 1 : 0.5f, animTime).SetDelay(animDelay + (Mathf.Floor(i / 2) * 0.05f)).OnComplete(glareButton.UpdateSelection);
            }
        }

        public void SetType(GlareLibType glareType) {

            if (App.CurrentSaveData != null) {
                App.CurrentSaveData.bloomData.glareType = glareType;
            }

            bloomControl.SetGlareType(glareType, true);

            FilterGlareButton glareButton;
            for (int i = 0; i < glareTypeButtons.Count; i++) {
                glareButton = glareTypeButtons[i];
                glareButton.SetSelection(glareType == glareButton.glareType);
            }
        }
    }
}
