/*
 * A rate prompt: once the popup is ready, its rate button asks Settings to rate the app and closes
 * the popup.
 */
namespace Rallavio.UI.Popups
{
    public class PopupRate : PopupBase
    {
        public void ClickRate()
        {
            if (!Ready)
            {
                return;
            }

            Settings.RateApp();
            popupManager.CloseCurrentPopup();
            SoundManager.PopupConfirmClick();
        }
    }
}
