using System;

namespace Rallavio.UI.Popups
{
    public class PopupLoading : PopupBase
    {
        public void Setup(Action showCallback)
        {
            this.showCallback = showCallback;
        }
    }
}
