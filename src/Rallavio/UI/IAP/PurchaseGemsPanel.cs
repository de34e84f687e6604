/*
 * Slide-in panel that sells three gem packs. Init registers the instance and hides the panel at
 * once; purchases are ignored until SetupIAP marks the store ready. Show binds each button to its
 * pack when opening and slides the content, and a tween callback sets the final active state and
 * Visible. A purchase passes the parental gate and goes through IAPManager. On success,
 * GemsManager credits the gems, and a failed credit is added to a pending count kept in
 * PlayerPrefs.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using DG.Tweening;
using Rallavio.UI.Gems;
using Rallavio.UI.Popups;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Rallavio.UI.IAP {
    public class PurchaseGemsPanel : MonoBehaviour {
        [SerializeField]
        bool purchaseReady = false;

        [SerializeField]
        Image imgDarkBg;

        [SerializeField]
        RectTransform rtContent;

        [SerializeField]
        IAPItemButton btnOne;

        [SerializeField]
        IAPItemButton btnTwo;

        [SerializeField]
        IAPItemButton btnThree;

        List<IAPItemButton> buttons;

        /// <summary>
        /// Each write saves PlayerPrefs immediately; a missing key reads as 0.
        /// </summary>
        int PendingGems {
            get {
                return PlayerPrefs.GetInt("PENDING_GEMS");
            }
            set {
                PlayerPrefs.SetInt("PENDING_GEMS", value);
                PlayerPrefs.Save();
            }
        }

        public static bool Visible {
            get;
            private set;
        }

        public static PurchaseGemsPanel Instance {
            get;
            private set;
        }

        internal void Init () {
            buttons = new List<IAPItemButton>() {
                btnOne,
                btnTwo,
                btnThree
            };

            Instance = this;
            purchaseReady = false;
            // Without animation the callback runs at once, leaving the panel inactive and Visible
            // false.
            Show(false, false);
        }

        internal void SetupIAP () {
            purchaseReady = true;
        }

        void SetupButtons () {
            // Each lambda passes a fixed product id, so each button requests only its own pack.
            btnOne.Setup(IAPManager.GEM_PACK1_PID, () => { PurchaseItem(IAPManager.GEM_PACK1_PID); });
            btnOne.SetLabel(StringTable.GetText("gempack1"));

            btnTwo.Setup(IAPManager.GEM_PACK2_PID, () => { PurchaseItem(IAPManager.GEM_PACK2_PID); });
            btnTwo.SetLabel(StringTable.GetText("gempack2"));

            btnThree.Setup(IAPManager.GEM_PACK3_PID, () => { PurchaseItem(IAPManager.GEM_PACK3_PID); });
            btnThree.SetLabel(StringTable.GetText("gempack3"));
        }

        void PurchaseItem (string pid) {
            if (! purchaseReady) {
                return;
            }

            if (Settings.ParentalGateValidated) {
                ProceedWithPurchase(pid);
            } else {
                // After a passed gate only the buttons are rebuilt; the purchase is not started,
                // so the player has to tap again.
                PopupManager.Instance.ShowParentalGate(() => {
                    if (Settings.ParentalGateValidated) {
                        SetupButtons();
                    }
                }, string.Empty, true);
            }
        }

        void ProceedWithPurchase (string productId) {
            IAPManager.Instance.PurchaseProduct(productId, (bool success, StoreItem si) => {
                if (success) {
                    // Pack 1 gives 25 gems, pack 2 gives 60 and pack 3 gives 200; any other id
                    // gives 0.
                    int amount = 0;
                    if (productId == IAPManager.GEM_PACK1_PID) {
                        amount = 25;
                    } else if (productId == IAPManager.GEM_PACK2_PID) {
                        amount = 60;
                    } else if (productId == IAPManager.GEM_PACK3_PID) {
                        amount = 200;
                    }

                    Debug.LogFormat("PurchaseGemsPanel ::  ProceedWithPurchase() -> {0}, Success: {1}, StoreItem: {2}, Amount: {3}", productId, success, si, amount);
                    GemsManager.Instance.AddGems(amount, "gems", productId, addSuccess => {
                        Debug.LogFormat("PurchaseGemsPanel ::  ProceedWithPurchase() -> AddGems() Success: {0}", addSuccess);
                        GemsManager.Instance.AnimateGemsValue();
                        if (! addSuccess) {
                            // Example: with 25 pending, a failed credit for pack 2 stores 85.
                            PendingGems += amount;
                        }
                    });
                }
            });
        }

        public void Show (bool show = true, bool animate = true) {
            Debug.LogFormat("PurchaseGemsPanel :: Show({0}, {1})", show, animate);
            float imgAlpha = show ? 0.7f : 0f;

            if (show) {
                SetupButtons();
            }

            Vector3 pos = rtContent.anchoredPosition;
            // Hidden content is moved to y 2048; shown content rests at 0.
            pos.y = show ? 0f : 2048f;

            // Activated first so a hide animation is visible; the callback then sets the final
            // state.
            gameObject.SetActive(true);
            TweenCallback callback = () => {
                gameObject.SetActive(show);
                Visible = show;
            };

            if (animate) {
                imgDarkBg.DOFade(imgAlpha, 0.3f);
                // Opening takes 0.5 s with OutQuad, and closing takes 0.3 s with InQuad.
                rtContent.DOAnchorPos(pos, show ? 0.5f : 0.3f)
                    .SetEase(show ? Ease.OutQuad : Ease.InQuad)
                    .OnComplete(callback);
            } else {
                Color c = imgDarkBg.color;
                c.a = imgAlpha;
                imgDarkBg.color = c;

                rtContent.anchoredPosition = pos;
                callback();
            }
        }

        public void OnClickShow () {
            if (Settings.ParentalGateValidated) {
                Show(true, true);
            } else {
                PopupManager.Instance.ShowParentalGate(() => {
                    Show(true, true);
                }, string.Empty, true);
            }
        }

        public void OnClickHide () {
            Show(false, true);
        }

        public void OnClickOpenShop () {
            // Kept as a delegate so the same action can run directly or after the parental gate.
            Action openStore = delegate {
                Application.OpenURL("http://play.google.com/store/apps/details?id=com.example.paintapp");
            };

            if (Settings.ParentalGateValidated) {
                openStore();
            } else {
                PopupManager.Instance.ShowParentalGate(openStore, string.Empty, true);
            }
        }
    }
}
