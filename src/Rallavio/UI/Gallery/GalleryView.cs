/*
 * Runs the gallery screen. It lists the player's own portfolio, an online category, the uploads of
 * one model, another user's uploads, and a likes-based ranking. Category clicks go through
 * OnCategoryClick, which clears the shown items, resets paging, opens the shared loading popup and
 * hands off to a loader. Each loader's web callback starts a coroutine that fills the scroll view
 * from pooled item views, keeping at most SIMULTANEOUS_DOWNLOADS image loads in flight. The
 * coroutine then saves the image cache, closes the popup and fades the items in. The portfolio
 * path first reconciles server uploads with the local GalleryDatabase and downloads any missing
 * images. Three pieces of state are shared: the CurrentMode setter drives header, paging and
 * sort-button layout; Busy lets only one upload, download, like, highlight or delete run at a
 * time; and popupLoading holds the single loading popup that nested loads reuse. Initialize must
 * run first, because it sets Instance and wires every sub-panel.
 */
using DG.Tweening;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Paging;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gallery.Sorting;
using Rallavio.UI.Gallery.Users;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using mazmorra.Iaps;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery
{

    /// <summary>
    /// The category scroll uses this as its listener: it asks CanChangeCategory before switching
    /// and reports selections through OnCategoryClick.
    /// </summary>
    public class GalleryView : MonoBehaviour, ICategoryScrollListener
    {
        /// <summary>
        /// Assigned only in Initialize, so it stays null until that call has run.
        /// </summary>
        public static GalleryView Instance { get; private set; }
        /// <summary>
        /// True while one upload, download, like, user like, highlight or delete request is
        /// pending. Those entry points return at once while it is set, so a second click is
        /// dropped, not queued. Unload and each request's callback reset it.
        /// </summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// Each mode applies its own panel toggles. NONE matches no case, so setting it only stores
        /// the value and leaves the current layout in place. ONLINE_USER_LIST also hides the IAP
        /// top buttons, which ExitUsersList shows again.
        /// </summary>
        internal ItemViewMode CurrentMode
        {
            get
            {
                return _currentMode;
            }
            set
            {
                Debug.LogFormat("CurrentMode :: set {0}", value);
                _currentMode = value;
                switch (value)
                {
                    case ItemViewMode.ONLINE_USER_LIST:
                        // The user-list layout uses the users header instead of the expanded
                        // scroll header, and it has no paging or sorting.
                        ShowScrollItemsHeader(false);
                        usersListHeader.Show(true, true);
                        ShowPaging(false);
                        IAPScreen.Instance.ShowHideTopButtons(false, null, true);
                        IAPScreen.Instance.ShowSortGalleryButton(false);
                        break;
                    case ItemViewMode.ONLINE_CATEGORY:
                        ShowScrollItemsHeader(false);
                        ShowPaging(true);
                        IAPScreen.Instance.ShowSortGalleryButton(true);
                        break;
                    case ItemViewMode.ONLINE_MODEL:
                        // Model lists expand the header so the model's title set by SetTextTitle
                        // is visible.
                        ShowScrollItemsHeader(true);
                        ShowPaging(true);
                        IAPScreen.Instance.ShowSortGalleryButton(true);
                        break;
                    case ItemViewMode.MY_PORTIFOLIO:
                        // The portfolio expands the header too, but shows the local user's profile
                        // card instead of the title container.
                        ShowScrollItemsHeader(true, true);
                        ShowPaging(false);
                        IAPScreen.Instance.ShowSortGalleryButton(false);
                        break;
                }
            }
        }
        [SerializeField] private IAPCategoryScroll categoryScroll;
        [SerializeField] private RectTransform categoriesWhiteBg;
        [SerializeField] private GalleryViewFullScreen viewFullScreen;
        [SerializeField] private SlotSelector slotSelector;
        [SerializeField] private GallerySortingPanel sotringPanel;
        /// <summary>
        /// Its CurrentPage is the page number sent with every category, model and user list
        /// request.
        /// </summary>
        [SerializeField] public PagingManager pagingManager;
        [SerializeField] private ScrollRect itemsScroll;
        [SerializeField] private UserRankingList userRankingList;
        [SerializeField] private GalleryViewItem itemPrefab;
        [SerializeField] private GalleryEmptyItem emptySlotPrefab;
        [SerializeField] private Transform btnBuySlot;
        /// <summary>
        /// Every cell currently on screen, in creation order, including empty-slot placeholders
        /// (GalleryEmptyItem is stored here, so it is a GalleryViewItem).
        /// </summary>
        [SerializeField] private List<GalleryViewItem> items;
        [SerializeField] internal UsersListHeaderView usersListHeader;
        [SerializeField] internal UserInfoView userInfo;
        [SerializeField] private RectTransform rtTitleContainer;
        [SerializeField] private Text txtTitle;
        [SerializeField] private Image imgBtnBack;
        /// <summary>
        /// After Initialize this holds the two pseudo-categories at indexes 0 and 1, followed by
        /// the server categories without bundles.
        /// </summary>
        public List<string> categoriesData;
        /// <summary>
        /// These two keys are not server categories. OnCategoryClick routes them to the portfolio
        /// and ranking loaders.
        /// </summary>
        const string CAT_PORTIFOLIO = "cat_portifolio";
        const string CAT_RANKING = "cat_ranking";
        /// <summary>
        /// Upper bound on item image loads in flight in each loading coroutine. The coroutine
        /// yields one frame at a time while the counter is at this value.
        /// </summary>
        const int SIMULTANEOUS_DOWNLOADS = 6;
        /// <summary>
        /// A flag separate from Busy; only SetBusy and IsBusy read or write it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Working copy of GalleryDatabase.GetPortifolio(), re-read at each step of the portfolio
        /// flow.
        /// </summary>
        private List<PortifolioData> portifolio;
        /// <summary>
        /// Non-null exactly while a wait popup opened by ShowPopupLoading is still open.
        /// </summary>
        private PopupLoading popupLoading;
        private ItemViewMode _currentMode;
        /// <summary>
        /// currentModel, currentCategory and currentUserPhoneId are what UpdateList uses to reload
        /// the active mode.
        /// </summary>
        private UploadData currentModel;
        private string currentCategory;
        private string currentUserPhoneId;

        /// <summary>
        /// Released cells are parked under itemsPoolContainer in these pools. GetItem and
        /// GetEmptySlot take from the front before instantiating new cells.
        /// </summary>
        [SerializeField] private List<GalleryViewItem> itemsPool = new List<GalleryViewItem>();
        [SerializeField] private List<GalleryEmptyItem> emptyItemsPool = new List<GalleryEmptyItem>();
        [SerializeField] private RectTransform itemsPoolContainer;

        /// <summary>
        /// Ranking paging state. rankNextPage is the next page to request, and rankData accumulates
        /// every entry since the last reset.
        /// </summary>
        [SerializeField] private int rankNextPage;
        [SerializeField] private bool rankNextPageAvailable = true;
        /// <summary>
        /// Starts true, so LoadRankingNextPage does nothing until OnRankingReady finishes the first
        /// batch.
        /// </summary>
        [SerializeField] private bool rankBusy = true;
        [SerializeField] private List<RankingData> rankData = new List<RankingData>();

        /// <summary>
        /// Last model-list or user-list response, kept so ReloadModelsList can rebuild the cells
        /// from it.
        /// </summary>
        GalleryDataResponse response;
        public enum ItemViewMode
        {
            NONE,
            MY_PORTIFOLIO,
            ONLINE_CATEGORY,
            ONLINE_MODEL,
            ONLINE_USER_LIST
        }

        public enum Sorting
        {
            likes,
            downloads,
            date,
            highlight
        }

        /// <summary>
        /// The list passed in is changed and then stored as categoriesData, not copied. Names
        /// containing "bundle" (any case) are removed, then the pseudo-categories go in front
        /// before the scroll builds its items, so they come first. The prefabs stay in the
        /// hierarchy as hidden templates; GetItem parents clones next to them.
        /// </summary>
        public void Initialize(List<string> categoriesData)
        {
            Instance = this;
            itemPrefab.gameObject.SetActive(false);
            emptySlotPrefab.gameObject.SetActive(false);
            btnBuySlot.gameObject.SetActive(false);
            categoriesData.RemoveAll(obj => obj.ToLower().Contains("bundle"));
            this.categoriesData = categoriesData;
            this.categoriesData.Insert(0, CAT_PORTIFOLIO);
            this.categoriesData.Insert(1, CAT_RANKING);
            
            categoryScroll.SetupItems(this, categoriesData);
            slotSelector.Initialize();
            viewFullScreen.Setup(this);
            viewFullScreen.Hide(true);
            sotringPanel.Initialize();
            pagingManager.Initialize();
            usersListHeader.Initialize(this);
            userRankingList.Initialize(this);
        }

        /// <summary>
        /// The background is sized 0.05 seconds after enabling through Invoke by method name, so
        /// renaming SetupWhiteBg would silently stop it.
        /// </summary>
        void OnEnable()
        {            
            Invoke("SetupWhiteBg", 0.05f);
        }

        /// <summary>
        /// Sizes the white backdrop to cover the first two category buttons. For example, with
        /// spacing 20 and widths 150 and 120, the width is 20*2+150+120 = 330 and x is -10, so half
        /// a spacing shows on each side.
        /// </summary>
        void SetupWhiteBg()
        {
            float spacing = categoryScroll.GetItemsSpacing();
            float width = spacing * 2 + categoryScroll.GetItemWidth(CAT_PORTIFOLIO) + categoryScroll.GetItemWidth(CAT_RANKING);
            categoriesWhiteBg.SetWidth(width);            
            Vector2 pos = categoriesWhiteBg.anchoredPosition;
            pos.x = -spacing / 2f;
            categoriesWhiteBg.anchoredPosition = pos;
        }

        /// <summary>
        /// Only show == true does anything. It selects the first category and opens the profile
        /// editor when the local user has no profile yet.
        /// </summary>
        public void Show(bool show)
        {            
            if (show)
            {
                categoryScroll.SelectFirstCategory();
                if (!ProfileManager.LocalUser.HasProfile)
                {
                    ShowProfileManager();
                }
            }
        }
        private void ShowProfileManager()
        {
            ProfileManager.Instance.Show(true, true);
        }

        /// <summary>
        /// Moves the top edge of the scroll area to -510 when the header is shown and -291 when it
        /// is hidden. The move is tweened over 0.5 s or 0.3 s if the scroll is active in the
        /// hierarchy, and is immediate otherwise. When hiding, the profile and title toggles wait
        /// for the tween to complete. When showing, they switch at once, so the header content is
        /// visible while the area opens.
        /// </summary>
        private void ShowScrollItemsHeader(bool show, bool showUserProfile = false)
        {
            float time = show ? 0.5f : 0.3f;
            RectTransform rtScroll = itemsScroll.transform as RectTransform;
            Vector2 rightOffset = new Vector2(rtScroll.offsetMax.x, show ? -510 : -291);
            Vector2 leftOffset = new Vector2(rtScroll.offsetMin.x, 0);
            TweenCallback completeCallback = () =>
            {
                if (!show)
                {
                    ShowUserProfile(showUserProfile);
                    ShowTitleContainer(!showUserProfile);
                }
            };
            if (rtScroll.gameObject.activeInHierarchy)
            {
                DOTween.To(() => rtScroll.offsetMax, (x) => rtScroll.offsetMax = x, rightOffset, time);
                DOTween.To(() => rtScroll.offsetMin, (x) => rtScroll.offsetMin = x, leftOffset, time).OnComplete(completeCallback);
            }
            else
            {
                rtScroll.offsetMax = rightOffset;
                rtScroll.offsetMin = leftOffset;
                completeCallback.Invoke();
            }

            if (show)
            {
                ShowUserProfile(showUserProfile);
                ShowTitleContainer(!showUserProfile);
            }
        }

        /// <summary>
        /// Returns every cell to the pools and collapses the header. Emptying currentCategory lets
        /// the next click on any category pass the duplicate checks in OnCategoryClick.
        /// </summary>
        internal void Unload()
        {
            ClearItems();
            Busy = false;
            viewFullScreen.Hide(true);
            ShowScrollItemsHeader(false);
            currentCategory = string.Empty;
            CurrentMode = ItemViewMode.NONE;
        }


        private void ShowUserProfile(bool show)
        {
            userInfo.gameObject.SetActive(show);
            if (show)
            {
                userInfo.SetData(ProfileManager.LocalUser);
            }
        }

        private void ShowTitleContainer(bool show)
        {
            rtTitleContainer.gameObject.SetActive(show);
        }

        private void ShowPaging(bool show)
        {
            pagingManager.gameObject.SetActive(show);
        }

        public void SetBusy(bool busy)
        {
            _busy = busy;
        }
        public bool IsBusy()
        {
            return _busy;
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        public bool CanReloadCategory()
        {
            return true;
        }

        /// <summary>
        /// Category changes are refused while the gallery object is inactive, the fullscreen view
        /// or slot selector is open, or another user's list is shown.
        /// </summary>
        public bool CanChangeCategory()
        {
            bool result = true;
            if (!gameObject.activeSelf)
            {
                result = false;
            }
            if (viewFullScreen.gameObject.activeSelf)
            {
                result = false;
            }
            if (slotSelector.gameObject.activeSelf)
            {
                result = false;
            }
            if (CurrentMode == ItemViewMode.ONLINE_USER_LIST)
            {
                result = false;
            }
            return result;
        }

        public void OnCategoryClick(string category)
        {
            OnCategoryClick(category, true);
        }

        /// <summary>
        /// The three early returns ignore a repeated ranking click, a portfolio click while already
        /// in the portfolio, and a re-click of the current category while in category mode. Because
        /// the last check needs ONLINE_CATEGORY, clicking the current category from a model list
        /// does reload it. resetPos is only logged here.
        /// </summary>
        public void OnCategoryClick(string category, bool resetPos)
        {
            if (category == CAT_RANKING && currentCategory == category) {
                return;
            }
            if (category == CAT_PORTIFOLIO && CurrentMode == ItemViewMode.MY_PORTIFOLIO)
            {
                return;
            }
            if(category == currentCategory && CurrentMode == ItemViewMode.ONLINE_CATEGORY)
            {                
                return;
            }
            Debug.LogFormat("<b>#OnCategoryClick</b> category: {0}, resetPos: {1}", category, resetPos);

            // The ranking list stays for a ranking click, because LoadRankClick reuses it; every
            // other category hides it.
            if(category != CAT_RANKING)
            {
                userRankingList.Show(false, true);
            }

            currentCategory = category;
            ClearItems();
            // Every category switch starts again at page 1, before the loader reads
            // pagingManager.CurrentPage.
            pagingManager.SetPage(1, false, true);
            // The loader runs inside the popup callback. If a popup is already open,
            // ShowPopupLoading invokes the callback immediately.
            ShowPopupLoading(() =>
            {
                if (category == CAT_RANKING)
                {
                    // NONE makes the mode setter leave the layout untouched, since the ranking
                    // list handles its own display.
                    CurrentMode = ItemViewMode.NONE;
                    LoadRankClick();
                }
                else if (category == CAT_PORTIFOLIO)
                {
                    CurrentMode = ItemViewMode.MY_PORTIFOLIO;
                    LoadPortfolioClick();
                }
                else if (categoriesData.Contains(category))
                {
                    CurrentMode = ItemViewMode.ONLINE_CATEGORY;
                    LoadCategoryClick(category);
                }
            });

        }

        /// <summary>
        /// Clears the cells and reloads whichever mode is active. resetPages only matters for the
        /// model list, and NONE (ranking) just ends up empty.
        /// </summary>
        internal void UpdateList(bool resetPages = false)
        {            
            ClearItems();
            switch (CurrentMode)
            {
                case ItemViewMode.MY_PORTIFOLIO:
                    LoadPortfolioClick();
                    break;
                case ItemViewMode.ONLINE_CATEGORY:
                    LoadCategoryClick(currentCategory);
                    break;
                case ItemViewMode.ONLINE_MODEL:
                    LoadModelList(currentModel, resetPages);
                    break;
                case ItemViewMode.ONLINE_USER_LIST:
                    LoadUserPortifolio(currentUserPhoneId);
                    break;
            }
        }


        /// <summary>
        /// Returns 1 for every category.
        /// </summary>
        public int GetCategoryItemsCount(string category)
        {
            return 1;
        }

        /// <summary>
        /// Reuses the first pooled cell or clones the prefab. The cell is reparented beside the
        /// prefab, its scale and position are reset, it is activated and appended to items, so the
        /// order of calls is the order of cells in items.
        /// </summary>
        GalleryViewItem GetItem()
        {
            GalleryViewItem gvi;
            if (itemsPool.Count > 0)
            {
                gvi = itemsPool[0];
                itemsPool.Remove(gvi);
            }
            else
            {
                gvi = Instantiate(itemPrefab);
            }
            RectTransform item = gvi.transform as RectTransform;
            item.SetParent(itemPrefab.transform.parent, true);
            item.localScale = Vector3.one;
            item.anchoredPosition = Vector3.zero;
            gvi.gameObject.SetActive(true);
            items.Add(gvi);
            return gvi;
        }

        /// <summary>
        /// Same as GetItem but for placeholders. They also go into items, so ClearItems can sort
        /// them back into emptyItemsPool by type.
        /// </summary>
        GalleryEmptyItem GetEmptySlot()
        {
            GalleryEmptyItem item;
            if (emptyItemsPool.Count > 0)
            {
                item = emptyItemsPool[0];
                emptyItemsPool.Remove(item);
            }
            else
            {
                item = Instantiate(emptySlotPrefab);
            }
            RectTransform rtItem = item.transform as RectTransform;
            rtItem.SetParent(itemPrefab.transform.parent, true);
            rtItem.localScale = Vector3.one;
            rtItem.anchoredPosition = Vector3.zero;
            item.gameObject.SetActive(true);
            items.Add(item);
            return item;
        }

        internal void UpdateItemsDisplay()
        {
            items.ForEach(item =>
            {
                item.UpdateDisplay();
            });
        }

        /// <summary>
        /// The scan does not stop at the first hit, so the last matching cell is the one pooled and
        /// disposed. Nothing happens when no cell matches.
        /// </summary>
        internal void RemoveItem(UploadData uploadData)
        {
            GalleryViewItem gvi = null;
            items.ForEach(item =>
            {
                if (item.CompareData(uploadData))
                {
                    gvi = item;
                }
            });
            if (gvi != null)
            {                
                itemsPool.Add(gvi);
                items.Remove(gvi);
                gvi.transform.parent = itemsPoolContainer;
                gvi.Dispose();
            }
        }

        internal void RemoveItem(PortifolioData galleryData)
        {
            GalleryViewItem gvi = null;
            items.ForEach(item =>
            {
                if (item.CompareData(galleryData))
                {
                    gvi = item;
                }
            });
            if (gvi != null)
            {
                itemsPool.Add(gvi);
                items.Remove(gvi);
                gvi.transform.parent = itemsPoolContainer;
                gvi.Dispose();
            }
        }

        /// <summary>
        /// Scrolls the content back to the top, then sends each cell to the pool for its runtime
        /// type, disposes it and moves it under the pool container. The buy-slot button is hidden
        /// here and shown again only by LoadPortifolioCoroutine.
        /// </summary>
        void ClearItems()
        {            
            itemsScroll.content.anchoredPosition = Vector2.zero;
            items.ForEach(item =>
            {                
                if (item is GalleryEmptyItem)
                {
                    emptyItemsPool.Add(item as GalleryEmptyItem);
                }
                else
                {
                    itemsPool.Add(item);
                }
                item.Dispose();
                item.transform.parent = itemsPoolContainer;
            });
            items.Clear();
            btnBuySlot.gameObject.SetActive(false);
        }
        /// <summary>
        /// When online, page 1 of the player's own uploads is fetched so they can be reconciled
        /// with local data. When offline, GetPortifolioOnlineData itself falls back to rebuilding
        /// from local data.
        /// </summary>
        void LoadPortfolioClick()
        {
            SetTextTitle(string.Empty);
            if (Utils.HasInternetAccess)
            {
                WebServices.Instance.GetUserModels(WebCommand.PhoneID, 1, OnLoadUserModels, true);
            }
            else
            {
                GetPortifolioOnlineData();
            }
            usersListHeader.Show(false, true);

        }

        /// <summary>
        /// For each upload the server lists, local entries that have upload data are searched by
        /// UploadId, and only for uploads whose PhoneId is this device's. A match replaces the
        /// local upload record with the server copy. Uploads with no match are downloaded. For
        /// example, if the server returns A and B and only A is local, SaveMissingModels gets [B].
        /// Failure or nothing missing goes straight to GetPortifolioOnlineData.
        /// </summary>
        public void OnLoadUserModels(bool success, IWebResponse data)
        {
            if (success)
            {
                List<UploadData> missingModels = new List<UploadData>();
                GalleryDataResponse response = data as GalleryDataResponse;
                portifolio = GalleryDatabase.GetPortifolio();
                foreach (UploadData uData in response.Data)
                {
                    bool found = false;
                    foreach (PortifolioData portData in portifolio)
                    {
                        if(portData.uploadData == null)
                        {
                            continue;
                        }
                        if (uData.UploadId == portData.uploadData.UploadId && uData.PhoneId == WebCommand.PhoneID)
                        {
                            found = true;
                            portData.uploadData = uData;
                        }
                    }
                    if (!found)
                    {
                        missingModels.Add(uData);
                    }
                }
                if(missingModels.Count > 0)
                {
                    SaveMissingModels(missingModels);
                }
                else
                {
                    GetPortifolioOnlineData();
                }

            }
            else
            {
                GetPortifolioOnlineData();
            }
        }

        /// <summary>
        /// count holds the saves still outstanding. Each completion decrements it, and the one that
        /// reaches zero saves the database, clears the cells and continues the portfolio flow. A
        /// failed download passes null but still counts as finished, so the flow goes on.
        /// </summary>
        void SaveMissingModels(List<UploadData> missingModels)
        {
            int count = 0;
            string directoryFSPath = string.Format("{0}/gallery/", FileUtils.GalleryPathFS);
            if (!Directory.Exists(directoryFSPath))
            {
                Directory.CreateDirectory(directoryFSPath);
            }

            Action<PortifolioData> onSaveModel = (pData) =>
            {
                count--;
                if(count == 0)
                {
                    GalleryDatabase.Instance.SaveDataBase();
                    ClearItems();
                    GetPortifolioOnlineData();
                }                
            };
            ShowPopupLoading(() =>
            {
                missingModels.ForEach(missingModel =>
                {
                    count++;
                    SaveModelToPortifolio(missingModel, onSaveModel);
                });
            });                     
        }

        /// <summary>
        /// Only the first image of the upload is used. Every ".png" and ".jpg" substring is
        /// stripped to form the database key, so "abc.png" becomes "abc". Bytes are written and a
        /// portfolio entry is created only when the download returned data and the key is a bare
        /// file name. The callback always runs, with null when nothing was saved.
        /// </summary>
        void SaveModelToPortifolio(UploadData udata, Action<PortifolioData> callback)
        {
            string imgUrl = WebServices.GetGalleryPath(udata.Images[0]);
            string imgName = udata.Images[0].ImageName.Replace(".png", string.Empty).Replace(".jpg", string.Empty);
            GalleryDatabase.CheckDirectories();
            string resultImagePathFS = GalleryDatabase.GetImagePathFS(imgName);
            string resultImagePathWWW = GalleryDatabase.GetImagePathWWW(imgName);

            StartCoroutine(ImageLoader.Instance.LoadImageCoroutine(imgUrl, null, (data) =>
            {
                PortifolioData pData = null;
                if (data != null && IsPlainFileName(imgName))
                {
                    File.WriteAllBytes(resultImagePathFS, data);
                    pData = GalleryDatabase.AddImage(imgName, resultImagePathFS, resultImagePathWWW, udata.ModelId, udata.Category, udata.ModelData);                    
                    pData.uploadData = udata;
                }
                callback(pData);
            }));
        }

        StoreItem GetStoreItem(string modelSerial)
        {
            return IAPManager.Instance.GetStoreItemByModelSerial(modelSerial);
        }

        /// <summary>
        /// Accepts only a single file-name segment. It rejects null or empty names, "." and "..",
        /// anything Path.GetFileName would shorten (for example "../x" becomes "x", so it fails),
        /// and invalid file-name characters.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name == Path.GetFileName(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }


        /// <summary>
        /// Collects the UploadIds of local entries that have been uploaded and asks the server for
        /// their current info. Offline, it rebuilds from local data directly.
        /// </summary>
        void GetPortifolioOnlineData()
        {
            Debug.LogFormat("#PORTIFOLIO :: GetPortifolioOnlineData() ");
            portifolio = GalleryDatabase.GetPortifolio();
            if (Utils.HasInternetAccess)
            {
                List<string> ids = new List<string>();
                portifolio.ForEach(data =>
                {
                    if (data.uploadData != null)
                    {
                        ids.Add(data.uploadData.UploadId);
                    }
                });
                WebServices.Instance.GetUploadListInfo(ids.ToArray(), OnGetPortifolioOnlineData);
            }
            else
            {
                ReloadPortifolio();
            }
        }

        /// <summary>
        /// Each local entry with upload data takes the server's record for the same UploadId.
        /// Matched entries are then removed from the working list, and i steps back so the entry
        /// that shifts into that index is not skipped. The database is saved afterwards, and
        /// ReloadPortifolio re-reads the full list anyway.
        /// </summary>
        private void OnGetPortifolioOnlineData(bool success, IWebResponse response)
        {
            Debug.LogFormat("#PORTIFOLIO :: OnGetPortifolioOnlineData() ", success);
            if (success)
            {

                var data = response as GalleryDataResponse;
                for (int i = 0; i < portifolio.Count; i++)
                {
                    PortifolioData pfData = portifolio[i];
                    if(pfData.uploadData == null)
                    {
                        continue;
                    }
                    for (int c = 0; c < data.Data.Count; c++)
                    {
                        UploadData uploadData = data.Data[c];
                        if (pfData.uploadData.UploadId == uploadData.UploadId)
                        {
                            pfData.uploadData = uploadData;
                            portifolio.Remove(pfData);
                            i--;
                            break;
                        }
                    }
                }
                GalleryDatabase.Instance.SaveDataBase();
                ReloadPortifolio();
            }
            else
            {
                ReloadPortifolio();
            }
        }
               
        public void ReloadPortifolio()
        {
            StartCoroutine(LoadPortifolioCoroutine());
        }
        /// <summary>
        /// Walks over the number of slots the user owns, not the number of entries. Entries beyond
        /// that count are not shown, and slots without an entry get empty placeholders. Entries
        /// whose model has no store item are skipped without a placeholder. For example, 5 slots
        /// and 3 entries, one without a store item, give 2 items and 2 empty slots. After the loop
        /// the buy-slot button is moved to the end, and the coroutine waits for every load before
        /// saving the cache and revealing the cells.
        /// </summary>
        IEnumerator LoadPortifolioCoroutine()
        {
            portifolio = GalleryDatabase.GetPortifolio();
            Debug.LogFormat("#PORTIFOLIO :: LoadPortifolioCoroutine() -> {0}", portifolio.Count);
            int loadingCount = 0;
            ClearItems();
            for (int i = 0; i < ProfileManager.LocalUser.NumPortifolioSlots; i++)
            {
                if (portifolio.Count > i)
                {
                    PortifolioData data = portifolio[i];
                    StoreItem storeItem = GetStoreItem(data.model);
                    if (storeItem == null)
                    {
                        continue;
                    }
                    loadingCount++;
                    var gvi = GetItem();
                    Action callback = () => { loadingCount--; };
                    gvi.Initialize(this, data, data.uploadData, storeItem, ItemViewMode.MY_PORTIFOLIO, callback);
                    while (loadingCount >= SIMULTANEOUS_DOWNLOADS)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                }
                else
                {
                    GetEmptySlot();
                }
            }
            btnBuySlot.gameObject.SetActive(true);
            btnBuySlot.SetAsLastSibling();
            while (loadingCount > 0)
            {
                yield return new WaitForEndOfFrame();
            }
            ImageLoader.Instance.SaveCache();
            yield return new WaitForEndOfFrame();

            ClosePopupLoading();
            FadeItemsIn();
        }

        /// <summary>
        /// The delay uses integer division, so cells fade in pairs: 0 and 1 at 0 s, 2 and 3 at 0.1
        /// s, 4 and 5 at 0.2 s.
        /// </summary>
        void FadeItemsIn()
        {
            for(int i = 0; i < items.Count; i++)
            {
                items[i].FadeIn((i / 2) * 0.1f);
            }
        }

        /// <summary>
        /// Paging through the ranking list is blocked for users ranked below position 100. Loading
        /// restarts from page 1 and continues up to page 2 before the list is shown.
        /// </summary>
        public void LoadRankClick()
        {
            Debug.LogFormat("LoadRankClick() :: Mode: {0}", CurrentMode);
            
            bool blockPaging = ProfileManager.LocalUser.Position > 100;
            userRankingList.ShowUserRanking(blockPaging);

            ClearItems();            
            rankNextPage = 1;
            rankData.Clear();
            userRankingList.ResetItems();
            StartLoadingRanking(2, false);

        }

        /// <summary>
        /// Loads only the page that holds the user's position, 10 entries per page. For example,
        /// position 37 gives ceil(3.7) = page 4. Setting rankNextPage to the limit fetches just
        /// that page, and further paging is switched off.
        /// </summary>
        internal void LoadUserRanking()
        {
            int userPosition = ProfileManager.LocalUser.Position;
            int maxPages = Mathf.CeilToInt(userPosition / 10f);
            ClearItems();
            rankNextPage = maxPages;
            rankData.Clear();
            userRankingList.ResetItems();
            StartLoadingRanking(maxPages, true);
            rankNextPageAvailable = false;
        }

        /// <summary>
        /// Fetches one more page (limit = rankNextPage) only when another page exists and no
        /// ranking request is running.
        /// </summary>
        public void LoadRankingNextPage()
        {
            if (rankNextPageAvailable && !rankBusy)
            {
                StartLoadingRanking(rankNextPage);
            }
        }

        /// <summary>
        /// onGetData is declared before it is assigned so the lambda can call itself. A full page
        /// (10 or more entries) advances rankNextPage and chains the next request while it is
        /// within pageLimit; a shorter page marks the end. For example, from LoadRankClick, full
        /// pages 1 and 2 leave rankNextPage at 3, which is over limit 2, so the list is shown and
        /// page 3 remains available. A failure also ends the chain at OnRankingReady.
        /// </summary>
        void StartLoadingRanking(int pageLimit, bool blockNextPage = false)
        {
            rankBusy = true;
            Debug.LogFormat("ON REQUEST RANK: {0}/{1} : CurrentCount: {2}", rankNextPage, pageLimit, rankData.Count);
            Action<bool, IWebResponse> onGetData = null;
            ShowPopupLoading();
            onGetData = (success, data) =>
            {
                if (success)
                {
                    List<RankingData> responseData = (data as RankingResponse).Data;
                    responseData.ForEach(rdt =>
                    {
                        rankData.Add(rdt);
                    });
                    Debug.LogFormat("ON REQUEST RANK RESULT: {0}/{1} : CurrentCount: {2}", rankNextPage, pageLimit, rankData.Count);
                    if (responseData.Count >= 10)
                    {
                        rankNextPage = rankNextPage + 1;
                        rankNextPageAvailable = !blockNextPage;
                        if (rankNextPage <= pageLimit)
                        {
                            WebServices.Instance.GetRanking(rankNextPage, onGetData);
                            return;
                        }
                    }
                    else
                    {
                        rankNextPageAvailable = false;
                    }
                }
                OnRankingReady();
            };

            WebServices.Instance.GetRanking(rankNextPage, onGetData);
        }

        /// <summary>
        /// Hands over the whole accumulated rankData, then closes the popup and clears rankBusy so
        /// LoadRankingNextPage can run again.
        /// </summary>
        void OnRankingReady()
        {
            userRankingList.AddRankItems(rankData);
            ClosePopupLoading();
            rankBusy = false;
        }

        /// <summary>
        /// Requests the page pagingManager currently shows for the category.
        /// </summary>
        void LoadCategoryClick(string category)
        {
            CurrentMode = ItemViewMode.ONLINE_CATEGORY;
            SetTextTitle(string.Empty);
            WebServices.Instance.GetCategoryModels(category, pagingManager.CurrentPage, OnLoadCategory);
        }

        /// <summary>
        /// On failure the popup is closed and the list stays empty.
        /// </summary>
        void OnLoadCategory(bool success, IWebResponse data)
        {
            if (!success)
            {
                ClosePopupLoading();
                return;
            }
            StartCoroutine(LoadCategoryCoroutine(data));
        }

        /// <summary>
        /// Uploads whose model has no store item are skipped. Each created cell gets a callback
        /// that decrements loadingCount when its load ends. The page count comes from this response
        /// only after every load has finished.
        /// </summary>
        IEnumerator LoadCategoryCoroutine(IWebResponse data)
        {
            GalleryDataResponse response = data as GalleryDataResponse;
            int loadingCount = 0;
            foreach (UploadData uploadData in response.Data)
            {
                StoreItem storeItem = GetStoreItem(uploadData.ModelId);                
                if (storeItem != null)
                {
                    loadingCount++;
                    Action callback = () => { loadingCount--; };
                    GalleryViewItem gvi = GetItem();
                    gvi.Initialize(this, null, uploadData, storeItem, ItemViewMode.ONLINE_CATEGORY, callback);
                    while (loadingCount >= SIMULTANEOUS_DOWNLOADS)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                }
            }
            while(loadingCount > 0)
            {
                yield return new WaitForEndOfFrame();
            }
            ImageLoader.Instance.SaveCache();
            yield return new WaitForEndOfFrame();
            pagingManager.SetNumPages(response.GetNumPages(), false, true);
            ClosePopupLoading();
            FadeItemsIn();
        }
        /// <summary>
        /// If a popup is already open, the callback runs immediately. Otherwise it is passed to
        /// ShowPopupWait, and the returned popup is remembered for ClosePopupLoading.
        /// </summary>
        internal void ShowPopupLoading(Action callback = null)
        {
            Debug.Log("ShowPopupLoading()");
            if(popupLoading != null)
            {
                callback?.Invoke();
                return;
            }
            popupLoading = PopupManager.Instance.ShowPopupWait(callback);
        }

        /// <summary>
        /// Calling this with no popup open does nothing. Clearing the field makes the next
        /// ShowPopupLoading open a fresh popup.
        /// </summary>
        internal void ClosePopupLoading()
        {
            if (popupLoading != null)
            {
                Debug.Log("ClosePopupLoading()");
                popupLoading.ClickClose();
                popupLoading = null;
            }
        }
        
        /// <summary>
        /// The title shows the store name of the model when one is found. The request uses the
        /// current page, which is reset first when resetPages is true.
        /// </summary>
        public void LoadModelList(UploadData uData, bool resetPages)
        {
            CurrentMode = ItemViewMode.ONLINE_MODEL;
            currentModel = uData;
            if (resetPages)
            {
                pagingManager.ResetPages(true);
            }
            ClearItems();
            StoreItem storeItem = GetStoreItem(uData.ModelId);
            if (storeItem != null)
            {
                SetTextTitle(storeItem.iapItemData.name);
            }
            ShowPopupLoading(() =>
            {
                WebServices.Instance.GetModelList(uData.Category, uData.ModelId, pagingManager.CurrentPage, OnLoadModelList);
            });
        }

        void OnLoadModelList(bool success, IWebResponse data)
        {
            if (!success)
            {
                ClosePopupLoading();
                return;
            }
            // Stored in the field so ReloadModelsList and its coroutine can rebuild from it.
            this.response = data as GalleryDataResponse;
            ReloadModelsList();
        }
        
        /// <summary>
        /// Does nothing until a model or user list response has been received.
        /// </summary>
        void ReloadModelsList()
        {
            Debug.LogFormat("#ModelsList: ReloadModelsList() -> Response: {0}", response);
            if (response == null)
            {
                return;
            }
            StartCoroutine(LoadModelsListCoroutine());
        }

        /// <summary>
        /// Passes CurrentMode to each cell, so the same coroutine serves both ONLINE_MODEL and
        /// ONLINE_USER_LIST responses.
        /// </summary>
        IEnumerator LoadModelsListCoroutine()
        {
            int downloadCount = 0;
            ClearItems();
            foreach (UploadData uploadData in response.Data)
            {
                StoreItem storeItem = GetStoreItem(uploadData.ModelId);
                if (storeItem == null)
                {
                    continue;
                }
                downloadCount++;
                Action callback = () => { downloadCount--; };
                GalleryViewItem gvi = GetItem();
                gvi.Initialize(this, null, uploadData, storeItem, CurrentMode, callback);
                while (downloadCount >= SIMULTANEOUS_DOWNLOADS)
                {
                    yield return new WaitForEndOfFrame();
                }
            }
            while (downloadCount > 0)
            {
                yield return new WaitForEndOfFrame();
            }
            ImageLoader.Instance.SaveCache();
            yield return new WaitForEndOfFrame();
            pagingManager.SetNumPages(response.GetNumPages(), false, true);
            ClosePopupLoading();
            FadeItemsIn();
        }

        /// <summary>
        /// Returns from a model list to page 1 of the remembered category.
        /// </summary>
        public void OnBackToCategoryClick()
        {
            ClearItems();
            pagingManager.SetPage(1, false, false);
            LoadCategoryClick(currentCategory);
            CurrentMode = ItemViewMode.ONLINE_CATEGORY;
        }
        

        /// <summary>
        /// Loading starts only in the header's show callback, after the header has been presented.
        /// </summary>
        public void ShowUsersList(UserData userData)
        {   
            usersListHeader.SetData(userData);
            ClearItems();
            usersListHeader.Show(true, true, () =>
            {
                LoadUserPortifolio(userData.PhoneId);
            });
        }

        /// <summary>
        /// The UserData, RankingData and ModelLikeData entry points fill the header from their own
        /// type and then share the phone-id path.
        /// </summary>
        internal void ShowUserPortifolio(RankingData rankingData)
        {            
            usersListHeader.SetData(rankingData);
            ShowUserPortifolio(rankingData.PhoneId);
        }

        internal void ShowUserPortifolio(ModelLikeData likeData)
        {
            usersListHeader.SetData(likeData);
            ShowUserPortifolio(likeData.PhoneId);
        }

        internal void LoadUserPortifolio(UserData userData)
        {
            usersListHeader.SetData(userData);
            ShowUserPortifolio(userData.PhoneId);
        }

        /// <summary>
        /// Hides the ranking list so the user's uploads replace it.
        /// </summary>
        void ShowUserPortifolio(string phoneId)
        {
            Debug.LogFormat("#GalleryView :: ShowUserPortifolio() -> Phone ID: {0}", phoneId);
            userRankingList.Show(false, true);
            LoadUserPortifolio(phoneId);
        }

        /// <summary>
        /// The phone id is remembered so UpdateList can reload this user's page. Setting the mode
        /// shows the users header and hides the top buttons.
        /// </summary>
        public void LoadUserPortifolio(string phoneId)
        {
            ClearItems();
            CurrentMode = ItemViewMode.ONLINE_USER_LIST;
            currentUserPhoneId = phoneId;
            ShowPopupLoading(() =>
            {
                WebServices.Instance.GetUserModels(phoneId, pagingManager.CurrentPage, OnGetUserModels);
            });
        }

        /// <summary>
        /// Shares ReloadModelsList with the model list, through the same response field.
        /// </summary>
        void OnGetUserModels(bool success, IWebResponse data)
        {
            if (!success)
            {
                ClosePopupLoading();
                return;
            }
            this.response = data as GalleryDataResponse;
            ReloadModelsList();
        }


        /// <summary>
        /// Returns to the ranking if that was the category in use, otherwise to page 1 of the
        /// remembered category, and restores the top buttons hidden in user-list mode.
        /// </summary>
        public void ExitUsersList()
        {
            ClearItems();
            pagingManager.SetPage(1, false, false);
            CurrentMode = ItemViewMode.NONE;
            if(currentCategory == CAT_RANKING)
            {
                LoadRankClick();
            }
            else
            {
                pagingManager.SetPage(1, false, true);
                LoadCategoryClick(currentCategory);
            }
            IAPScreen.Instance.ShowHideTopButtons(true, null, true);
        }

        /// <summary>
        /// The scroll list is hidden while an item is fullscreen, and CanChangeCategory refuses
        /// category changes while the fullscreen view is active.
        /// </summary>
        internal void ShowItemFullscreen(Sprite sprite, ItemViewMode viewMode, PortifolioData galleryData, UploadData uploadData)
        {
            viewFullScreen.SetupItem(sprite, viewMode, galleryData, uploadData);
            ShowScrollItems(false);
        }

        internal void ShowScrollItems(bool show)
        {
            itemsScroll.gameObject.SetActive(show);
        }

        internal void ShowSlotSelector(UploadData uploadData, Sprite spt, Action<bool> callbackSave)
        {
            slotSelector.SaveItem(uploadData, spt, OnSlotSelected, callbackSave);
        }

        void OnSlotSelected()
        {

        }

        /// <summary>
        /// The tweens are killed with complete set to true before the text is assigned. Completing
        /// a pending HideTextTitle fade fires its callback that empties the text, so assigning
        /// first would be lost.
        /// </summary>
        void SetTextTitle(string txt)
        {
            txtTitle.DOKill(true);
            txtTitle.text = txt;
            txtTitle.DOFade(1f, 0.5f);
            imgBtnBack.DOKill(true);
            imgBtnBack.DOFade(1f, 0.5f);

            imgBtnBack.DOKill(true);
            imgBtnBack.DOFade(1f, 0.5f);
        }
        /// <summary>
        /// Fades the title and back button out over 0.3 s and empties the text on completion. When
        /// the title is inactive, the alphas are zeroed and the text is cleared immediately.
        /// </summary>
        void HideTextTitle()
        {
            txtTitle.DOKill(true);
            imgBtnBack.DOKill(true);
            TweenCallback cb = () =>
            {
                txtTitle.text = string.Empty;
            };
            if (txtTitle.gameObject.activeInHierarchy)
            {
                txtTitle.DOFade(0f, 0.3f).OnComplete(cb);
                imgBtnBack.DOFade(0f, 0.3f);
            }
            else
            {
                Color color = txtTitle.color;
                color.a = 0;
                txtTitle.color = color;
                color = imgBtnBack.color;
                color.a = 0;
                imgBtnBack.color = color;
                cb.Invoke();
            }
        }

        /// <summary>
        /// Refused while Busy or once the daily upload limit is reached, which shows a message. On
        /// success the caller's callback runs first, then the entry gets the returned upload data
        /// and the database is told about the upload.
        /// </summary>
        public void OnClickUpload(PortifolioData portData, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            ShowPopupLoading();
            bool canUpload = GalleryDatabase.Instance.CanUploadToday();            
            if (!canUpload)
            {
                ClosePopupLoading();
                PopupManager.Instance.ShowOkMessage(StringTable.GetText("cant_upload_title"), StringTable.GetText("cant_upload_daily_limit"));
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                Busy = false;
                callback(success, response);
                if (success)
                {
                    var data = response as UploadToGalleryResponse;
                    portData.uploadData = data.Data;
                    GalleryDatabase.Instance.OnUploadModel(portData.model);
                }
                ClosePopupLoading();
            };


            WebServices.Instance.UploadImage(portData, callbackInternal);
        }

        /// <summary>
        /// Any status other than "Público" is treated as private, so the request enables the
        /// upload. The local status is flipped and saved only on success. This action does not
        /// check or set Busy.
        /// </summary>
        public void OnClickEnable(UploadData uploadData, Action callback)
        {
            ShowPopupLoading();
            var enable = uploadData.GalleryStatus != "Público";
            Action<bool, IWebResponse> callbackInternal = (success, data) => {
                if (success)
                {
                    uploadData.GalleryStatus = enable ? "Público" : "Privado";
                    GalleryDatabase.Instance.SaveDataBase();
                }
                if (callback != null)
                {
                    callback();
                }
                ClosePopupLoading();
            };
            WebServices.Instance.EnableUpload(uploadData.UploadId, enable, callbackInternal);
        }

        /// <summary>
        /// Download, like, user like and highlight share one pattern: refuse while Busy, then clear
        /// Busy before the caller's callback, so that callback may start another action. A refused
        /// call never invokes the callback.
        /// </summary>
        public void OnClickDownload(UploadData uploadData, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                Busy = false;
                callback(success, response);
            };
            WebServices.Instance.DownloadModel(uploadData, callbackInternal);
        }

        public void OnClickLike(UploadData uploadData, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                Busy = false;
                callback(success, response);                
            };
            WebServices.Instance.LikeModel(uploadData, callbackInternal);
        }

        internal void OnClickLikeUser(string phoneId, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                Busy = false;
                callback(success, response);
            };
            WebServices.Instance.LikeUser(phoneId, callbackInternal);
        }


        /// <summary>
        /// Shows the ranking list panel in likes mode for this upload. returnCallback is handed to
        /// the panel.
        /// </summary>
        public void ShowListOfLikes(UploadData uploadData, Action returnCallback)
        {            
            userRankingList.Show(true, true);
            userRankingList.Setup(uploadData, returnCallback);
        }

        /// <summary>
        /// A null upload returns without opening the popup or invoking the callback.
        /// </summary>
        public void GetListOfLikes(UploadData uploadData, int page, Action<bool, IWebResponse> callback)
        {
            if(uploadData == null)
            {
                return;
            }
            ShowPopupLoading();            
            WebServices.Instance.GetLikesList(uploadData, page, callback);
        }

        public void OnHighlightClick(UploadData uploadData, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                Busy = false;
                callback(success, response);
            };
            WebServices.Instance.HightlightModel(uploadData, callbackInternal);
        }

        /// <summary>
        /// On success the upload record is removed from the local database before Busy is cleared
        /// and the caller is notified.
        /// </summary>
        public void OnClickDeleteOnline(UploadData uploadData, Action<bool, IWebResponse> callback)
        {
            if (Busy)
            {
                return;
            }
            Busy = true;
            Action<bool, IWebResponse> callbackInternal = (success, response) =>
            {
                if (success)
                {
                    GalleryDatabase.Instance.RemoveUploadData(uploadData);
                }
                Busy = false;
                callback(success, response);
            };
            WebServices.Instance.DeleteModel(uploadData, callbackInternal);
        }

        internal void UpdateRanking(Action<bool, IWebResponse> callback)
        {
            WebServices.Instance.UpdateRanking(callback);
        }


        /// <summary>
        /// Editor-only shortcut: releasing G while holding Left Ctrl and Left Shift clears the
        /// stored uploads.
        /// </summary>
        private void Update()
        {
            if (Application.isEditor)
            {
                if (Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.LeftShift) && Input.GetKeyUp(KeyCode.G))
                {
                    GalleryDatabase.Instance.ClearUploads();
                }
            }
        }

        public void OnClickEditProfile()
        {
            SoundManager.SfxButton();
            ProfileManager.Instance.Show(true, true);
        }

        public void OnClickBuySlot()
        {
            OnClickBuyWithGems();
        }

        /// <summary>
        /// ReloadPortifolio is called right after the purchase request, not inside its callback, so
        /// the rebuild does not wait for the purchase result.
        /// </summary>
        public void OnClickBuyWithGems()
        {
            GemsManager.Instance.BuyPortifolioSlot((success) =>
            {
            });
            ReloadPortifolio();
        }


        /// <summary>
        /// The portfolio is rebuilt only when a purchase happened. The optional callback gets the
        /// result either way.
        /// </summary>
        public void ShowPopupBuySlot(Action<bool> callback)
        {
            Debug.LogFormat("GalleryView : ShowPopupBuySlot() :: ShowPopup()");
            PopupManager.Instance.ShowPopupBuyPortifolioSlot((didPurchase) =>
            {
                Debug.LogFormat("GalleryView : ShowPopupBuySlot() :: Callback() -> DidPurchase {0} -> callback: {1}", didPurchase, callback);
                if (didPurchase)
                {
                    ReloadPortifolio();                    
                }
                callback?.Invoke(didPurchase);
            });
        }

        /// <summary>
        /// connectionOk runs only when online. Otherwise a message is shown whose OK action
        /// switches the IAP screen to studio mode.
        /// </summary>
        public void CheckInternetConnection(Action connectionOk)
        {
            if (Utils.HasInternetAccess)
            {
                connectionOk();
            }
            else
            {
                string title = StringTable.GetText("popup_no_connection_title");
                string message = StringTable.GetText("popup_no_connection_message");
                PopupManager.Instance.ShowOkMessage(title, message, IAPScreen.Instance.SetModeStudio);
            }
        }
    }
}
