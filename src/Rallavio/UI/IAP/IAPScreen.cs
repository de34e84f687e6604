/*
 * Drives the studio/shop screen: it loads a category table and an IAP item table from streaming
 * assets, hands the items to IAPManager with three callbacks, and turns the resulting store items
 * into animated slots grouped by category, alongside an online gallery mode that the top buttons
 * switch to. Startup runs Initialize, then LoadJsonData, then IAPManager calls back OnGetProducts
 * and OnInitIAP, and the first OnInitIAP runs FinishInitCoroutine, which builds the category
 * scroll, loads the sprite asset bundle and selects the first category. Each category change runs
 * one coroutine under the _busy flag. A click that arrives while busy is remembered and replayed
 * when that coroutine ends. Ready gates every item click and is cleared while a model is being
 * opened.
 */
namespace Rallavio.UI.IAP {
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    using DG.Tweening;

    using Rallavio.UI.Gallery.Profile;
    using Rallavio.UI.Gallery.Sorting;
    using Rallavio.UI.Gems;
    using Rallavio.UI.Popups;

    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.Networking;
    using UnityEngine.UI;

    public class IAPScreen : MonoBehaviour, ICategoryScrollListener {
        /// <summary>
        /// Category key whose page shows the three feature slots instead of model slots. It is
        /// added to categoriesData last, with an empty model list, so no store item ever matches
        /// it.
        /// </summary>
        internal const string CAT_FEATURES = "cat_features";
        /// <summary>
        /// Category key for the page of items the player can already use. It is added to
        /// categoriesData first with an empty list, and its page is filled by item state rather
        /// than by the category table.
        /// </summary>
        internal const string CAT_FREE = "cat_free";

        /// <summary>
        /// STUDIO shows screenItemsContainer and GALLERY shows galleryView; SetScreenMode toggles
        /// both together.
        /// </summary>
        public enum ScreenMode {
            STUDIO = 0, GALLERY
        }

        [SerializeField]
        [Header("Gallery/Studio Buttons")]
        internal RectTransform topButtonsContainer;

        [SerializeField]
        internal RectTransform topButtonGallery;

        [SerializeField]
        internal RectTransform topButtonStudio;

        [SerializeField]
        internal GallerySortingPanel topSortingPanel;

        [SerializeField]
        internal RectTransform topButtonGems;

        [SerializeField]
        internal Text txtLongLoading;

        [SerializeField]
        internal Text txtLongLoadingWait;

        [Header("Screen Items")]
        [SerializeField]
        internal Rallavio.UI.Gallery.GalleryView galleryView;

        [SerializeField]
        internal RectTransform screenItemsContainer;

        [SerializeField]
        Transform btnUnlockShop;

        [SerializeField]
        Image btnExit;

        [SerializeField]
        internal IAPItemScreen itemScreen;

        [SerializeField, Space(10)]
        SpriteBundle spriteBundle;

        [Header("Store Items")]
        [SerializeField]
        List<IAPItemData> iapItemsData;

        [SerializeField]
        List<StoreItem> storeItemsList = null;

        [SerializeField]
        List<StoreItem> currentItems = null;

        [SerializeField]
        ScrollRect scrollItems = null;

        [SerializeField]
        IAPSlot iapSlotPrefab = null;

        [SerializeField]
        Transform btnIAPUnlockShop = null;

        [SerializeField]
        IAPFeatureSlot iapFeatureDesignerMode = null;

        [SerializeField]
        IAPFeatureSlot iapFeatureExtraShelf16 = null;

        [SerializeField]
        IAPFeatureSlot iapFeatureExtraShelf32 = null;

        [Header("Category Scroll Items")]
        [SerializeField]
        IAPCategoryScroll categoryScroll = null;

        [SerializeField]
        List<Image> edgeSprites;

        [SerializeField]
        Image topEdgeSprite;

        [SerializeField]
        ScreenMode currentMode = default;

        public IAPItemButton btnPlay;
        /// <summary>
        /// Empty until the first category is shown. IndexOf on the empty string gives -1, so the
        /// first category change gets no slide direction.
        /// </summary>
        string currentCategory = string.Empty;
        /// <summary>
        /// Set when a category click arrives while busy. Only the latest requested category is
        /// kept, because each new busy-time click overwrites requestedCategory.
        /// </summary>
        bool refreshRequested;
        string requestedCategory;

        /// <summary>
        /// Category key to model serials. Keys are inserted as CAT_FREE, then the table's
        /// categories, then CAT_FEATURES, and the category scroll is built from Keys.
        /// </summary>
        Dictionary<string, List<string>> categoriesData = null;
        List<string> categories = null;
        /// <summary>
        /// The three feature slots, built lazily on the first category change so they can be faded
        /// and reordered as a group.
        /// </summary>
        List<IAPFeatureSlot> ifsList;
        List<StoreItem> items = null;
        /// <summary>
        /// Slots for the current category. The list stays null until the first category change, so
        /// Unload needs at least one category to have been shown.
        /// </summary>
        List<IAPSlot> iapSlots = null;

        /// <summary>
        /// Non-null from the moment LoadBundle starts until the load fails or UnloadBundle runs. A
        /// non-null value is what stops LoadBundle from starting a second load.
        /// </summary>
        UnityWebRequest bundleRequest = null;

        internal bool openingModel = false;
        /// <summary>
        /// True only while LoadBundle polls the filesystem for the bundle file.
        /// </summary>
        internal bool _waiting = false;
        bool _busy = false;
        bool initialized = false;
        /// <summary>
        /// Updated at the end of ShowHideTopButtons, after its callback, so it reflects the
        /// finished state and not the requested one.
        /// </summary>
        public static bool TopButtonsVisible = false;

