/*
 * Shows one store item: Setup stores the item and the close callback and fills name, artist and
 * icon, and Show turns the screen and the gems display on or off together. UpdateDisplay picks
 * each button's visibility from ownership and build flags and re-arms every button with its
 * callback. Purchase callbacks call UpdateDisplay again, so the buttons follow the result. Setup
 * must run before Show(true), since UpdateDisplay reads storeItem.
 */
using System;
using Rallavio.UI.Gems;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.IAP {
    /// <summary>
    /// A model's detail screen in the store. An owned model (bought, default, or unlocked with
    /// gems) shows Play (IAPScreen's btnPlay); one not owned shows Preview when its preview files
    /// are here, Buy when the store is on, and Buy with gems when ads are on and it has a gem value.
    /// </summary>
    public class IAPItemScreen : MonoBehaviour {
        [SerializeField]
        Text txtName;

        [SerializeField]
        Text txtArtist;

        [SerializeField]
        Image imgIcon;

        [SerializeField]
        RectTransform sptOwned;

        [SerializeField]
        IAPItemButton btnPreview;

        [SerializeField]
        IAPItemButton btnBuy;

        [SerializeField]
        IAPItemButton btnBuyGems;

        StoreItem storeItem;
        Action onClose;

        /// <summary>
        /// Mirrors the last Show call; ClickClose ignores taps while it is false.
        /// </summary>
        public bool Ready {
            get;
            private set;
        }

        /// <summary>
        /// The buttons are not refreshed here; that waits for Show(true) or a purchase callback.
        /// </summary>
        public void Setup(StoreItem si, Action onClose) {
            storeItem = si;
            this.onClose = onClose;

            txtName.text = si.iapItemData.name;
            txtArtist.text = si.iapItemData.artist;
            imgIcon.sprite = IAPScreen.Instance.GetIAPSprite(si.iapItemData.iconImage);
        }

        public void Show(bool show) {
            gameObject.SetActive(show);
            Ready = show;
            if (show) {
                UpdateDisplay();
            }
            GemsManager.Instance.Show(show);
        }

        public void ClickClose() {
            // A close before the screen is shown, or a second close, returns early, so onClose
            // runs at most once per Show(true).
            if (!Ready) {
                return;
            }
            Show(false);
            if (onClose != null) {
                onClose();
            }
        }

        public void UpdateDisplay() {
            IAPItemData data = storeItem.iapItemData;
            // Any one of a receipt, the default flag or a gems purchase counts as owned.
            bool owned = storeItem.HasReceipt || data.IsDefault || GemsManager.Instance.HasPurchased(storeItem);
            sptOwned.gameObject.SetActive(owned);

            // btnPlay is shared on IAPScreen, so it is set up again each time to point at this
            // item.
            IAPScreen.Instance.btnPlay.Setup(data.StoreID, OnPlayClick);
            IAPScreen.Instance.btnPlay.gameObject.SetActive(owned);

            // A null product id makes Setup skip the price lookup, so the preview and gems buttons
            // show no store price.
            btnPreview.Setup(null, OnPreviewClick);
            btnPreview.gameObject.SetActive(!owned && storeItem.HasPreviewFiles);

            btnBuy.Setup(data.StoreID, OnBuyClick);
            btnBuy.gameObject.SetActive(!owned && BuildConfig.StoreEnabled);

            btnBuyGems.Setup(null, OnBuyGemsClick);
            // The gems label is set even when the button ends up hidden.
            btnBuyGems.SetLabel(data.GemsValue.ToString());
            btnBuyGems.gameObject.SetActive(!owned && BuildConfig.AdsEnabled && storeItem.PlayableWithAds);
        }

        void OnPlayClick() {
            if (BuildConfig.AdsEnabled) {
                IAPScreen.Instance.OnPlayWithAdsClick(storeItem);
            } else {
                IAPScreen.Instance.OpenModel(storeItem, false, false);
            }
        }

        void OnPreviewClick() {
            IAPScreen.Instance.OnItemPreviewClick(storeItem);
        }

        void OnBuyClick() {
            // Without a validated gate, ConfirmPurchase is passed to the parental gate to run
            // afterwards.
            if (Settings.ParentalGateValidated) {
                ConfirmPurchase();
            } else {
                PopupManager.Instance.ShowParentalGate(ConfirmPurchase);
            }
        }

        void ConfirmPurchase() {
            // UpdateDisplay runs whatever the outcome; both callback arguments are ignored.
            IAPManager.Instance.PurchaseWithModelSerial(storeItem.modelSerial, (success, si) => {
                UpdateDisplay();
            });
        }

        void OnBuyGemsClick() {
            GemsManager.Instance.PurchaseItem(storeItem.iapItemData, success => {
                if (!success) {
                    GemsManager.Instance.NegativeFlashValue();
                }
                UpdateDisplay();
            });
        }
    }
}
