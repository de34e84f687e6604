/*
 * Asks whether to share an image in the gallery. Once the popup is ready, both buttons answer the
 * caller's callback with the image path: true from confirm, false from close.
 */
using System;

namespace Rallavio.UI.Popups
{
    public class PopupShareInGallery : PopupBase
    {
        private Action<bool, string> callback;
        private string imgPath;

        public void Setup(Action<bool, string> callbackConfirm, string imgPath)
        {
            callback = callbackConfirm;
            this.imgPath = imgPath;
        }

        public void ClickConfirm()
        {
            if (!Ready)
            {
                return;
            }

            // Setup must run first, since the callback is called with no null check.
            callback(true, imgPath);
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public override void ClickClose()
        {
            if (!Ready)
            {
                return;
            }

            callback(false, imgPath);
            base.ClickClose();
        }
    }
}
