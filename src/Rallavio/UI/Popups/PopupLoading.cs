using System;

namespace Rallavio.UI.Popups
{
    public class PopupLoading : PopupBase
    {
        private bool done;

        public void Setup(Action showCallback)
        {
            this.showCallback = showCallback;
        }

        /// <summary>
        /// The code waiting on it closes it when the work is done: at once if it is up, even while
        /// still coming in; if it is still queued behind another popup, as soon as its turn comes.
        /// </summary>
        public override void ClickClose()
        {
            done = true;
            if (popupManager.currentPopup == this)
            {
                popupManager.CloseCurrentPopup();
            }
        }

        protected override void OnShow()
        {
            base.OnShow();
            if (done && show)
            {
                popupManager.CloseCurrentPopup();
            }
        }
    }
}
