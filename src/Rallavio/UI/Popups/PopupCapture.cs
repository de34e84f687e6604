/*
 * Offers the ways to capture the current scene: a full-size or half-size screenshot with
 * background, a transparent screenshot, or a GIF. Each button does nothing until the base popup
 * reports Ready. It then starts its capture on the app's screenshot control, closes through the
 * popup manager and plays the confirm sound. Closing without choosing cancels the pending share
 * first.
 */
using Rallavio.UI.Gallery;
using UnityEngine;

namespace Rallavio.UI.Popups
{
    public class PopupCapture : PopupBase
    {
        public void ClickFullSize()
        {
            if (!Ready)
            {
                return;
            }

            // Sets the shared static capture mode before the capture call. Only the two background
            // captures set it, so the transparent and GIF paths leave whatever mode was last
            // chosen.
            AppScreenshotControl.screenshotMode = AppScreenshotControl.CaptureMode.LARGE;
            app.screenshotControl.ScreenshotWithBackground();
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public void ClickHalfSize()
        {
            if (!Ready)
            {
                return;
            }

            AppScreenshotControl.screenshotMode = AppScreenshotControl.CaptureMode.SMALL;
            app.screenshotControl.ScreenshotWithBackground();
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public void ClickTransparent()
        {
            if (!Ready)
            {
                return;
            }

            app.screenshotControl.SaveTransparentScreenshot();
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public void ClickGIF()
        {
            if (!Ready)
            {
                return;
            }

            app.screenshotControl.SaveGIF();
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public override void ClickClose()
        {
            // The share is cancelled before the base close, because no capture was chosen.
            app.shareControl.OnCancelShare();
            base.ClickClose();
        }
    }
}
