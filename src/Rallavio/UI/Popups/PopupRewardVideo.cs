using System;

namespace Rallavio.UI.Popups
{
    public class PopupRewardVideo : PopupBase
    {
        private Action callbackConfirm;
        private Action callbackCancel;

        public void Setup(Action callbackConfirm, Action callbackCancel)
        {
            this.callbackConfirm = callbackConfirm;
            this.callbackCancel = callbackCancel;
        }

        public void ClickConfirm()
        {
            if (!Ready)
            {
                return;
            }

            if (callbackConfirm != null)
            {
                callbackConfirm();
            }

            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public override void ClickClose()
        {
            if (!Ready)
            {
                return;
            }

            if (callbackCancel != null)
            {
                callbackCancel();
            }

            base.ClickClose();
        }
    }
}
