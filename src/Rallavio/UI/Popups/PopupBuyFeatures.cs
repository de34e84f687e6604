/*
 * Lets the player buy an in-app feature with gems. Setup fills the title, description and price
 * from GemsManager for one product id. OnClickBuy asks GemsManager to remove the gems, and
 * OnSpendCoins continues when the spend is answered. A successful spend stores a receipt, saves
 * the user data online and, one second after the save, reports the save result and closes. A
 * failed spend reports at once and frees the button for another try.
 */
using System;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gems;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupBuyFeatures : PopupBase
    {
        [SerializeField] private Text txtTitle;
        [SerializeField] private Text txtDescription;
        [SerializeField] private Text txtPrice;

        /// <summary>
        /// Caller's result handler; it gets the value of success, not the raw spend result.
        /// </summary>
        private Action<bool> callbackPurchase;
        private string productId;
        private int price;
        /// <summary>
        /// Set by OnClickBuy so a second tap cannot start a second spend while one is pending; only
        /// the failure path clears it.
        /// </summary>
        private Boolean busy = false;
        /// <summary>
        /// Stays false until a save answers, so every failure path reports false.
        /// </summary>
        private Boolean success = false;

        public void Setup(string pid, Action<bool> callback)
        {
            productId = pid;
            // The price is cached here, and OnClickBuy spends this cached value rather than
            // reading it again.
            price = GemsManager.Instance.GetFeaturePrice(pid);
            callbackPurchase = callback;
            txtPrice.text = price.ToString();
            txtTitle.text = GemsManager.Instance.GetFeatureName(pid);
            txtDescription.text = GemsManager.Instance.GetFeatureDescription(pid);
        }

        public void OnClickBuy()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            GemsManager.Instance.RemoveGems(price, productId, string.Empty, OnSpendCoins, true);
        }

        private void OnSpendCoins(Boolean spendSuccess)
        {
            if (spendSuccess)
            {
                // The receipt value is the current local time in ticks, so each purchase of the
                // same id gets a distinct string.
                ProfileManager.LocalUser.Extra.AddFeatureReceipt(productId, DateTime.Now.Ticks.ToString());
                ProfileManager.Instance.SaveOnlineUserData((bool saveUserSuccess) =>
                {
                    GemsManager.Instance.AnimateGemsValue();
                    success = saveUserSuccess;
                    // Called by method name through Unity's Invoke, so renaming InvokeCallback
                    // breaks the call silently; the one-second delay leaves time for the gems
                    // animation before the popup closes.
                    Invoke("InvokeCallback", 1f);
                });
            }
            else
            {
                InvokeCallback();
                // Reset after the callback so the player can tap Buy again.
                busy = false;
            }
        }

        private void InvokeCallback()
        {
            if (callbackPurchase != null)
            {
                callbackPurchase(success);
            }

            // Closes the popup after the caller has been told the result.
            ClickClose();
        }
    }
}
