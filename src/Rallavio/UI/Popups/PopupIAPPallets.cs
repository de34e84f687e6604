using System;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupIAPPallets : PopupBase
    {
        [SerializeField] private Text txtPrice;

        private Action callback;

        public void Setup(Action callback)
        {
            this.callback = callback;
            txtPrice.text = IAPManager.Instance.GetProductPrice(IAPManager.DESIGNER_MODE_PID);
        }

        public void ClickBuy()
        {
            if (!Ready)
            {
                return;
            }

            SoundManager.PopupConfirmClick();
            IAPManager.Instance.PurchasePallets((bool success, StoreItem si) =>
            {
                if (success && callback != null)
                {
                    callback();
                }

                ClickClose();
            });
        }
    }
}
