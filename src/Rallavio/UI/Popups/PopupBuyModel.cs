/*
 * Confirms the purchase of one model through the app store. Setup looks up the store item for a
 * model serial, then shows its icon and a title that ends in its localized price in green.
 * ConfirmClick closes the popup first. It buys at once if the parental gate was already passed,
 * and otherwise queues the parental gate popup with ConfirmPurchase as its continuation. The
 * caller's callback is handed straight to IAPManager, so it gets the store's own result.
 */
using Rallavio.UI.IAP;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupBuyModel : PopupBase
    {
        public Image img;

        public Text txtTitle;

        private string ModelSerial;
        private System.Action<bool, StoreItem> CallbackPurchase;

        private StoreItem storeItem;

        public void Setup(string modelSerial, System.Action<bool, StoreItem> callbackPurchase)
        {
            storeItem = IAPManager.Instance.GetStoreItemByModelSerial(modelSerial);
            if (storeItem != null)
            {
                // The title is the localized "buy model" text followed by the price, coloured
                // green with a rich-text color tag.
                txtTitle.text = string.Format("{0} <color=#00FF00FF>{1}</color>", StringTable.GetText("popup_buy_model_title"),
                    storeItem.localizedPriceString);
            }

            ModelSerial = modelSerial;
            CallbackPurchase = callbackPurchase;
            img.sprite = IAPScreen.Instance.GetIAPSprite(storeItem.iapItemData.iconImage);
        }

        public override void Show(bool show, bool autoDestroy = false, float delay = 0)
        {
            base.Show(show, autoDestroy, delay);
			// Fades the title along with the popup. It goes to 1 when showing and to 0 when
			// hiding, over half a second, with time scale ignored.
			txtTitle.CrossFadeAlpha(show ? 1f : 0f, 0.5f, true);
        }

        public void ConfirmClick()
        {
            // The close happens before the purchase or the gate, so the gate popup queued by
            // ShowParentalGate can open once this one has left the queue.
            ClickClose();

            if (Settings.ParentalGateValidated)
            {
                ConfirmPurchase();
            }
            else
            {
                PopupManager.Instance.ShowParentalGate(ConfirmPurchase);
            }
        }

        private void ConfirmPurchase()
        {
            IAPManager.Instance.PurchaseWithModelSerial(ModelSerial, CallbackPurchase);
        }

        public void CancelClick()
        {
            ClickClose();
        }
    }
}