        private static IAPScreen _instance = null;
        /// <summary>
        /// Resolved lazily with FindObjectOfType on first access and cached after that.
        /// </summary>
        public static IAPScreen Instance {
            get {
                if (_instance == null) {
                    _instance = FindObjectOfType<IAPScreen>();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Set after the first setup or by SetScreenReady, and cleared when a model with local
        /// files starts loading; all item click handlers return early while it is false.
        /// </summary>
        public bool Ready {
            get;
            private set;
        }

        /// <summary>
        /// Parks the screen 3500 units below its anchor and hides the top buttons without
        /// animation, so nothing is visible before the screen is shown.
        /// </summary>
        void Start() {
            RectTransform rt = transform as RectTransform;
            rt.anchoredPosition = Vector2.down * 3500;

            ShowHideTopButtons(false, null, false);

            SetModeStudio();
        }

        public void OnClickStudio() {
            SoundManager.SfxButton();
            SetModeStudio();
        }

        public void SetModeStudio() {
            SetScreenMode(ScreenMode.STUDIO);
        }

        public void OnClickGallery() {
            SoundManager.SfxButton();
            SetModeGallery();
        }

        public void SetModeGallery() {
            SetScreenMode(ScreenMode.GALLERY);
        }

        /// <summary>
        /// The gallery path only runs showScreen after galleryView's connection check calls it
        /// back, while studio runs it at once. currentMode is already updated when the closure
        /// runs, and oldMode stays captured for it.
        /// </summary>
        public void SetScreenMode(ScreenMode screenMode) {
            ScreenMode oldMode = currentMode;
            currentMode = screenMode;
            bool isGallery = screenMode == ScreenMode.GALLERY;
            bool isStudio = screenMode == ScreenMode.STUDIO;

            System.Action showScreen = () => {
                galleryView.gameObject.SetActive(isGallery);
                galleryView.Show(isGallery);
                ChangeTopButtonState(topButtonGallery, isGallery);
                ShowSortGalleryButton(false);

                screenItemsContainer.gameObject.SetActive(isStudio);
                ChangeTopButtonState(topButtonStudio, isStudio);

                // The gallery is unloaded only on a gallery-to-studio switch; a studio-to-studio
                // call leaves it alone.
                if (currentMode == ScreenMode.STUDIO && oldMode == ScreenMode.GALLERY) {
                    galleryView.Unload();
                }
            };

            if (isGallery) {
                galleryView.CheckInternetConnection(showScreen);
            } else {
                showScreen();
            }
        }

        /// <summary>
        /// The container is activated first so the panel can animate; any open sorting panel is
        /// closed before the button slides.
        /// </summary>
        public void ShowSortGalleryButton(bool show) {
            topSortingPanel.container.gameObject.SetActive(true);

            // If the panel is visible, close it.
            if (GallerySortingPanel.Instance != null && GallerySortingPanel.Instance.Visible) {
                GallerySortingPanel.Instance.Show(false, false);
            }
            ShowAuxiliarTopButton(topSortingPanel.transform as RectTransform, show);
        }

        /// <summary>
        /// y 0 shows the button and y 200 hides it. DOKill(false) stops a running tween without
        /// completing it, so the earlier tween's onComplete never runs and the latest call decides
        /// the final active state.
        /// </summary>
        void ShowAuxiliarTopButton(RectTransform rtButton, bool show) {
            rtButton.gameObject.SetActive(true);
            rtButton.DOKill(false);

            Vector2 desiredPos = rtButton.anchoredPosition;
            desiredPos.y = show ? 0 : 200;

            TweenCallback onComplete = () => {
                // For the sorting panel only its container is toggled, so the panel object itself
                // stays active.
                if (rtButton == topSortingPanel.transform) {
                    topSortingPanel.container.gameObject.SetActive(show);
                } else {
                    rtButton.gameObject.SetActive(show);
                }
            };

            // When the screen is inactive, the position is applied and onComplete is called
            // immediately instead of tweening; a show is otherwise delayed 0.3 seconds.
            if (gameObject.activeInHierarchy) {
                rtButton.DOAnchorPos(desiredPos, 0.3f)
                    .SetDelay(show ? 0.3f : 0)
                    .OnComplete(onComplete);
            } else {
                rtButton.anchoredPosition = desiredPos;
                onComplete();
            }
        }

        void ChangeTopButtonState(RectTransform rtButton, bool active) {
            // 141/255 is about 0.553, the grey used for an inactive tab label; the active tab is
            // white.
            float color = (141 / 255f);
            Text t = rtButton.GetComponentInChildren<Text>(true);
            Color c = active ? Color.white : new Color(color, color, color);
            // The color fades over 0.3 seconds only when the label is visible, and is set directly
            // otherwise.
            if (t.gameObject.activeInHierarchy) {
                t.DOColor(c, 0.3f);
            } else {
                t.color = c;
            }
        }

        /// <summary>
        /// y 0 shows and y 150 hides the bar; showing takes 0.5 seconds and hiding 0.3 seconds. The
        /// container is activated up front so a hide can animate, and it is deactivated only in
        /// onComplete.
        /// </summary>
        public void ShowHideTopButtons(bool show, System.Action callback = null, bool animate = true) {
            float yPos = show ? 0 : 150;
            float animTime = show ? 0.5f : 0.3f;
            topButtonsContainer.gameObject.SetActive(true);
            // Killing without completing drops the previous call's onComplete, so its callback is
            // not invoked when a newer call interrupts it.
            topButtonsContainer.DOKill(false);

            TweenCallback onComplete = () => {
                topButtonsContainer.gameObject.SetActive(show);
                if (callback != null) {
                    callback();
                }
                TopButtonsVisible = show;
            };

            if (animate) {
                topButtonsContainer.DOAnchorPosY(yPos, animTime)
                    .SetEase(Ease.InOutQuad)
                    .OnComplete(onComplete);
            } else {
                Vector2 pos = topButtonsContainer.anchoredPosition;
                pos.y = yPos;
                topButtonsContainer.anchoredPosition = pos;
                onComplete();
            }
        }

        public bool IsBusy() {
            return _busy;
        }

        public void SetBusy(bool busy) {
            _busy = busy;
        }

        public bool CanReloadCategory() {
            return false;
        }

        /// <summary>
        /// A category can change only while the studio container is active and neither the profile
        /// nor the gems purchase panel is visible.
        /// </summary>
        public bool CanChangeCategory() {
            return screenItemsContainer.gameObject.activeSelf == true
                && ProfileManager.Visible == false
                && PurchaseGemsPanel.Visible == false;
        }

        /// <summary>
        /// The item screen starts hidden; the rest of startup continues asynchronously in
        /// LoadJsonData.
        /// </summary>
        internal void Initialize() {
            itemScreen.gameObject.SetActive(false);
            StartCoroutine(LoadJsonData());
        }

        /// <summary>
        /// Loads the two tables one after the other; each text is read before Dispose. The loading
        /// fill starts at 1/6 and, after the loop, has taken about 1.2 extra seconds.
        /// </summary>
        IEnumerator LoadJsonData() {
            LoadingLogo.SetFill(0.16666667f);
            LoadingLogo.SetState("init_loading_models_list");
            string strJson = string.Empty;
            string strCat = string.Empty;

            string catPath = FileUtils.StreamingAssetsPathWWW + BuildConfig.AppConfig.CategoriesTable;
            WWW wwwCat = new WWW(catPath);
            yield return wwwCat;
            strCat = wwwCat.text;
            wwwCat.Dispose();

            string jsonPath = FileUtils.StreamingAssetsPathWWW + BuildConfig.AppConfig.IAPTable;
            WWW wwwJson = new WWW(jsonPath);
            yield return wwwJson;
            strJson = wwwJson.text;
            wwwJson.Dispose();

            // The fill goes 2/6, 3/6, 4/6, 5/6, with 0.3 seconds between steps.
            for (int i = 2; i < 6; i++) {
                LoadingLogo.SetFill(i / 6f);
                yield return new WaitForSeconds(0.3f);
            }

            LoadingLogo.SetState("init_models_list_loaded");

            // The categories table maps each category name to a list of model serials.
            Dictionary<string, List<string>> dict =
                JsonHelper.Deserialize<Dictionary<string, List<string>>>(strCat);

            List<string> galleryCategories = new List<string>();

            categoriesData = new Dictionary<string, List<string>>() {
                {CAT_FREE, new List<string>() }
            };

            foreach (string d in dict.Keys) {
                // Empty serials are dropped. galleryCategories gets only the table's categories,
                // never CAT_FREE or CAT_FEATURES.
                dict[d].RemoveAll(x => x == string.Empty);
                // Dictionary.Add throws on a duplicate key, so a table category named cat_free
                // would stop this coroutine here.
                categoriesData.Add(d, dict[d]);
                galleryCategories.Add(d);
            }

            categoriesData.Add(CAT_FEATURES, new List<string>());
            iapItemsData =
                JsonHelper.Deserialize<List<IAPItemData>>(strJson);

            IAPManager.Instance.Initialize(iapItemsData, OnGetProducts, OnInitIAP, OnPurchaseResult);
            galleryView.Initialize(galleryCategories);
        }

        /// <summary>
        /// Re-runs IAPManager setup with whatever iapItemsData currently holds, reusing the same
        /// three callbacks.
        /// </summary>
        public void MYIntialize() {
            IAPManager.Instance.Initialize(iapItemsData, OnGetProducts, OnInitIAP, OnPurchaseResult);
        }

        /// <summary>
        /// Categories are written into the item data through IAPManager lookups before the received
        /// list is stored, so the tagging does not depend on siList.
        /// </summary>
        void OnGetProducts(List<StoreItem> siList) {
            Debug.Log("IAP: OnGetProducts()");

            SetItemsCategory();

            storeItemsList = siList;
        }

        /// <summary>
        /// Writes each category name into the data of the items listed under it. A serial listed
        /// under two categories ends tagged with whichever comes later in enumeration; the two
        /// built-in keys tag nothing because their lists are empty.
        /// </summary>
        void SetItemsCategory() {
            foreach (string cat in categoriesData.Keys) {
                List<string> catModelsSerial = categoriesData[cat];
                foreach (string modelSerial in catModelsSerial) {

                    StoreItem storeItem = IAPManager.Instance.GetStoreItemByModelSerial(modelSerial);
                    if (storeItem != null) {
                        storeItem.iapItemData.Category = cat;
                    }
                }
            }
        }

        /// <summary>
        /// The first call runs the one-time setup; later calls, such as after store updates, only
        /// refresh the existing slots. The item screen is refreshed in both cases when it is ready.
        /// </summary>
        void OnInitIAP() {
            if (!initialized) {
                initialized = true;
                StartCoroutine(FinishInitCoroutine());
            } else {
                UpdateItems();
            }

            if (itemScreen.Ready) {
                itemScreen.UpdateDisplay();
            }
        }

        /// <summary>
        /// Skipped until Ready, because the slot list only exists once a category has been shown.
        /// </summary>
        void UpdateItems() {
            if (Ready) {
                iapSlots.ForEach(slot => slot.UpdateDisplay());
            }
        }

        /// <summary>
        /// Waits one frame, builds the categories and loads the bundle, holds the full loading bar
        /// for 1.6 seconds, then marks the screen ready and shows it.
        /// </summary>
        IEnumerator FinishInitCoroutine() {
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            yield return endOfFrame;

            yield return StartCoroutine(SetupItems());

            LoadingLogo.SetFill(1);
            LoadingLogo.SetState("init_downloading_iap_menu_data");
            yield return new WaitForSeconds(1.6f);
            LoadingLogo.Disable();

            Ready = true;

            // The data consent panel is shown only once. ShowIAPScreen is passed as its callback,
            // so the screen appears after consent instead of at once.
            if (!DataConsent.DataConsentPanel.Displayed) {
                txtLongLoading.gameObject.SetActive(false);
                txtLongLoadingWait.gameObject.SetActive(false);

                DataConsent.DataConsentPanel.Displayed = true;
                DataConsent.DataConsentPanel.Instance.Show(true, true, UIManager.Instance.ShowIAPScreen);
            } else {
                UIManager.Instance.ShowIAPScreen();
            }
        }

        /// <summary>
        /// Used when the screen is shown again: re-enables clicks, fades the close button in,
        /// slides the top buttons in and restarts the UI music.
        /// </summary>
        internal void SetScreenReady() {
            Ready = true;
            FadeCloseButton(true);
            ShowHideTopButtons(true);
            SoundManager.Instance.PlayUIBgm();
        }

        /// <summary>
        /// Unloads every slot and the sprite bundle, then deactivates the object 0.1 seconds later
        /// through Invoke by method name.
        /// </summary>
        internal void Unload() {
            for (int i = 0; i < iapSlots.Count; i++) {
                iapSlots[i].Unload();
            }

            UnloadBundle();

            Invoke("OnUnload", 0.1f);
        }

        private void OnUnload() {
            gameObject.SetActive(false);
        }

        public void CloseApp() {
            Application.Quit();
        }

        /// <summary>
        /// Starts at most one load. It polls every 0.1 seconds, with no limit, until the bundle
        /// file exists on disk, then sends the request with a 30 second timeout. On success it
        /// keeps the SpriteBundle; on error it disposes and clears the request so a later call
        /// retries.
        /// </summary>
        IEnumerator LoadBundle() {
            Debug.LogFormat("### LoadBundle: -> Waiting: {0}, Bundle Loaded: {1}", _waiting, bundleRequest != null);
            if (bundleRequest == null) {
                string filePathWWW = FileUtils.IAPIconsPathWWW;
                string filePathFS = FileUtils.IAPIconsPathFS;
                _waiting = true;
                // The request exists before the file wait, so a second caller sees it as non-null
                // and returns at once; OnCategoryClickCoroutine then waits at most 2 seconds for
                // it.
                bundleRequest = UnityWebRequestAssetBundle.GetAssetBundle(filePathWWW);

                FileInfo fi = new FileInfo(filePathFS);
                while (!fi.Exists) {
                    Debug.LogFormat("### Load Bundle: {0} \nExists: {1}", fi.FullName, fi.Exists);
                    yield return new WaitForSeconds(0.1f);

                    fi.Refresh();
                }

                _waiting = false;

                Debug.LogFormat("### Load Bundle: Path: {0}", filePathWWW);
                // A CRC of 0 tells Unity to skip the CRC check on the bundle.
                DownloadHandlerAssetBundle downloadHandler =
                   new DownloadHandlerAssetBundle(filePathWWW, 0);

                bundleRequest.downloadHandler = downloadHandler;
                bundleRequest.disposeDownloadHandlerOnDispose = true;
                bundleRequest.chunkedTransfer = false;
                bundleRequest.timeout = 30;

                bundleRequest.SendWebRequest();

                while (!bundleRequest.isDone && string.IsNullOrEmpty(bundleRequest.error)) {
                    yield return new WaitForEndOfFrame();
                }
                Debug.LogFormat("### Load Bundle: isDone: {0}\nresponseCode: {1}\nError:{2}\nisHttpError: {3}\nisNetworkError: {4}", bundleRequest.isDone, bundleRequest.responseCode, bundleRequest.error,
                bundleRequest.isHttpError, bundleRequest.isNetworkError);

                if (string.IsNullOrEmpty(bundleRequest.error)) {
                    string[] names = downloadHandler.assetBundle.GetAllAssetNames();

                    // Every asset whose name contains the marker is loaded, and the last match
                    // becomes spriteBundle.
                    foreach (string name in names) {
                        if (name.Contains("iapmenuspritebundle")) {
                            spriteBundle = ((GameObject)downloadHandler.assetBundle.LoadAsset(name)).GetComponent<SpriteBundle>();
                        }
                    }
                } else {
                    Debug.LogFormat("### Load Bundle: SPRITES BUNDLE ERROR: {0}", bundleRequest.error);

                    bundleRequest.Dispose();
                    bundleRequest = null;
                }
            }
        }

        /// <summary>
        /// Nothing is unloaded while in preview mode. Otherwise Unload(true) also destroys objects
        /// loaded from the bundle, so sprites taken from it stop being valid.
        /// </summary>
        void UnloadBundle() {
            if (!Settings.IsPreview) {
                if (bundleRequest != null) {
                    ((DownloadHandlerAssetBundle)bundleRequest.downloadHandler).assetBundle.Unload(true);
                    bundleRequest.Dispose();
                    bundleRequest = null;
                }
                spriteBundle = null;
            }
        }

        /// <summary>
        /// Returns the first sprite whose name contains spriteName, so "car" would match a sprite
        /// named "car_red" if that comes first. It logs an error and returns null when no bundle is
        /// loaded or nothing matches.
        /// </summary>
        public Sprite GetIAPSprite(string spriteName) {
            if (spriteBundle != null) {
                for (int i = 0; i < spriteBundle.sprites.Count; i++) {
                    if (spriteBundle.sprites[i].name.Contains(spriteName)) {
                        return spriteBundle.sprites[i];
                    }
                }
            }

            Debug.LogErrorFormat("IAP SPRITE NOT FOUND: <i>{0}</i>", spriteName);

            return null;
        }

        internal void RestorePurchases() {
            IAPManager.Instance.RestorePurchases();
        }

        /// <summary>
        /// On success, the features page re-reads the three unlock flags from Settings and any
        /// other page refreshes its slots. The category buttons are updated even when the purchase
        /// failed.
        /// </summary>
        void OnPurchaseResult(bool success, StoreItem si) {
            if (success) {
                Debug.LogFormat("OnPurchaseResult {0} - {1} >>", success, currentCategory, currentCategory.Equals(CAT_FEATURES));
                if (currentCategory.Equals(CAT_FEATURES)) {
                    iapFeatureExtraShelf32.SetUnlocked(Settings.HasExtraShelfSlots32);
                    iapFeatureExtraShelf16.SetUnlocked(Settings.HasExtraShelfSlots16);
                    iapFeatureDesignerMode.SetUnlocked(Settings.HasDesignerMode);
                } else if (iapSlots != null) {
                    iapSlots.ForEach(slot => slot.UpdateDisplay());
                }
            }
            categoryScroll.UpdateButtons();
        }

        /// <summary>
        /// Builds the category buttons, then hides and sets up the feature slots one frame later.
        /// The bundle is loaded before the first category is selected, so slots can find their
        /// sprites.
        /// </summary>
        IEnumerator SetupItems() {
            categories = new List<string>(categoriesData.Keys);
            categoryScroll.SetupItems(this, categories);

            yield return new WaitForEndOfFrame();
            EnableIAPFeatureSlots(false);
            SetupIapFeatureSlots();

            yield return StartCoroutine(LoadBundle());
            categoryScroll.SelectFirstCategory();
        }

        private void SetupIapFeatureSlots() {
            iapFeatureDesignerMode.Initialize(this);
            iapFeatureExtraShelf16.Initialize(this);
            iapFeatureExtraShelf32.Initialize(this);

            iapFeatureDesignerMode.SetFeatureId(IAPManager.DESIGNER_MODE_PID);
            iapFeatureExtraShelf16.SetFeatureId(IAPManager.SELF_SLOTS_16_PID);
            iapFeatureExtraShelf32.SetFeatureId(IAPManager.SELF_SLOTS_32_PID);
        }

        /// <summary>
        /// A null target applies to all three feature slots; otherwise only the matching one
        /// changes. Each affected slot also re-reads its unlock state from Settings.
        /// </summary>
        void EnableIAPFeatureSlots(bool enable, IAPFeatureSlot ifs = null) {
            if (iapFeatureDesignerMode == ifs || ifs == null) {
                iapFeatureDesignerMode.gameObject.SetActive(enable);
                iapFeatureDesignerMode.SetUnlocked(Settings.HasDesignerMode);
            }

            if (iapFeatureExtraShelf16 == ifs || ifs == null) {
                iapFeatureExtraShelf16.gameObject.SetActive(enable);
                iapFeatureExtraShelf16.SetUnlocked(Settings.HasExtraShelfSlots16);
            }

            if (iapFeatureExtraShelf32 == ifs || ifs == null) {
                iapFeatureExtraShelf32.gameObject.SetActive(enable);
                iapFeatureExtraShelf32.SetUnlocked(Settings.HasExtraShelfSlots32);
            }
        }

        /// <summary>
        /// Records each item's filter position, shuffles with Fisher–Yates, then sorts. Items that
        /// SortItems ranks equal keep no fixed order, so their order can change between visits.
        /// </summary>
        void ArrangeItemsList(List<StoreItem> sil) {
            for (int i = 0; i < sil.Count; i++) {
                sil[i].orignalIndex = i;
            }

            for (int i = sil.Count - 1; i > 0; i--) {
                int j = Random.Range(0, i + 1);
                StoreItem si = sil[i];
                sil[i] = sil[j];
                sil[j] = si;
            }
            sil.Sort(SortItems);
        }

        /// <summary>
        /// Compares two slots by their store items with the same rules as SortItems.
        /// </summary>
        int SortIAPSlots(IAPSlot s1, IAPSlot s2) {
            return SortItems(s1.storeItem, s2.storeItem);
        }

        /// <summary>
        /// Featured items come first, then default items, then items with a receipt, then the rest.
        /// Featured and default items are ordered by their parsed rank numbers, receipt items by
        /// original index, and any two remaining items compare equal.
        /// </summary>
        int SortItems(StoreItem s1, StoreItem s2) {
            int origSort = s1.orignalIndex.CompareTo(s2.orignalIndex);

            // Ambos estão na lista de destaque -> comparar posições do destaque
            if (s1.iapItemData.Featured && s2.iapItemData.Featured) {
                // Ranks are parsed as numbers, so "2" sorts before "10"; text that does not parse
                // counts as 0.
                int i1, i2 = 0;
                int.TryParse(s1.iapItemData.featured, out i1);
                int.TryParse(s2.iapItemData.featured, out i2);
                return i1.CompareTo(i2);
            }

            // Só o primeiro está na lista de destaque -> Mostrar o primeiro antes
            if (s1.iapItemData.Featured) {
                return -1;
            }

            // Só o segundo está na lista de destaque -> Mostrar o segundo antes
            if (s2.iapItemData.Featured) {
                return 1;
            }

            if (s1.iapItemData.IsDefault && s2.iapItemData.IsDefault) {
                int i1, i2 = 0;
                int.TryParse(s1.iapItemData.isDefault, out i1);
                int.TryParse(s2.iapItemData.isDefault, out i2);
                return i1.CompareTo(i2);
            }

            if (s1.iapItemData.IsDefault) {
                return -1;
            }

            if (s2.iapItemData.IsDefault) {
                return 1;
            }

            // Ambos tem receipt, sem destaque -> comparar com o index original
            if (s1.HasReceipt && s2.HasReceipt) {
                return origSort;
            }

            // Só o primeiro tem receipt -> mostrar o primeiro antes
            if (s1.HasReceipt) {
                return -1;
            }
            // Só o segundo tem receipt -> mostrar o segundo antes
            if (s2.HasReceipt) {
                return 1;
            } else {
                return 0;
            }
        }

        /// <summary>
        /// A click from the category scroll always resets the position.
        /// </summary>
        public void OnCategoryClick(string category) {
            OnCategoryClick(category, true);
        }

        /// <summary>
        /// While busy the click is only recorded for replay. An empty category makes the scroll
        /// select its first category instead of loading anything.
        /// </summary>
        public void OnCategoryClick(string category, bool resetPos) {
            if (IsBusy()) {
                refreshRequested = true;
                requestedCategory = category;
                return;
            }
            categoryScroll.Fade(true, 0f);

            if (string.IsNullOrEmpty(category)) {
                categoryScroll.SelectFirstCategory();
                return;
            }

            StartCoroutine(OnCategoryClickCoroutine(category, resetPos));
        }

        /// <summary>
        /// Features always reports 3 and free always 1. Other categories count the store items in
        /// their list that are available or have a receipt; an unknown category gives 0.
        /// </summary>
        public int GetCategoryItemsCount(string category) {
            if (category == CAT_FEATURES) {
                return 3;
            }
            if (category == CAT_FREE) {
                return 1;
            }
            int cnt = 0;
            if (categoriesData.ContainsKey(category)) {
                List<string> modelsInCategory = categoriesData[category];
                for (int i = 0; i < storeItemsList.Count; i++) {
                    StoreItem si = storeItemsList[i];
                    bool hasReceipt = si.HasReceipt;

                    if (si.iapItemData.Available || hasReceipt) {
                        if (modelsInCategory.Contains(si.modelSerial)) {
                            cnt++;
                        }
                    }
                }
            }
            return cnt;
        }

        /// <summary>
        /// Ensures the sprite bundle is loading, waits at most 2 seconds of real time for it,
        /// slides the old items out, filters, sorts and builds the new slots, then slides them in.
        /// </summary>
        IEnumerator OnCategoryClickCoroutine(string cat, bool resetPos) {
            if (bundleRequest == null) {
                yield return StartCoroutine(LoadBundle());
            }
            float startTime = Time.realtimeSinceStartup;
            bool timeOut = false;
            while (bundleRequest != null && !bundleRequest.isDone && !timeOut) {
                yield return new WaitForEndOfFrame();
                timeOut = Time.realtimeSinceStartup - startTime >= 2;
            }

            SetBusy(true);

            // 1 - Determinar a direção do movimento
            string oldCategory = currentCategory;
            currentCategory = cat;
            int oldCatIndex = 0;
            int curCatIndex = 0;
            if (categories != null) {
                oldCatIndex = categories.IndexOf(oldCategory);
                curCatIndex = categories.IndexOf(currentCategory);
            }
            // Moving to a lower index gives direction 1 and a higher index gives -1; the first
            // change, from index -1, gives 0, so the content does not slide sideways.
            float direction = 0;
            if (oldCatIndex != curCatIndex && oldCatIndex >= 0) {
                direction = curCatIndex < oldCatIndex ? 1 : -1;
            }
            int catFeatIdx = categories.IndexOf(CAT_FEATURES);
            // Moves between index 1 and the features index get the opposite direction. With
            // categories free, A, B, features, going from A (1) to features (3) first gives -1 and
            // is flipped to 1.
            if (oldCatIndex == 1 || curCatIndex == 1) {
                if (oldCatIndex == catFeatIdx || curCatIndex == catFeatIdx) {
                    Debug.LogFormat("Reverse Direction: {0} >>> old = {1}, current = {2}, catFeat = {3}", direction, oldCatIndex, curCatIndex, catFeatIdx);
                    direction = -direction;
                }
            }
            // 2 - Sumir com os items e features slots
            if (ifsList == null) {
                ifsList = new List<IAPFeatureSlot> {
                    iapFeatureDesignerMode, iapFeatureExtraShelf16, iapFeatureExtraShelf32
                };
            }
            if (iapSlots == null) {
                iapSlots = new List<IAPSlot>();
            }

            if (currentItems == null) {
                currentItems = new List<StoreItem>();
            } else {
                currentItems.Clear();
            }

            // Only the group that was on screen is faded out: the feature slots when leaving
            // features, the model slots otherwise.
            if (oldCategory == CAT_FEATURES) {
                ifsList.ForEach(featSlot => featSlot.FadeOut(0.15f));
            } else {
                iapSlots.ForEach(iapSlot => iapSlot.FadeOut(0.15f, false));
            }

            FadeEdges(false);

            // Runs after the slide-out: destroys the old slots and parks the content at -direction
            // × 1536, on the side the new items slide in from.
            TweenCallback onComplete = () => {
                iapSlots.ForEach(iapSlot => Destroy(iapSlot.gameObject));
                iapSlots.Clear();

                Vector3 pos = scrollItems.content.anchoredPosition;
                pos.x = direction * -1536;
                pos.y = 0;
                scrollItems.content.anchoredPosition = pos;
            };

            scrollItems.content.DOAnchorPosX(direction * 1536, 0.3f)
                .SetEase(Ease.InQuint)
                .OnComplete(onComplete);

            // 0.5 seconds covers the 0.3 second slide-out so the old slots are gone before new
            // ones are created.
            yield return new WaitForSeconds(0.5f);

            int i;
            // The free page takes every non-bundle item that has preview files, files or a
            // receipt, or is a default item, whatever its category.
            if (currentCategory == CAT_FREE) {
                storeItemsList.ForEach(storeItem => {
                    storeItem.CallbackDownloadProgress = null;
                    storeItem.CallbackDownloadComplete = null;
                    if (!storeItem.IsBundle) {
                        if (storeItem.HasPreviewFiles || storeItem.HasFiles || storeItem.HasReceipt || storeItem.iapItemData.IsDefault) {
                            currentItems.Add(storeItem);
                        }
                    }
                });
            } else {
                // Download callbacks are cleared on every store item, not only on the ones that
                // are shown.
                for (i = 0; i < storeItemsList.Count; i++) {
                    StoreItem si = storeItemsList[i];
                    si.CallbackDownloadProgress = null;
                    si.CallbackDownloadComplete = null;
                    if (!categoriesData.ContainsKey(currentCategory)) {
                        continue;
                    }

                    if (!categoriesData[currentCategory].Contains(si.modelSerial)) {
                        continue;
                    }

                    bool available = si.iapItemData.Available;
                    bool purchased = GemsManager.Instance.HasPurchased(si);
                    // An item in the category is shown if it is available, has a receipt, or was
                    // bought with gems.
                    if (!available && !si.HasReceipt && !purchased) {
                        continue;
                    }

                    currentItems.Add(storeItemsList[i]);
                }
            }

            ArrangeItemsList(currentItems);

            // Each slot is cloned from the prefab under the prefab's parent, and slots enter 0.1
            // seconds apart: the third slot (i = 2) gets 0.2 + 0.2 = 0.4 seconds.
            for (i = 0; i < currentItems.Count; i++) {
                StoreItem si = currentItems[i];
                IAPSlot slot = Instantiate(iapSlotPrefab);
                slot.transform.SetParent(iapSlotPrefab.transform.parent);
                slot.transform.localScale = Vector3.one;
                slot.gameObject.SetActive(true);
                iapSlots.Add(slot);
                slot.Initialize(this);
                slot.ClickEditCallback += OnItemEditClick;
                slot.ClickBuyCallback += OnItemBuyClick;
                float delay = 0.2f + i * 0.1f;

                slot.Setup(si, delay);
            }

            // Here i equals the item count after the loop, so all three feature slots share one
            // delay; on the features page there are no items, so it is 0.2 seconds.
            if (currentCategory == CAT_FEATURES) {
                ifsList.ForEach(ifsItem => {
                    EnableIAPFeatureSlots(true, ifsItem);
                    float delay = 0.2f + (i * 0.1f);
                    ifsItem.Setup(null, delay);
                });
            }

            // Keeps the feature slots after the model slots in the layout order.
            ifsList.ForEach(ifs => {
                ifs.transform.SetAsLastSibling();
            });

            // The local flag holds the coroutine until the slide-in finishes, 0.2 seconds delay
            // plus 0.3 seconds of tween.
            bool waiting = true;
            scrollItems.content.DOAnchorPosX(0, 0.3f)
                .SetDelay(0.2f)
                .SetEase(Ease.OutQuint)
                .OnComplete(() => {
                    waiting = false;
                });

            while (waiting) {
                yield return new WaitForEndOfFrame();
            }

            FadeEdges(true);
            FadeTopEdge(true);

            UpdateUnlockShopButtons();

            // Busy is cleared before the replay so the replayed click runs instead of being queued
            // again.
            SetBusy(false);

            if (refreshRequested) {
                refreshRequested = false;
                // The replay starts a new category change with the last category that was
                // requested while busy.
                OnCategoryClick(requestedCategory, resetPos);
            }

            if (itemScreen.Ready) {
                itemScreen.UpdateDisplay();
            }
        }

        /// <summary>
        /// Resets only the vertical scroll and stops scroll inertia; the sideways position is kept.
        /// </summary>
        public void ResetContainerPosition() {
            scrollItems.content.anchoredPosition = new Vector2(scrollItems.content.anchoredPosition.x, 0);
            scrollItems.StopMovement();
        }

        void FadeEdges(bool visible) {
            float time = 0.2f;
            edgeSprites.ForEach(spt => spt.DOFade(visible ? 1 : 0, time));
        }

        void FadeTopEdge(bool visible) {
            float time = 0.2f;
            topEdgeSprite.DOFade(visible ? 1 : 0, time);
        }

        void FadeCloseButton(bool visible, float delay = 0) {
            btnExit.DOFade(visible ? 1 : 0, 0.2f)
                .SetDelay(delay);
        }

        void FadeCategoryScroll(bool visible, float delay = 0) {
            categoryScroll.Fade(visible, delay);
        }

        /// <summary>
        /// The object is activated before StartCoroutine because Unity cannot start a coroutine on
        /// an inactive GameObject. The bundle is reloaded if needed and the current category is
        /// rebuilt.
        /// </summary>
        internal Coroutine OrganizeItems(bool resetPos = true) {

            Debug.LogFormat("<b>### OrganizeItems</b> - ResetPos = {0}", resetPos);
            gameObject.SetActive(true);
            categoryScroll.UpdateButtons();
            return StartCoroutine(OrganizeItemsCoroutine(resetPos));
        }

        internal void OnParentalGateChange() {
            if (itemScreen.Ready) {
                itemScreen.UpdateDisplay();
            }
            UpdateUnlockShopButtons();
        }

        /// <summary>
        /// The gate buttons apply only when the parental gate is not validated, the free mode is
        /// not ALL_MODELS and the store is enabled. The old unlock button is always hidden, and the
        /// IAP one is shown only when PGHidesModels is set as well.
        /// </summary>
        void UpdateUnlockShopButtons() {
            bool showPGButtons = !Settings.ParentalGateValidated && BuildConfig.CurrentFreeCatMode != BuildConfig.FreeCategoryMode.ALL_MODELS && BuildConfig.StoreEnabled;

            btnUnlockShop.gameObject.SetActive(false);
            btnIAPUnlockShop.SetAsLastSibling();

            if (!BuildConfig.PGHidesModels) {
                btnIAPUnlockShop.gameObject.SetActive(false);
            } else {
                btnIAPUnlockShop.gameObject.SetActive(showPGButtons);
            }

            if (showPGButtons) {
                FadeIAPUnlockShop(true, 0);
            }
        }

        public void OnBtnUnlockStoreClick() {
            PopupManager.Instance.ShowParentalGate(OnParentalGateChange);
        }

        /// <summary>
        /// Waits for the bundle before re-entering the category flow, so the rebuilt slots can get
        /// their sprites.
        /// </summary>
        internal IEnumerator OrganizeItemsCoroutine(bool resetPos) {
            yield return StartCoroutine(LoadBundle());
            OnCategoryClick(currentCategory, resetPos);
        }

        /// <summary>
        /// Jumps the content to startPos on the x axis, then tweens it to finalPos.
        /// </summary>
        void MoveItemsContainer(float startPos, float finalPos, float time, Ease ease) {
            Vector3 pos = scrollItems.content.anchoredPosition;
            pos.x = startPos;
            scrollItems.content.anchoredPosition = pos;

            scrollItems.content.DOLocalMoveX(finalPos, time)
                .SetEase(ease);
        }

        /// <summary>
        /// In the online gallery build, an item with preview files opens as a preview until the
        /// parental gate is validated; otherwise the purchase screen opens only when the store is
        /// enabled.
        /// </summary>
        void OnItemBuyClick(IAPSlot slot) {
            if (!Ready) {
                return;
            }
            if (slot.storeItem.HasPreviewFiles && BuildConfig.CurrentBuildMode == BuildConfig.BuildMode.ONLINE_GALLERY && !Settings.ParentalGateValidated) {
                OnItemPreviewClick(slot.storeItem);
                return;
            }

            if (BuildConfig.StoreEnabled) {
                ShowPopupIapPurchase(slot.storeItem);
            }
        }

        void ShowPopupIapPurchase(StoreItem si) {
            itemScreen.Setup(si, OnClosePopup);
            itemScreen.Show(true);
        }

        void OnClosePopup() {
        }

        /// <summary>
        /// With ads enabled, editing goes through the purchase screen; without ads the model opens
        /// directly as a full, non-preview model.
        /// </summary>
        public void OnItemEditClick(IAPSlot slot) {
            if (!Ready) {
                return;
            }

            if (BuildConfig.AdsEnabled) {
                ShowPopupIapPurchase(slot.storeItem);
            } else {
                OpenModel(slot.storeItem, false, false);
            }
        }

        /// <summary>
        /// Feature purchases report back with a null store item, so OnPurchaseResult has to cope
        /// without one.
        /// </summary>
        public void OnIAPFeatureClick(string itemId) {
            PopupManager.Instance.ShowPopupBuyFeature(itemId, (success) => {
                OnPurchaseResult(success, null);
            });
        }

        public void OnItemPreviewClick(StoreItem storeItem) {
            if (!Ready) {
                return;
            }
            OpenModel(storeItem, true, true);
        }

        public void OnPlayWithAdsClick(StoreItem storeItem) {
            if (!Ready) {
                return;
            }
            OpenModel(storeItem, false, true);
        }

        /// <summary>
        /// IsPlayingWithAds is taken from BuildConfig.AdsEnabled. A preview needs only the basic
        /// local files, while a full open also needs ModelFilesUpToDate. Otherwise the model
        /// downloads if there is internet, and nothing opens if there is none.
        /// </summary>
        public void OpenModel(StoreItem storeItem, bool isPreview, bool isPlayingWithAds) {
            openingModel = true;
            itemScreen.ClickClose();
            string modelSerial = storeItem.modelSerial;

            Settings.IsPreview = isPreview;
            Settings.IsPlayingWithAds = BuildConfig.AdsEnabled;

            bool hasFiles = FileUtils.HasBasicFiles(modelSerial) && (isPreview || storeItem.iapItemData.ModelFilesUpToDate);
            if (hasFiles) {
                Ready = false;
                StartCoroutine(LoadShelvesCoroutine(storeItem));
            } else if (Utils.HasInternetAccess) {
                UIManager.Instance.DownloadModel(storeItem);
            }
            openingModel = false;
        }

        /// <summary>
        /// Hides all screen chrome, fades every slot out together, waits one second, destroys the
        /// slots and then hands over to the shelf screen setup.
        /// </summary>
        IEnumerator LoadShelvesCoroutine(StoreItem si) {
            SoundManager.Instance.StopUIBgm();

            GemsManager.Instance.Show(false, true);

            ShowHideTopButtons(false);

            FadeEdges(false);
            FadeTopEdge(false);
            FadeCloseButton(false);

            int itemIdx = -1;
            for (int i = 0; i < iapSlots.Count; i++) {
                if (iapSlots[i].storeItem.Equals(si)) {
                    itemIdx = i;
                    break;
                }
            }

            float delay = 0;
            for (int i = 0; i < iapSlots.Count; i++) {
                IAPSlot slot = iapSlots[i];
                slot.FadeOut(delay, true);
            }
            FadeIAPUnlockShop(false, delay);
            FadeCategoryScroll(false);
            yield return new WaitForSeconds(1f);

            for (int i = 0; i < iapSlots.Count; i++) {
                iapSlots[i].Destroy();
            }
            iapSlots.Clear();

            StartCoroutine(UIManager.Instance.SetupShelfScreen(si.iapItemData));
        }

        /// <summary>
        /// Acts only while the button is active. DOKill(true) completes any running fade first, so
        /// the new fade starts from that fade's end value.
        /// </summary>
        private void FadeIAPUnlockShop(bool show, float delay = 0f) {
            if (btnIAPUnlockShop.gameObject.activeSelf) {
                Image img = btnIAPUnlockShop.GetComponent<Image>();
                if (img != null) {
                    img.DOKill(true);
                    img.DOFade(show ? 1f : 0f, 0.1f)
                        .SetDelay(delay)
                        .SetId(img);
                }
            }
        }
    }
}
