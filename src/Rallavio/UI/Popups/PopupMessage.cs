/*
 * A popup with a title, a message and two choices: Setup fills both texts and stores the
 * callbacks, and each click runs its callback only while Ready, then closes.
 */
using System;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupMessage : PopupBase
    {
        public Text txtTitle;
        public Text txtMessage;

        private Action callbackYesOk;
        private Action callbackNo;

        /// <summary>
        /// callbackNo may stay null, and then closing just does the base close.
        /// </summary>
        public void Setup(string title, string message, Action callbackYesOk, Action callbackNo = null)
        {
            txtTitle.text = title;
            txtMessage.text = message;
            this.callbackYesOk = callbackYesOk;
            this.callbackNo = callbackNo;
        }

        public void ClickYesOk()
        {
            if (!Ready)
            {
                return;
            }

            if (callbackYesOk != null)
            {
                callbackYesOk();
            }

            // The popup closes after the callback runs, so it is still current while the callback
            // runs.
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }

        public override void ClickClose()
        {
            if (!Ready)
            {
                return;
            }

            if (callbackNo != null)
            {
                callbackNo();
            }

            // The no callback runs before the base close.
            base.ClickClose();
        }
    }
}
