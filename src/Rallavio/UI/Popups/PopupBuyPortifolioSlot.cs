/*
 * Offers one extra portfolio slot, paid with gems or through an in-app purchase. Setup shows the
 * gem counter and both prices. The two buy handlers share a busy flag and set didPurchase. Every
 * close goes through the ClickClose override, which reports didPurchase to the caller and hides
 * the gem counter. The static Visible tracks whether this popup is showing, so other code can
 * check it without a reference.
 */
using System;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gems;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupBuyPortifolioSlot : PopupBase
    {
        /// <summary>
        /// Updated in OnShow from the base class's show state.
        /// </summary>
        public static Boolean Visible { get; private set; }

        private Boolean busy;
        /// <summary>
        /// The result given to callbackClose. With gems it is set only on success. With IAP it
        /// takes the value AddPortifolioReceipt returns.
        /// </summary>
        private Boolean didPurchase;

        [SerializeField] private Text txtPriceGems;
        [SerializeField] private Text txtPriceIAP;

        private Action<bool> callbackClose;

        public void Setup(Action<bool> callback)
        {
            callbackClose = callback;
            // Shows the gem counter while the popup is open; ClickClose hides it again.
            GemsManager.Instance.Show(true, true, true);
            txtPriceGems.text = GemsManager.PRICE_PORTIFOLIO_SLOT.ToString();
            txtPriceIAP.text = IAPManager.Instance.GetProductPrice(IAPManager.EXTRA_PORTIFOLIO_SLOT_PID);
        }

        public void OnClickBuyWithGems()
        {
            // Affordability is checked before the busy flag, so a player who cannot pay gets the
            // error sound and a flash of the gem value, and no spend is tried.
            if (GemsManager.Instance.CanPurchase(GemsManager.PRICE_PORTIFOLIO_SLOT))
            {
                // The click sound plays before the busy check, so repeated taps still sound even
                // while a purchase is pending.
                SoundManager.SfxButton();

                if (busy)
                {
                    return;
                }
                busy = true;
                GemsManager.Instance.BuyPortifolioSlot((bool success) =>
                {
                    if (success)
                    {
                        didPurchase = true; 
						GemsManager.Instance.AnimateGemsValue();
                        // The close is delayed by 1.5 s so the gem animation can be seen. It is
                        // called by method name, so it reaches the ClickClose override and reports
                        // didPurchase true.
                        Invoke("ClickClose", 1.5f);
                    }
                    else
                    {
                        // Freed only on failure. On success the popup is closing anyway, so
                        // further taps stay blocked.
                        busy = false;
                        ClickClose();
                    }
                });
            }
            else
            {
                SoundManager.SfxButtonError();
                GemsManager.Instance.NegativeFlashValue();
            }
        }

        protected override void OnShow()
        {
            base.OnShow();
            Visible = show;
            GemsManager.Instance.Show(show, true, true);
        }

        public void OnClickBuyWithIAP()
        {
            if (busy)
            {
                return;
            }
            busy = true;

            Debug.LogFormat("OnClickBuyWithIAP() :: Click");
            // The callback gives the store's success flag and a receipt string. The popup closes
            // on either outcome, and didPurchase stays false on failure.
            IAPManager.Instance.BuyPortifolioSlot(delegate (bool success, string strReceipt)
			{
				Debug.LogFormat("OnClickBuyWithIAP() :: Callback -> success: {0}, receipt: {1}", success, strReceipt);
				if (success)
				{
					didPurchase = ProfileManager.LocalUser.AddPortifolioReceipt(GallerySlotReceipt.Currency.IAP, strReceipt);
					// The online save is started without waiting for it to finish. The close that
					// follows does not depend on it.
					ProfileManager.Instance.SaveOnlineUserData();
				}

				ClickClose();
			});
        }

        public void OnClickCancel()
        {
            if (busy)
            {
                return;
            }
            // Cancel shares the busy flag, so it is ignored while a purchase is pending.
            busy = true;
            ClickClose();
        }

        public override void ClickClose()
        {
            base.ClickClose();

            if (callbackClose != null)
            {
                // The callback runs after the base close, whichever button or delayed call led
                // here.
                callbackClose(didPurchase);
            }

            GemsManager.Instance.Show(false, true, true);
        }
    }
}
