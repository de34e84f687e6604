/*
 * Tracks the player's gem balance, slides the gem counter panel in and out, and spends gems on
 * shop models, portfolio slots and features. The balance is the server user's gems plus a signed
 * offset kept in PlayerPrefs. AddGems and RemoveGems call the web services and, when a call fails,
 * push the amount into that offset instead; CheckLocalGems replays it after the next successful
 * addition. Bought models are kept as receipts in a JSON file, which HasPurchased checks together
 * with the user's server receipts. AnimateGemsValue counts the displayed number toward the live
 * balance with DOTween.
 */
using DG.Tweening;
using Rallavio.Ads;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gems
{
    public class GemsManager : MonoBehaviour
    {

        /// <summary>
        /// Serializable so a list of these can round-trip through JsonHelper in the receipts file.
        /// </summary>
        [System.Serializable]
        public class AdReceipt
        {
            /// <summary>
            /// Public field rather than a property so the JSON serializer writes it; Model is the
            /// read accessor used by HasPurchased.
            /// </summary>
            public string model;
            public AdReceipt(string model)
            {
                this.model = model;
            }

            internal string Model { get => model; }   

            public override string ToString()
            {
                return string.Format("[AdReceipt (Model: {0}) ]", model);
            }
        }        

        /// <summary>
        /// Gem prices; GetFeaturePrice maps feature product ids onto the last three of these.
        /// </summary>
        public const int PRICE_PORTIFOLIO_SLOT = 5;
        public const int PRICE_EXTRA_PALLETS = 20;        
        public const int PRICE_SHELF_SLOTS_16 = 15;
        public const int PRICE_SHELF_SLOTS_32 = 30;

        /// <summary>
        /// Item and sub-item tags sent with AddCoins and SpendCoins to label each transaction on
        /// the server.
        /// </summary>
        public const string ITEM_GEMS = "gems";
        public const string ITEM_MODEL = "model";
        public const string ITEM_PORTFOLIO_SLOT = "portfolio_slot";

        public const string SUB_ITEM_FREE_GEM = "free_gem";
        public const string SUB_ITEM_OLD_GEMS = "old_gems";
        public const string SUB_ITEM_ADS = "ads";
        public const string SUB_ITEM_UNDELIVERED = "recovered";
        /// <summary>
        /// PlayerPrefs keys for the persisted counters and flags below.
        /// </summary>
        private const string GEM_DELIVERED = "GEM_DELIVERED";
        private const string GET_GEM_ATTEMPT = "GET_GEM_ATTEMPT";
        private const string GEMS = "GEMS";
        private const string UNDELIVERED_GEMS = "UNDELIVERED_GEMS";
        private const string GEMS_TUTORIAL = "GEMS_TUTORIAL";        
        /// <summary>
        /// Anchored Y targets of rtContainer: POS_VISIBLE slides the panel into view, POS_HIDDEN
        /// moves it out.
        /// </summary>
        private const float POS_HIDDEN = 125f;
        private const float POS_VISIBLE = 7f;

        /// <summary>
        /// Backing list for Receipts, loaded lazily on first access.
        /// </summary>
        private List<AdReceipt> _receipts;

        [SerializeField] private Text txtGems;
        [SerializeField] private Text txtGemsBtnStudio;
        [SerializeField] private RectTransform rtContainer;
        [SerializeField] private GemFlashAnimation flashAnimation;
        [SerializeField] private GemsTutorial gemsTutorial;

        /// <summary>
        /// Inspector toggles read by OnValidate during play mode as debug triggers; doShow also
        /// mirrors the last requested visibility.
        /// </summary>
        [SerializeField] private bool busy = false;
        [SerializeField] private bool doShow = false;
        [SerializeField] private int getGemsAmount = 0;
        [SerializeField] private bool doGetGems = false;
        [SerializeField] private bool doGetExtraGem = false;

        /// <summary>
        /// Cached by the Instance property.
        /// </summary>
        private static GemsManager _instance;
        /// <summary>
        /// Number currently shown in the text fields; -1 means nothing has been displayed yet, so
        /// AnimateGemsValue snaps to the balance instead of counting.
        /// </summary>
        private int displayValue = -1;
        /// <summary>
        /// Running count-up sequence, kept so that a new animation can kill the previous one.
        /// </summary>
        private DG.Tweening.Sequence valueSequence = null;

        [SerializeField] private Color colorTextNormal = new Color(50f / 255f, 50f / 255f, 50f / 255f);
        [SerializeField] private Color colorTextFlash = new Color(255f / 255f, 255f / 255f, 255f / 255f);

        /// <summary>
        /// Set by WaitForInput and handled by Update: while it is true, a click marks the gem as
        /// collected instead of starting a normal click.
        /// </summary>
        private bool waitingForInput = false;
        private bool collectGem = false;
        /// <summary>
        /// Seconds left before Update hides the panel while waiting for input.
        /// </summary>
        private float autoHideTimer = 6f;

        #region PROPERTIES
        public List<AdReceipt> Receipts
        {
            get
            {
                // Loaded once per instance; later changes live in memory until SaveReceipts
                // rewrites the whole file.
                if (_receipts == null)
                {
                    if (File.Exists(ReceiptsPath))
                        _receipts = JsonHelper.Deserialize<List<AdReceipt>>(File.ReadAllText(ReceiptsPath));
                    else
                        _receipts = new List<AdReceipt>();
                }

                return _receipts;

            }
        }

        public bool Visible { get; private set; }
        /// <summary>
        /// Reports the tutorial overlay's visibility, not any pending web call.
        /// </summary>
        public bool Busy { get => gemsTutorial.Visible; }
        /// <summary>
        /// Stored as a tick count string because PlayerPrefs has no long type; the default "0"
        /// gives DateTime.MinValue.
        /// </summary>
        private DateTime GemDeliveredDate
        {
            get
            {
                return new DateTime(long.Parse(PlayerPrefs.GetString(GEM_DELIVERED, "0")));
            }

            set
            {
                // Each setter saves PlayerPrefs immediately so the value survives a crash or a
                // kill right after a change.
                PlayerPrefs.SetString(GEM_DELIVERED, value.Ticks.ToString());
                PlayerPrefs.Save();
            }
        }
        private int GetFreeGemAttempt
        {
            get
            {
                return PlayerPrefs.GetInt(GET_GEM_ATTEMPT, 0);
            }

            set
            {
                PlayerPrefs.SetInt(GET_GEM_ATTEMPT, value);
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Effective balance. For example, 10 gems on the server with LocalGems at -5 gives 5; a
        /// failed add of 3 at that point would give 8.
        /// </summary>
        public static int Gems { get => ProfileManager.LocalUser.Gems + LocalGems; }
        internal static int OldGems
        {
            get
            {
                return PlayerPrefs.GetInt(GEMS, 0);
            }

            set
            {
                PlayerPrefs.SetInt(GEMS, value);
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Signed offset of gems not yet reconciled with the server: positive from failed
        /// additions, negative from failed spends.
        /// </summary>
        internal static int LocalGems
        {
            get
            {
                return PlayerPrefs.GetInt(UNDELIVERED_GEMS, 0);
            }

            set
            {
                PlayerPrefs.SetInt(UNDELIVERED_GEMS, value);
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Persisted as 1/0 because PlayerPrefs has no bool type.
        /// </summary>
        public static bool TutorialGemsVisualized
        {
            get
            {
                return PlayerPrefs.GetInt(GEMS_TUTORIAL, 0) == 1;
            }

            set
            {
                PlayerPrefs.SetInt(GEMS_TUTORIAL, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
        private string ReceiptsPath { get => FileUtils.PersistentDataPathFS + "receipts_ads.json"; }

        /// <summary>
        /// Finds the scene component on first use and caches it; stays null if none exists.
        /// </summary>
        public static GemsManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = FindObjectOfType<GemsManager>();
                return _instance;
            }
        }
#endregion PROPERTIES

        /// <summary>
        /// Editor-only debug hook: inspector toggles during play mode trigger the actions, then
        /// reset themselves.
        /// </summary>
        void OnValidate()
        {
            if (Application.isPlaying)
            {
                if (doGetGems)
                {
                    doGetGems = false;
                }


                if (doGetExtraGem)
                {
                    AdsManager.Instance.RequestVideo();
                    ShowExtraGemReward();
                    doGetExtraGem = false;
                }

                // Toggling doShow in the inspector drives Show; Show writes doShow back, so this
                // does not repeat.
                if (doShow != Visible)
                {
                    Show(doShow);
                }
            }
        }

        /// <summary>
        /// Puts the current balance into the text first, then hides the panel, then hides the
        /// tutorial graphics.
        /// </summary>
        internal void Start()
        {
            AnimateGemsValue();
            Show(false, true, true);
            gemsTutorial.Init();            
        }

        /// <summary>
        /// Shows the panel only on screens other than SHELF and NONE, and only when a rewarded
        /// video is ready.
        /// </summary>
        internal void ShowVideoTrigger()
        {
            if (UIManager.Instance.CurrentScreen != UIManager.UIScreen.SHELF &&
                UIManager.Instance.CurrentScreen != UIManager.UIScreen.NONE &&
                AdsManager.Instance.RewardBasedVideoAvailable())
            {
                Debug.LogFormat("ShowVideoTrigger -> CurrentScreen:{0}", UIManager.Instance.CurrentScreen);
                SequenceShow();
            }
        }

        /// <summary>
        /// A click first closes the tutorial if it is open, then either marks a pending gem as
        /// collected or handles a normal click.
        /// </summary>
        public void OnClick()
        {
            if (gemsTutorial.Visible)
            {
                CloseTutorial();
            }

            // Update does the actual hiding on its next frame when collectGem is set.
            if (waitingForInput)
            {
                collectGem = true;
            }
            else
            {
                if (PopupManager.Instance.IsBusy) return;
                // When no rewarded video is ready, the click only increments the persisted attempt
                // counter; the rest is a log of the time since GemDeliveredDate.
                if (!AdsManager.Instance.RewardBasedVideoAvailable())
                    OnFreeGemAttempt();

                TimeSpan deliveryInterval = DateTime.Now - GemDeliveredDate;
                Debug.LogFormat(
                    "### Last Gem: {0}:{1}:{2}, Attempts: {3}",
                    deliveryInterval.Hours.ToString("00"),
                    deliveryInterval.Minutes.ToString("00"),
                    deliveryInterval.Seconds.ToString("00"),
                    GetFreeGemAttempt
                );                
            }
        }

        /// <summary>
        /// Moves the panel to the shown or hidden position. Visible changes only when the move
        /// completes, so it stays false during a slide-in. The displayValue parameter shadows the
        /// field of the same name.
        /// </summary>
        public void Show(bool show = true, bool displayValue = true, bool animate = true)
        {
            // With ads disabled the panel never moves.
            if (!BuildConfig.AdsEnabled)
                return;

            // The loading and IAP checks apply only when showing with no tutorial or gem purchase
            // popups open; otherwise, including every hide, the looping flash is stopped and the
            // move proceeds.
            if (show && !gemsTutorial.Visible && !PurchaseGemsPanel.Visible && !PopupBuyPortifolioSlot.Visible)
            {
                // While the loading logo is active, a show request becomes an instant hide.
                if (LoadingLogo.Instance.gameObject.activeSelf)
                {
                    Show(false, false, false);
                    return;
                }

                // Hides while the IAP screen is ready but its item screen is not, unless the
                // reward gems popup is open.
                if (IAPScreen.Instance.Ready && !IAPScreen.Instance.itemScreen.Ready
                    && !PopupRewardGems.Visible)
                {
                    Show(false);
                    return;
                }

                Debug.LogFormat("GemsManager :: <b>SHOW</b>", show);
            } else {
                flashAnimation.StopLooping();
            }

            doShow = show;
            float yPos = show ? POS_VISIBLE : POS_HIDDEN;
            // Kills any slide in progress so the newest request decides the end state.
            rtContainer.DOKill();
            // Activated before moving so a slide-in is visible; the callback deactivates it again
            // when hidden.
            rtContainer.gameObject.SetActive(true);
            System.Action callback = () =>
            {
                rtContainer.gameObject.SetActive(show);
                Visible = show;
            };
            if (animate)
                rtContainer.DOAnchorPosY(yPos, 0.3f).SetEase(Ease.OutQuad).OnComplete(() => { callback(); });
            else
            {
                // Non-animated path: jumps straight to the target Y and applies the end state at
                // once.
                Vector2 pos = rtContainer.anchoredPosition;
                pos.y = yPos;
                rtContainer.anchoredPosition = pos;
                callback();
            }
        }

        /// <summary>
        /// Credits gems on the server. The callback is always given true: on failure the amount is
        /// kept in LocalGems instead. On success, any pending local offset is replayed first, then
        /// the user is refetched unless getUser is false. The callback is invoked without a null
        /// check.
        /// </summary>
        internal void AddGems(int amount, string item = "", string subItem = "", System.Action<bool> callback = null, bool getUser = true)
        {
            System.Action<bool, IWebResponse> addGemsCallback = (bool addSuccess, IWebResponse response) =>
            {
                if (addSuccess)
                {
                    CheckLocalGems(() =>
                    {
                        if (getUser)
                            ProfileManager.Instance.GetLocalUserFromServer((bool getUserSuccess) =>
                            {
                                callback(true);
                            });
                        else
                            callback(true);
                    });
                }
                else
                {
                    // The add is stored locally and still reported as done; Gems already includes
                    // it through LocalGems.
                    LocalGems += amount;
                    callback(true);
                }
            };

            WebServices.Instance.AddCoins(ProfileManager.LocalUser.UserIdRelated, amount, item, subItem, addGemsCallback);
        }

        /// <summary>
        /// Spends gems on the server. As with AddGems, the callback always receives true; a failed
        /// spend is subtracted from LocalGems. A successful spend does not replay the local offset.
        /// </summary>
        public void RemoveGems(
            int amount,
            string item,
            string subItem,
            System.Action<bool> callback,
            bool getUser = true
        )
        {
            Debug.LogFormat("#GEMS :: SpendCoins() -> {0}", amount);
            System.Action<bool, IWebResponse> spendCoinsCallback = (bool spendSuccess, IWebResponse data) =>
            {
                if (spendSuccess)
                {
                    if (getUser)
                        ProfileManager.Instance.GetLocalUserFromServer((bool getUserSuccess) =>
                        {
                            Debug.LogFormat(
                                "#GEMS :: SpendCoins() -> GetLocalUserFromServer() -> Success: {0}, Data: {1}",
                                spendSuccess, data
                            );
                            callback(true);
                        });
                    else
                    {
                        callback(true);
                    }
                }
                else
                {
                    // Example: LocalGems 0 and a failed spend of 5 leaves -5, so Gems drops by 5
                    // right away.
                    LocalGems -= amount;
                    Debug.LogFormat(
                        "#GEMS :: SpendCoins() -> Failed >> SavingLocally() -> Data: {0}, Amount: {1}, LocalGems: {2}",
                        data, amount, LocalGems
                    );
                    callback(true);
                }
            };

            WebServices.Instance.SpendCoins(ProfileManager.LocalUser.UserIdRelated, amount, item, subItem, spendCoinsCallback);
        }

        /// <summary>
        /// Replays the local offset to the server, then calls the callback. It is zeroed before the
        /// web call; a failure inside AddGems or RemoveGems writes it back. getUser is false here
        /// because the outer AddGems refetches the user itself.
        /// </summary>
        private void CheckLocalGems(System.Action callback)
        {
            if (LocalGems != 0)
            {
                // Example: LocalGems -7 becomes a RemoveGems of 7; LocalGems 4 becomes an AddGems
                // of 4 tagged SUB_ITEM_UNDELIVERED.
                int amount = Mathf.Abs(LocalGems);
                if (LocalGems > 0)
                {
                    // A nested AddGems that succeeds calls CheckLocalGems again, which ends at
                    // once because the offset is now zero.
                    LocalGems = 0;
                    Debug.LogFormat("Delivering Recovered Gems: {0}", amount);
                    AddGems(amount, ITEM_GEMS, SUB_ITEM_UNDELIVERED, (bool success) =>
                    {
                        callback();
                    }, false);
                }
                else
                {
                    LocalGems = 0;
                    RemoveGems(amount, ITEM_GEMS, SUB_ITEM_UNDELIVERED, (bool spendSuccess) =>
                    {
                        callback();
                    }, false);
                }
            }
            else
            {
                callback();
            }
        }

        #region FREE GEMS        
        /// <summary>
        /// Counts clicks made while no rewarded video was available; the value is persisted and
        /// only logged in OnClick.
        /// </summary>
        internal void OnFreeGemAttempt()
        {
            GetFreeGemAttempt++;
        }
        #endregion FREE GEMS

        /// <summary>
        /// Opens the reward video popup, passing UIManager handlers for confirm and close.
        /// </summary>
        public void ShowExtraGemReward()
        {
            PopupManager.Instance.ShowPopupRewardVideo(UIManager.Instance.OnConfirmRewardVideo, UIManager.Instance.OnCloseRewardPopup);
        }

        /// <summary>
        /// Slides the panel in with animation.
        /// </summary>
        private void SequenceShow()
        {
            Debug.Log("ShowGems - OnRewardVideo()");
            Show(true, false);
        }

        /// <summary>
        /// Starts a 6-second window in which Update auto-hides the panel unless a click collects
        /// first.
        /// </summary>
        private void WaitForInput()
        {
            autoHideTimer = 6;
            waitingForInput = true;
            collectGem = false;
        }

        #region UPDATE
        /// <summary>
        /// While waiting: counts the timer down, and hides on timeout or collection. The wait ends
        /// only when the gem was collected and a rewarded video is ready; otherwise the timer stays
        /// at 0, so later frames keep calling Show(false).
        /// </summary>
        internal void Update()
        {
            if (waitingForInput)
            {
                if (autoHideTimer > 0f) autoHideTimer -= Time.deltaTime;
                if (autoHideTimer <= 0f || collectGem)
                {
                    Show(false);
                    if (collectGem && AdsManager.Instance.RewardBasedVideoAvailable())
                    {
                        waitingForInput = false;
                    }

                    autoHideTimer = 0f;
                    collectGem = false;
                }
            }
        }
        #endregion UPDATE

        #region ANIMATIONS
        /// <summary>
        /// Used as the tween's OnUpdate so each step of the counted value reaches the text.
        /// </summary>
        private void UpdateTextValue()
        {
            ShowTextValue(displayValue);
        }

        /// <summary>
        /// Writes the same number to both gem labels and records it as the displayed value.
        /// </summary>
        public void ShowTextValue(int val)
        {
            displayValue = val;
            txtGemsBtnStudio.text = txtGems.text = val.ToString();
        }

        /// <summary>
        /// Pulses the flash object and counts displayValue toward Gems at 0.05 s per gem. Example:
        /// 10 to 30 gives a diff of 20, so 1 s of counting; the whole sequence is delay + 0.1 + 1.0
        /// + 0.2 + 0.1 + 0.5 seconds before the callback runs.
        /// </summary>
        internal void AnimateGemsValue(float delay = 0f, System.Action callback = null)
        {
            Debug.LogFormat("AnimateGemsValue() DisplayValue: {0} >> Gems: {1} >> callback: {2}", displayValue, Gems, callback);
            // The first call (displayValue -1) snaps to the balance, so nothing counts and only
            // the callback runs.
            if (displayValue < 0)
            {
                displayValue = Gems;
                UpdateTextValue();
            }

            if (displayValue != Gems)
            {
                // Absolute difference, so counting down after a spend takes as long as counting up
                // by the same amount.
                int diff = Mathf.Abs(Gems - displayValue);
                KillValueSequence();
                RectTransform scalable = (RectTransform)flashAnimation.transform;
                // Reset because a killed earlier sequence may have left the object mid-pulse at up
                // to 1.2x scale.
                scalable.localScale = Vector3.one;
                valueSequence = DOTween.Sequence();
                valueSequence.AppendInterval(delay);
                valueSequence.Append(scalable.DOScale(Vector3.one * 1.2f, 0.1f));
                valueSequence.Append(
                    DOTween.To(() => displayValue, x => displayValue = x, Gems, 0.05f * diff).OnUpdate(UpdateTextValue)
                );
                valueSequence.AppendInterval(0.2f);
                valueSequence.Append(scalable.DOScale(Vector3.one, 0.1f));
                valueSequence.AppendInterval(0.5f);
                valueSequence.AppendCallback(() =>
                {
                    Debug.Log("valueSequence.AppendCallback()");
                    if (callback != null)
                        callback();
                });
                // Clears the field once finished so KillValueSequence later has nothing stale to
                // kill.
                valueSequence.AppendCallback(KillValueSequence);
            }
            else
            {
                if (callback != null)
                    callback();
            }
        }

        private void KillValueSequence()
        {
            if (valueSequence != null)
            {
                valueSequence.Kill();
                valueSequence = null;
            }
        }

        /// <summary>
        /// Flashes the gem text for a failed or short purchase: 0.15 s wait, 0.1 s scale up, seven
        /// 0.2 s colour pulses (1.4 s), then 0.2 s scale back, about 1.85 s in all. The sequence is
        /// not stored, so overlapping calls stack.
        /// </summary>
        public void NegativeFlashValue()
        {
            float delay = 0.15f;
            RectTransform scalable = (RectTransform)txtGems.transform;
            Sequence flashSequence = DOTween.Sequence();

            txtGems.color = colorTextFlash;
            flashSequence.AppendInterval(delay);
            flashSequence.Append(scalable.DOScale(Vector3.one * 1.25f, 0.1f));
            for (int i = 0; i < 7; i++)
            {
                flashSequence.Append(txtGems.DOColor(colorTextFlash, 0.1f).SetEase(Ease.OutQuad));
                flashSequence.Append(txtGems.DOColor(colorTextNormal, 0.1f).SetEase(Ease.InQuad));
            }
            flashSequence.Append(scalable.DOScale(Vector3.one, 0.2f));
        }

        public void PlayFlashAnimation()
        {
            flashAnimation.Play(0f);
        }
        #endregion ANIMATIONS
        
        /// <summary>
        /// Adds and saves the portfolio slot receipt on the profile before charging, then forwards
        /// RemoveGems' result (always true) to the caller.
        /// </summary>
        internal void BuyPortifolioSlot(System.Action<bool> callback)
        {
            Debug.LogFormat("#GEMS :: BuyPortifolioSlot() -> {0}", PRICE_PORTIFOLIO_SLOT);
            // Called on the local user before the Extra slot list is touched.
            ProfileManager.LocalUser.CheckData();
            ProfileManager.LocalUser.Extra.PortifolioSlots.Add(
                new GallerySlotReceipt(GallerySlotReceipt.Currency.GEMS, string.Empty)
            );

            ProfileManager.Instance.SaveOnlineUserData();
            RemoveGems(PRICE_PORTIFOLIO_SLOT, ITEM_PORTFOLIO_SLOT, string.Empty, callback);
        }

        /// <summary>
        /// Charges the model's gem price if affordable, then records and saves a receipt for the
        /// model. Reports false only when the balance is too low, since RemoveGems always reports
        /// true.
        /// </summary>
        internal void PurchaseItem(IAPItemData itemData, System.Action<bool> purchaseCallback)
        {
            // Compared against the combined balance, so gems held only in LocalGems count as
            // spendable.
            if (CanPurchase(itemData.GemsValue))
            {
                RemoveGems(
                    itemData.GemsValue,
                    ITEM_MODEL,
                    itemData.model,
                    (bool success) =>
                    {
                        if (success)
                        {
                            AnimateGemsValue();
                            // Stored by model id, the same value HasPurchased compares with a
                            // StoreItem's modelSerial.
                            Receipts.Add(new AdReceipt(itemData.model));
                            SaveReceipts();
                            purchaseCallback(true);
                        }
                        else
                        {
                            purchaseCallback(false);
                        }
                    }, true
                );
            }
            else
            {
                purchaseCallback(false);
            }
        }

        internal bool CanPurchase(int price)
        {
            return Gems >= price;
        }

        /// <summary>
        /// Order matters: with ads disabled nothing counts as bought; default items and items with
        /// files or preview files count as owned; only then are receipts matched by model serial.
        /// </summary>
        internal bool HasPurchased(StoreItem si)
        {
            if (!BuildConfig.AdsEnabled)
                return false;

            if (si.iapItemData.IsDefault)
                return true;

            if (si.HasPreviewFiles)
                return true;

            if (si.HasFiles)
                return true;

            // Local file receipts are checked first; the user's server receipts are scanned only
            // when no local one matches.
            bool hasReceipt = false;
            Receipts.ForEach((receipt) =>
            {
                hasReceipt |= receipt.Model.Equals(si.modelSerial);
            });

            if (!hasReceipt && ProfileManager.LocalUser != null
                && ProfileManager.LocalUser.AdsReceipts != null)
                ProfileManager.LocalUser.AdsReceipts.ForEach((userReceipt) =>
                {
                    hasReceipt |= userReceipt.Model.Equals(si.modelSerial);
                });

            return hasReceipt;
        }

        /// <summary>
        /// Rewrites the full list, so the file always matches the in-memory Receipts.
        /// </summary>
        private void SaveReceipts()
        {
            File.WriteAllText(ReceiptsPath, JsonHelper.Serialize(Receipts));
        }

        /// <summary>
        /// Opens the tutorial until TutorialGemsVisualized is set.
        /// </summary>
        public void CheckTutorial()
        {
            if (!TutorialGemsVisualized)
            {
                ShowTutorial();
            }
        }

        public void ShowTutorial()
        {
            Debug.Log("ShowGems - ShowTutorial()");
            gemsTutorial.Show();
            Show(true, false);
        }

        public void CloseTutorial()
        {
            gemsTutorial.Close();
        }

        /// <summary>
        /// Maps the shelf-slot and designer-mode product ids to gem prices; any other id costs 100.
        /// </summary>
        public int GetFeaturePrice(string pid)
        {
            if (pid.Equals(IAPManager.SELF_SLOTS_16_PID))
                return PRICE_SHELF_SLOTS_16;
            if (pid.Equals(IAPManager.SELF_SLOTS_32_PID))
                return PRICE_SHELF_SLOTS_32;
            if (pid.Equals(IAPManager.DESIGNER_MODE_PID))
                return PRICE_EXTRA_PALLETS;
            return 100;
        }

        /// <summary>
        /// Known ids get fixed title keys; any other id is itself used as the StringTable key, and
        /// GetFeatureDescription does the same.
        /// </summary>
        public string GetFeatureName(string pid)
        {
            if (pid.Equals(IAPManager.SELF_SLOTS_16_PID))
                return StringTable.GetText("popup_iap_shelf_16_title");
            if (pid.Equals(IAPManager.SELF_SLOTS_32_PID))
                return StringTable.GetText("popup_iap_shelf_title");
            if (pid.Equals(IAPManager.DESIGNER_MODE_PID))
                return StringTable.GetText("popup_iap_pallet_title");
            return StringTable.GetText(pid);
        }

        public string GetFeatureDescription(string pid)
        {
            if (pid.Equals(IAPManager.SELF_SLOTS_16_PID))
                return StringTable.GetText("popup_iap_shelf_16_desc");
            if (pid.Equals(IAPManager.SELF_SLOTS_32_PID))
                return StringTable.GetText("popup_iap_shelf_desc");
            if (pid.Equals(IAPManager.DESIGNER_MODE_PID))
                return StringTable.GetText("popup_iap_pallet_desc");
            return StringTable.GetText(pid);
        }
    }
}
