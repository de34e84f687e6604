/*
 * Keeps the scene's popups in a queue and shows them one at a time, with a full-screen lockClick
 * image behind them that blocks input and dims the screen. Each Show method clones a scene
 * template through AddPopup, appends it to popups, configures it, and calls ShowCurrentPopup. That
 * call only shows popups[0] when nothing is current, so later popups wait. Closing removes the
 * head and fades the lock out. When the fade ends, OnClosePopups clears currentPopup and shows the
 * next queued popup. Rate prompts are offered once each, after enough edits or purchases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Rallavio.Ads;
using Rallavio.Communication;
using Rallavio.Communication.Data.Builder;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gallery.Resource;
using Rallavio.UI.Gallery.Serialization.Resource;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupManager : MonoBehaviour
    {
        /// <summary>
        /// Text keys for popup titles and messages, grouped in title/message pairs. They are public
        /// for callers; nothing in this class reads them.
        /// </summary>
        public const string MSG_CANT_DOWNLOAD_TITLE = "cant_download_title";
        public const string MSG_CANT_DOWNLOAD_NO_FILES = "cant_download_no_files";
        public const string MSG_CANT_DOWNLOAD_BELONGS_TO_YOU = "cant_download_model_belongs_to_you";

        public const string MSG_CANT_UPLOAD_TITLE = "cant_upload_title";
        public const string MSG_CANT_UPLOAD_DAILY_LIMIT = "cant_upload_daily_limit";

        public const string MSG_UPLOAD_SUCCESS_TITLE = "upload_success_title";
        public const string MSG_UPLOAD_SUCCESS_MESSAGE = "upload_success_message";
        public const string MSG_UPLOAD_SUCCESS_MESSAGE_FEW_REMAINING = "upload_success_message_few_remaining";
        public const string MSG_UPLOAD_SUCCESS_MESSAGE_REACHED_LIMIT = "upload_success_message_reached_limit";

        public const string MSG_MISSING_MODELS_TITLE = "missing_models_title";
        public const string MSG_MISSING_MODELS_MESSAGE = "missing_models_message";

        public const string MSG_CONFIRM_DELETE_ONLINE_TITLE = "confirm_delete_from_portifolio_title";
        public const string MSG_CONFIRM_DELETE_ONLINE_MESSAGE = "confirm_delete_from_portifolio_message";

        public const string MSG_CONFIRM_DELETE_LOCAL_TITLE = "confirm_delete_local_uploads_title";
        public const string MSG_CONFIRM_DELETE_LOCAL_MESSAGE = "confirm_delete_local_uploads_message";

        public const string MSG_CONFIRM_MAKE_PRIVATE_TITLE = "confirm_make_private_title";
        public const string MSG_CONFIRM_MAKE_PRIVATE_MESSAGE = "confirm_make_private_message";

        public const string MSG_NO_CONNECTION_TITLE = "popup_no_connection_title";
        public const string MSG_NO_CONNECTION_MESSAGE = "popup_no_connection_message";

        private static PopupManager _instance;

        /// <summary>
        /// Reset to 0 by every AddPopup call. ShowWelcomeTips sets it and the prev/next buttons
        /// move it, but ShowCurrentPopup always shows popups[0].
        /// </summary>
        public int currentPopupIdx;
        /// <summary>
        /// Non-null from the moment a popup is shown until its close fade completes. While it is
        /// set, ShowCurrentPopup does nothing, which is what queues new popups.
        /// </summary>
        public PopupBase currentPopup;

        /// <summary>
        /// Head first: index 0 is the visible popup, and the rest are waiting.
        /// </summary>
        [SerializeField] private List<PopupBase> popups;
        /// <summary>
        /// Full-screen blocker whose alpha is tweened to dim the background. Whether it is active
        /// is what IsBusy reports.
        /// </summary>
        [SerializeField] private Image lockClick;

        [SerializeField] private TipWelcome welcomeTipPrefab;
        [SerializeField] private PopupRate poupRatePrefab;
        [SerializeField] private PopupCapture poupCapturePrefab;
        [SerializeField] private PopupReset poupResetPrefab;
        [SerializeField] private PopupDiscardChanges poupDiscardPrefab;
        [SerializeField] private PopupDeleteFiles poupDeleteFilesPrefab;
        [SerializeField] private PopupDownload popupDownloadPrefab;
        [SerializeField] private PopupParentalGate popupParentalGatePrefab;
        [SerializeField] private PopupUnlockModel popupUnlockModelPrefab;
        [SerializeField] private PopupBuyModel popupBuyModelPrefab;
        [SerializeField] private PopupModelBought popupModelBoughtPrefab;
        [SerializeField] private PopupLoading popupLoadingPrefab;
        [SerializeField] private PopupLoading popupWaitPrefab;
        [SerializeField] private PopupIAPPallets popupIapPalletsPrefab;
        [SerializeField] private PopupIAPShelfSlots popupIapShelfSlotsPrefab;
        [SerializeField] private PopupRewardVideo popupRewardVideoPrefab;
        [SerializeField] private PopupRewardGems popupRewardGemsPrefab;
        [SerializeField] private PopupGemsTutorial popupGemsTutorialPrefab;
        [SerializeField] private PopupShareInGallery popupShareInGalleryPrefab;
        [SerializeField] private PopupMessage popupMessageYesNoPrefab;
        [SerializeField] private PopupMessage popupMessageOkPrefab;
        [SerializeField] private PopupOverrideUserData popupOverrideUserDataPrefab;
        [SerializeField] private PopupBuyPortifolioSlot popupBuyPortifolioSlotPrefab;
        [SerializeField] private PopupBuyFeatures popupBuyFeaturesPrefab;

        [SerializeField] private GameObject myProIAP;

        /// <summary>
        /// The fade currently running on lockClick. It is kept so that a new fade can end the old
        /// one first.
        /// </summary>
        private Tweener lockClickTweener;

        public static PopupManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Looked up once and cached. It returns null if no PopupManager is in the
                    // scene.
                    _instance = FindObjectOfType<PopupManager>();
                }

                return _instance;
            }
        }

        public bool IsBusy
        {
            // True while the lock overlay is up. That covers a shown popup, its close fade, and
            // ShowProIAP.
            get { return lockClick.gameObject.activeSelf; }
        }

        // Use this for initialization
        internal void Start()
        {
            // The lock starts fully transparent and hidden, so the first show fades it in from
            // zero.
            lockClick.color = new Color(0, 0, 0, 0);
            lockClick.gameObject.SetActive(false);

            // The templates are scene objects and are hidden here. Instantiate copies this
            // inactive state, which is why AddPopup activates each clone.
            welcomeTipPrefab.gameObject.SetActive(false);

            poupRatePrefab.gameObject.SetActive(false);
            poupCapturePrefab.gameObject.SetActive(false);
            poupResetPrefab.gameObject.SetActive(false);
            poupDiscardPrefab.gameObject.SetActive(false);
            poupDeleteFilesPrefab.gameObject.SetActive(false);
            popupDownloadPrefab.gameObject.SetActive(false);

            popupParentalGatePrefab.gameObject.SetActive(false);
            popupUnlockModelPrefab.gameObject.SetActive(false);
            popupBuyModelPrefab.gameObject.SetActive(false);
            popupModelBoughtPrefab.gameObject.SetActive(false);
            popupLoadingPrefab.gameObject.SetActive(false);
            popupWaitPrefab.gameObject.SetActive(false);
            popupIapPalletsPrefab.gameObject.SetActive(false);
            popupIapShelfSlotsPrefab.gameObject.SetActive(false);
            popupRewardVideoPrefab.gameObject.SetActive(false);
            popupRewardGemsPrefab.gameObject.SetActive(false);
            popupGemsTutorialPrefab.gameObject.SetActive(false);
            popupShareInGalleryPrefab.gameObject.SetActive(false);
            popupMessageYesNoPrefab.gameObject.SetActive(false);
            popupMessageOkPrefab.gameObject.SetActive(false);
            popupOverrideUserDataPrefab.gameObject.SetActive(false);
            popupBuyPortifolioSlotPrefab.gameObject.SetActive(false);
            popupBuyFeaturesPrefab.gameObject.SetActive(false);
        }

        // Update is called once per frame
        internal void Update()
        {
            // Editor and desktop shortcuts: Ctrl+Shift+P closes the current popup, and
            // Ctrl+Shift+O opens the rate popup.
            if (Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.LeftControl))
            {
                if (Input.GetKeyDown(KeyCode.P))
                {
                    CloseCurrentPopup();
                }

                if (Input.GetKeyDown(KeyCode.O))
                {
                    ShowRatePopup();
                }
            }
        }

        private void ShowCurrentPopup(float delay = 0f, float lockAlpha = 0.7f)
        {
            // Only starts a popup when the queue has one and none is current. The popup and the
            // lock fade share the delay, so they appear together.
            if (popups != null && popups.Count > 0 && currentPopup == null)
            {
                currentPopup = popups[0];
                currentPopup.Show(true, false, delay);
                // Kill(true) ends the previous lock fade at its final state before the new fade to
                // lockAlpha starts.
                KillLockClickTweener();
                lockClick.gameObject.SetActive(true);
                lockClickTweener = lockClick.DOFade(lockAlpha, .5f).SetDelay(delay);
            }
        }

        public void ShowProIAP()
        {
            // Raises the lock at its current alpha with no tween and no queued popup, so IsBusy
            // turns true until CloseProIAP.
            lockClick.gameObject.SetActive(true);
        }

        public void CloseProIAP()
        {
            lockClick.gameObject.SetActive(false);

        }

        private void KillLockClickTweener()
        {
            if (lockClickTweener != null)
            {
                lockClickTweener.Kill(true);
                lockClickTweener = null;
            }
        }

        /// <summary>
        /// Clones a template, activates it, parents it under the manager without keeping its world
        /// position, and appends it to the queue. The name has a two-digit queue position plus the
        /// type, so a third popup becomes "02_" followed by its type. Initialize gets the same
        /// position.
        /// </summary>
        private PopupBase AddPopup(PopupBase prefab)
        {
            if (popups == null)
            {
                popups = new List<PopupBase>();
            }

            currentPopupIdx = 0;
            PopupBase popup = Instantiate(prefab);
            popup.gameObject.SetActive(true);
            popup.name = string.Format("{0}_{1}", popups.Count.ToString("00"), popup.GetType());
            var rectTransform = popup.transform as RectTransform;
            rectTransform.SetParent(transform, false);
            popup.Initialize(this, popups.Count);
            popups.Add(popup);

            return popup;
        }

        /// <summary>
        /// Moves the index back by one and wraps it. ShowCurrentPopup still acts only when no popup
        /// is current.
        /// </summary>
        public void OnPrevClick()
        {
            currentPopupIdx--;
            LoopIndex();
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void OnNextClick()
        {
            currentPopupIdx++;
            LoopIndex();
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        private void LoopIndex()
        {
            // In C# the remainder keeps the dividend's sign. With 3 popups, -1 % 3 is -1, which
            // the next line turns into 2. An index of 3 wraps to 0. An empty list makes the modulo
            // divide by zero.
            currentPopupIdx %= popups.Count;
            if (currentPopupIdx < 0)
            {
                currentPopupIdx = popups.Count - 1;
            }
        }

        /// <summary>
        /// Shortcut that empties the whole queue.
        /// </summary>
        public void ClosePopups()
        {
            CloseCurrentPopup(true);
        }

        public void CloseCurrentPopup(bool closeAll = false)
        {
            if (closeAll)
            {
                // Only the head is hidden with a close animation and a fade. The waiting popups
                // are destroyed at once without being shown, and the list is cleared, so the
                // fade's OnClosePopups finds nothing to show.
                if (popups != null && popups.Count > 0)
                {
                    popups[0].Show(false, true);
                    KillLockClickTweener();
                    lockClickTweener = lockClick.DOFade(0f, .25f).OnComplete(OnClosePopups);
                }

                for (int i = 0; i < popups.Count; i++)
                {
                    if (i != 0)
                    {
                        Destroy(popups[i].gameObject);
                    }
                }

                popups.Clear();
            }
            else if (popups != null && popups.Count > 0)
            {
                // Takes the head out of the list before hiding it, so the next waiting popup
                // becomes popups[0] by the time OnClosePopups runs.
                currentPopup = popups[0];
                popups.Remove(currentPopup);
                currentPopup.Show(false, true);
                KillLockClickTweener();
                // The lock fades out over 0.25 s, and the next popup starts only when this fade
                // completes.
                lockClickTweener = lockClick.DOFade(0f, .25f).OnComplete(OnClosePopups);
            }
        }

        /// <summary>
        /// Runs when a close fade ends. It drops the lock and shows the next queued popup, if any,
        /// which raises the lock again.
        /// </summary>
        private void OnClosePopups()
        {
            currentPopup = null;
            lockClick.gameObject.SetActive(false);
            lockClickTweener = null;
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public TipWelcome ShowPreviewHelpPopup()
        {
            TipWelcome tip = AddPopup(welcomeTipPrefab) as TipWelcome;
            // Initialize is called again with 1, replacing the queue position AddPopup passed.
            tip.Initialize(this, 1);
            tip.SetupAsPreviewHelp();
            ShowCurrentPopup(lockAlpha: 0.7f);
            return tip;
        }

        /// <summary>
        /// Coroutine that waits three seconds and then asks AdsManager for an interstitial ad.
        /// </summary>
        IEnumerator AdsShowAfterDelay()
        {
            yield return new WaitForSeconds(3);
            AdsManager.Instance.showInterstitial();
        }

        public void ShowWelcomeTips()
        {
            // With tips turned off, the rate-prompt checks run instead.
            if (Settings.ShowTipsWelcome)
            {
                if (welcomeTipPrefab.contentList.Count > 0)
                {
                    for (int i = 0; i < welcomeTipPrefab.contentList.Count; i++)
                    {
                        // Queues one tip popup per content entry. Prev/next buttons are enabled
                        // only when there is more than one entry to move between.
                        TipWelcome tip = AddPopup(welcomeTipPrefab) as TipWelcome;
                        tip.EnableToggle();

                        if (welcomeTipPrefab.contentList.Count > 1)
                        {
                            tip.EnablePrev();
                            tip.EnableNext();
                        }
                    }

                    // Set after the loop because each AddPopup resets the index to 0. For example,
                    // 7 edits and 3 entries give 7 % 3 = 1.
                    currentPopupIdx = Settings.EditCount % welcomeTipPrefab.contentList.Count;
                    ShowCurrentPopup();
                }
                else
                {
                    Debug.LogError("ERROR! <i>welcomeTipPrefab.spritesList</i> is null or empty");
                }
            }
            else
            {
                CheckRateByEdit();
            }
        }

        public void ToggleWelcomeTips()
        {
            Settings.ShowTipsWelcome = !Settings.ShowTipsWelcome;

            // Every queued tip redraws its toggle, so they all agree with the new setting.
            for (int i = 0; i < popups.Count; i++)
            {
                if (popups[i] is TipWelcome)
                {
                    (popups[i] as TipWelcome).UpdateToggleSprite();
                }
            }
        }

        private void ShowRatePopup()
        {
            PopupRate popup = AddPopup(poupRatePrefab) as PopupRate;
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void CheckRateByEdit()
        {
            var s = UnityEngine.Random.Range(-100, 100);
            // Offered once, after at least 8 edits. If it is not shown here, the purchase check
            // runs instead.
            if (!Settings.ShownRateByEdit && Settings.EditCount >= 8)
            {
                // On iOS, only show rate popup after parental gate validation
                if (Application.platform == RuntimePlatform.IPhonePlayer
                    && !Settings.ParentalGateValidated)
                {
                    // Returns without marking the prompt as shown and without trying the purchase
                    // check, so the edit-based prompt is tried again on a later call.
                    return;
                }

                Debug.LogFormat("RATE BY EDIT: {0} {1}", Settings.ShownRateByEdit, Settings.EditCount);
                // Marked before showing, so the prompt is not offered twice even if the popup is
                // closed at once.
                Settings.ShownRateByEdit = true;
                ShowRatePopup();
            }
            else
            {
                CheckRateByPurchase();
            }
        }

        public void CheckRateByPurchase()
        {
            // Offered once, after at least 3 purchases, under the same iOS parental-gate rule as
            // the edit check.
            if (!Settings.ShownRateByPurchase && Settings.PurchaseCount >= 3)
            {
                // On iOS, only show rate popup after parental gate validation
                if (Application.platform == RuntimePlatform.IPhonePlayer
                    && !Settings.ParentalGateValidated)
                {
                    return;
                }

                Debug.LogFormat("RATE BY PURCHASE: {0} {1}", Settings.ShownRateByPurchase, Settings.PurchaseCount);
                Settings.ShownRateByPurchase = true;
                ShowRatePopup();
            }
        }

        public void ShowCapturePopup(App app)
        {
            PopupCapture popup = AddPopup(poupCapturePrefab) as PopupCapture;
            popup.SetupApp(app);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public PopupShareInGallery ShowPopupShareInGallery(Action<bool, string> callbackConfirm, string imgPath)
        {
            PopupShareInGallery popup = AddPopup(popupShareInGalleryPrefab) as PopupShareInGallery;
            popup.Setup(callbackConfirm, imgPath);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public void ShowResetPopup(App app, Action callbackConfirm)
        {
            PopupReset popup = AddPopup(poupResetPrefab) as PopupReset;
            popup.SetupApp(app);
            popup.Setup(callbackConfirm);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void ShowDiscardPopup(Action callbackConfirm)
        {
            PopupDiscardChanges popup = AddPopup(poupDiscardPrefab) as PopupDiscardChanges;
            popup.Setup(callbackConfirm);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void ShowDeleteModelFiles(Action callbackConfirm)
        {
            PopupDeleteFiles popup = AddPopup(poupDeleteFilesPrefab) as PopupDeleteFiles;
            popup.Setup(callbackConfirm);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public PopupDownload ShowPopupDownload()
        {
            PopupDownload popup = AddPopup(popupDownloadPrefab) as PopupDownload;
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public void ShowParentalGate(Action callback, string strMessageKey = "", bool validateParentalGate = true)
        {
            PopupParentalGate popup = AddPopup(popupParentalGatePrefab) as PopupParentalGate;
            popup.Setup(callback, strMessageKey, validateParentalGate);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void ShowUnlockModel(Action callbackConfirm, Action callbackCancel)
        {
            PopupUnlockModel popup = AddPopup(popupUnlockModelPrefab) as PopupUnlockModel;
            popup.Setup(callbackConfirm, callbackCancel);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void ShowPopupBuyModel(string modelSerial, Action<bool, StoreItem> callbackSuccess)
        {
            PopupBuyModel popup = AddPopup(popupBuyModelPrefab) as PopupBuyModel;
            popup.Setup(modelSerial, callbackSuccess);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public void ShowPopupModelBought(string modelSerial)
        {
            PopupModelBought popup = AddPopup(popupModelBoughtPrefab) as PopupModelBought;
            popup.Setup(modelSerial);
            ShowCurrentPopup(lockAlpha: 0.7f);
        }

        public PopupLoading ShowPopupLoading(Action showCallback = null)
        {
            PopupLoading popup = AddPopup(popupLoadingPrefab) as PopupLoading;
            popup.Setup(showCallback);
            // Loading and wait popups dim the background less, with a lock alpha of 0.5 instead of
            // 0.7.
            ShowCurrentPopup(lockAlpha: 0.5f);
            return popup;
        }

        public PopupLoading ShowPopupWait(Action showCallback = null)
        {
            PopupLoading popup = AddPopup(popupWaitPrefab) as PopupLoading;
            popup.Setup(showCallback);
            ShowCurrentPopup(lockAlpha: 0.5f);
            return popup;
        }

        public PopupIAPPallets ShowPopupIapPallets(Action callback)
        {
            // Returns null when the parental gate has not been passed or the store is disabled, so
            // callers must handle null.
            if (Settings.ParentalGateValidated && BuildConfig.StoreEnabled)
            {
                PopupIAPPallets popup = AddPopup(popupIapPalletsPrefab) as PopupIAPPallets;
                popup.Setup(callback);
                ShowCurrentPopup(lockAlpha: 0.7f);
                return popup;
            }

            return null;
        }

        public PopupIAPShelfSlots ShowPopupIapShelfSlots(Action callback)
        {
            // Under the same gate-and-store condition, this opens the panel through IAPMyScript
            // instead of queueing a popup, and it returns null either way.
            if (Settings.ParentalGateValidated && BuildConfig.StoreEnabled)
            {
                IAPMyScript.instance.OpenPanelInstance();
            }

            return null;
        }

        public PopupRewardVideo ShowPopupRewardVideo(Action callbackConfirm, Action callbackCancel)
        {
            PopupRewardVideo popup = AddPopup(popupRewardVideoPrefab) as PopupRewardVideo;
            popup.Setup(callbackConfirm, callbackCancel);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupGemsTutorial ShowPopupGemsTutorial(float delay = 0f)
        {
            return null;
        }

        public PopupRewardGems ShowPopupRewardGem(int gemsAmount)
        {
            PopupRewardGems popup = AddPopup(popupRewardGemsPrefab) as PopupRewardGems;
            popup.Setup(gemsAmount);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupMessage ShowYesNoMessage(string txtTitle, string txtMessage, Action callbackYesOk = null, Action callbackNo = null)
        {
            // The title and message are logged before the popup is queued. If another popup is
            // open, this one waits behind it.
            Debug.LogFormat("ShowYesNoMessage() -> {0}, {1}", txtTitle, txtMessage);
            PopupMessage popup = AddPopup(popupMessageYesNoPrefab) as PopupMessage;
            popup.Setup(txtTitle, txtMessage, callbackYesOk, callbackNo);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupMessage ShowOkMessage(string txtTitle, string txtMessage, Action callbackOK = null)
        {
            Debug.LogFormat("ShowOkMessage() -> {0}, {1}", txtTitle, txtMessage);
            PopupMessage popup = AddPopup(popupMessageOkPrefab) as PopupMessage;
            popup.Setup(txtTitle, txtMessage, callbackOK);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupOverrideUserData ShowOverrideUserData(UserData userData, Action<UserData> callbackConfirm, Action callbackCancel = null)
        {
            PopupOverrideUserData popup = AddPopup(popupOverrideUserDataPrefab) as PopupOverrideUserData;
            popup.Setup(userData, callbackConfirm, callbackCancel);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupBuyPortifolioSlot ShowPopupBuyPortifolioSlot(Action<bool> callback)
        {
            // The popup's own ClickClose override reports to callback whether a slot was bought.
            PopupBuyPortifolioSlot popup = AddPopup(popupBuyPortifolioSlotPrefab) as PopupBuyPortifolioSlot;
            popup.Setup(callback);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }

        public PopupBuyFeatures ShowPopupBuyFeature(string featureId, Action<bool> callback)
        {
            // The feature id selects the price, name and description that the popup reads from
            // GemsManager.
            PopupBuyFeatures popup = AddPopup(popupBuyFeaturesPrefab) as PopupBuyFeatures;
            popup.Setup(featureId, callback);
            ShowCurrentPopup(lockAlpha: 0.7f);
            return popup;
        }
    }
}
