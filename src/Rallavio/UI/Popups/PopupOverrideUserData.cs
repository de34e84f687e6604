using System;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Profile;
using UnityEngine;

namespace Rallavio.UI.Popups
{
    /// <summary>
    /// Shows the account found elsewhere; confirming answers the caller with that account, closing
    /// runs its cancel callback (PopupUnlockModel's confirm and cancel).
    /// </summary>
    public class PopupOverrideUserData : PopupUnlockModel
    {
        [SerializeField] private UserInfoView userInfoView;

        public void Setup(UserData userData, Action<UserData> callbackConfirm, Action callbackCancel)
        {
            Setup(() => callbackConfirm(userData), callbackCancel);
            userInfoView.SetData(userData);
        }
    }
}
