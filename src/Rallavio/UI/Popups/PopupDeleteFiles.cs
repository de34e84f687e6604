/*
 * Asks the player to confirm deleting model files. The confirm callback given to Setup runs at
 * most once, and then the popup closes through the manager.
 */
using System;

namespace Rallavio.UI.Popups
{
    public class PopupDeleteFiles : PopupBase
    {
        private Action callback;

        public void Setup(Action callbackConfirm)
        {
            callback = callbackConfirm;
        }

        public void ClickConfirm()
        {
            if (!Ready)
            {
                return;
            }

            if (callback != null)
            {
                callback();
                // Cleared after running, so a repeated confirm cannot delete a second time.
                callback = null;
            }

            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }
    }
}
