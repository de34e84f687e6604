using System;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Profile;
using UnityEngine;

namespace Rallavio.UI.Popups
{
    public class PopupOverrideUserData : PopupBase
    {
        [SerializeField] private UserInfoView userInfoView;

        private UserData userData;
        private Action<UserData> callbackConfirm;
        private Action callbackCancel;

        public void Setup(UserData userData, Action<UserData> callbackConfirm, Action callbackCancel)
        {
            this.userData = userData;
            this.callbackConfirm = callbackConfirm;
            this.callbackCancel = callbackCancel;
            userInfoView.SetData(userData);
        }

        public void ClickConfirm()
        {
            if (!Ready)
            {
                return;
            }

            callbackConfirm(userData);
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
