/*
 * One page of the welcome tips, or a single help tip. A page's sprite comes from contentList at
 * its index modulo the list size, so one list can serve any number of pages. In the welcome series
 * the index is PopupManager's current one, which ClickPrev and ClickNext move before redrawing.
 * The caller turns on the prev/next buttons and the toggle as each page needs them.
 * SetupAsPreviewHelp must run before Show for the popup to use its own Index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class TipWelcome : PopupBase
    {
        public List<Sprite> contentList;

        [SerializeField] private Image imgContent;
        [SerializeField] private GameObject btnPrev;
        [SerializeField] private GameObject btnNext;
        [SerializeField] private Image imgToggle;
        [SerializeField] private Sprite spriteToggleON;
        [SerializeField] private Sprite spriteToggleOFF;

        private bool previewHelp;

        // The preview help is the tip at its own index; the welcome tips follow PopupManager's current index.
        public void SetupAsPreviewHelp()
        {
            previewHelp = true;
        }

        public void EnableToggle()
        {
            imgToggle.gameObject.SetActive(true);
            // Matches the sprite to the current setting as soon as the toggle appears.
            UpdateToggleSprite();
        }

        public void EnablePrev()
        {
            btnPrev.SetActive(true);
        }

        public void EnableNext()
        {
            btnNext.SetActive(true);
        }

        // The toggle reads "don't show again": on while the welcome tips are off.
        public void UpdateToggleSprite()
        {
            imgToggle.sprite = Settings.ShowTipsWelcome ? spriteToggleOFF : spriteToggleON;
        }

        public override void Show(bool show, bool autoDestroy, float delay)
        {
            if (show)
            {
                // Set before base.Show, so the right sprite is in place when the popup appears.
                ShowContent(previewHelp ? Index : popupManager.currentPopupIdx);
            }

            base.Show(show, autoDestroy, delay);
        }

        private void ShowContent(int idx)
        {
            // For example, with 5 sprites, index 7 shows sprite 2; an empty list throws a division
            // by zero.
            imgContent.sprite = contentList[idx % contentList.Count];
        }

        public void ClickPrev()
        {
            popupManager.OnPrevClick();
            ShowContent(popupManager.currentPopupIdx);
            SoundManager.PopupChangeClick();
        }

        public void ClickNext()
        {
            popupManager.OnNextClick();
            ShowContent(popupManager.currentPopupIdx);
            SoundManager.PopupChangeClick();
        }

        // The welcome tips are one popup a tip: closing one closes them all.
        public override void ClickClose()
        {
            if (previewHelp)
            {
                // A help tip closes alone, through the base close.
                base.ClickClose();
                return;
            }

            if (!Ready)
            {
                return;
            }

            SoundManager.PopupCancelClick();
            popupManager.ClosePopups();
        }
    }
}
