/*
 * Runs the app's top-level screen flow between the in-app store, a paged shelf of save slots and
 * the edit screen, sliding each screen's group of RectTransforms with DOTween while CurrentScreen
 * records the screen being shown. At startup it copies bundled StreamingAssets files into
 * persistent storage. It compares each file against a saved version record and runs at most eight
 * copies at once. Only after that does it initialise the store screen and settings panel. Opening
 * a model fills the shelf slots from the model's save file, and Update pages the shelf by swipe
 * with snapping. Choosing a slot tears the shelf down and enters edit mode through App. Leaving
 * edit mode rebuilds the shelf from the updated save list.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Rallavio;
using static Rallavio.BuildConfig;
using Rallavio.UI;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using Rallavio.UI.SettingsPanel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class UIManager : MonoBehaviour {

    /// <summary>
    /// Screen that the most recent trigger selected. Both the SHELF and EDIT_OUT triggers map to
    /// SHELF.
    /// </summary>
    public enum UIScreen {
        NONE,
        IAP,
        SHELF,
        EDIT
    }

    private static UIManager _instance;

    /// <summary>
    /// These strings are only matched by the switch in UiAnimatorSetTrigger. "IAP" is also read as
    /// a PlayerPrefs key in Update.
    /// </summary>
    private const string TRIGGER_ANIM_NO_SCREEN = "NO_SCREEN";
    private const string TRIGGER_ANIM_IAP = "IAP";
    private const string TRIGGER_ANIM_SHELF = "SHELF";
    private const string TRIGGER_ANIM_EDIT = "EDIT";
    private const string TRIGGER_ANIM_EDIT_OUT = "EDIT_OUT";

    public App app;
    public Animator[] uiAnimators;

    /// <summary>
    /// Each list is one screen group. ShowScreen slides all of its members in or out together.
    /// </summary>
    public List<RectTransform> screenEdit;
    public List<RectTransform> screenShelf;
    public List<RectTransform> screenIAP;

    public IAPScreen iapScreen;

    [SerializeField]
    private HelpPanel helpPanel;

    #region Shelf

    /// <summary>
    /// Holds the slot behind save index i * 16 + j, the same number stored in the slot's id and
    /// used to index App.saveDataList. ShowShelfSlots treats j as a column, with four columns per
    /// shelf page.
    /// </summary>
    UIShelfSlot[,] uiShelfSlots = new UIShelfSlot[FigurmoGlobalSettings.MAX_SHELF_PAGES, 16];

    public UIScreen CurrentScreen { get; private set; }

    public IAPItemData itemData;

    /// <summary>
    /// Looks up the scene's UIManager on first access and caches it. Unity's null check also
    /// re-runs the lookup if the cached object has been destroyed.
    /// </summary>
    public static UIManager Instance {
        get {
            if (_instance == null) {
                _instance = FindObjectOfType<UIManager>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Gates swipe paging, slot clicks and the back button. It becomes true only through
    /// OnShelfScreenReady and is cleared whenever the shelf is left or the purchase page is
    /// reached.
    /// </summary>
    public bool ShelfScreenReady { get; private set; }
    /// <summary>
    /// Recomputed at the end of every SetupShelfSlots run.
    /// </summary>
    public bool HasSaveOnSecondPage { get; private set; }
    #endregion

    /// <summary>
    /// Only tests whether the key exists, so assigning either true or false makes it read false
    /// afterwards. For example, FreshInstall = true stores 1, but HasKey is then true, so the
    /// getter returns false.
    /// </summary>
    public static bool FreshInstall {
        get {
            return !PlayerPrefs.HasKey("FIRST_RUN");
        }
        set {
            PlayerPrefs.SetInt("FIRST_RUN", value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    [SerializeField]
    private Image buttonSettings;

    public ModelDownloader modelDownloader;

    /// <summary>
    /// Lets OnIAPScreenIn run app.Prepare and the gems tutorial check only on the first entry to
    /// the store screen.
    /// </summary>
    private bool isFirstRun = true;

    /// <summary>
    /// Creates three 2x2 placeholder textures, which SetupShelfSlots later fills with the model's
    /// default_0..2 images.
    /// </summary>
    internal void Start() {
        profileManager.Initialize();
        defaultTexures = new Texture2D[3] { new Texture2D(2, 2), new Texture2D(2, 2), new Texture2D(2, 2) };
        StartCoroutine(InitializeCoroutine());
    }

    /// <summary>
    /// The file sync must finish before the store screen initialises, because store content is read
    /// from the persistent copies.
    /// </summary>
    private IEnumerator InitializeCoroutine() {
        yield return new WaitForEndOfFrame();
        yield return StartCoroutine(CheckDefaultFiles());

        iapScreen.Initialize();
        SettingsPanel.Instance.Setup(this);
    }

    /// <summary>
    /// Repeats the Start sequence, so calling it reallocates the placeholder textures and runs the
    /// whole file sync again.
    /// </summary>
    public void MyIntialize() {

        profileManager.Initialize();
        defaultTexures = new Texture2D[3] { new Texture2D(2, 2), new Texture2D(2, 2), new Texture2D(2, 2) };
        StartCoroutine(InitializeCoroutine());
    }

    public void ShowIAPScreen() {
        Debug.Log("# UIManager :: ShowIAPScreen()");
        UiAnimatorSetTrigger(TRIGGER_ANIM_IAP, OnIAPScreenIn);
    }

    /// <summary>
    /// Runs as the callback once the store group has slid in. It caches the slot components if
    /// fewer than the full 16 * MAX_SHELF_PAGES set are held.
    /// </summary>
    private void OnIAPScreenIn() {
        if (shelfSlots == null || shelfSlots.Length < (16 * FigurmoGlobalSettings.MAX_SHELF_PAGES)) {
            shelfSlots = shelfSlotsPrefabParent.GetComponentsInChildren<UIShelfSlot>();
        }

        if (isFirstRun) {
            isFirstRun = false;
            app.Prepare();
            GemsManager.Instance.CheckTutorial();
        }

        iapScreen.SetScreenReady();

    }

    /// <summary>
    /// Maps the trigger to CurrentScreen and then re-tweens all three groups, so exactly one group
    /// slides in. An unknown trigger leaves CurrentScreen unchanged but still re-runs the tweens.
    /// The callback fires only on the shown group, so with NO_SCREEN it never runs.
    /// </summary>
    public void UiAnimatorSetTrigger(string trigger, Action callback = null) {
        switch (trigger) {
            case TRIGGER_ANIM_IAP:
                iapScreen.txtLongLoading.gameObject.SetActive(false);
                iapScreen.txtLongLoadingWait.gameObject.SetActive(false);
                CurrentScreen = UIScreen.IAP;
                break;
            case TRIGGER_ANIM_SHELF:
            case TRIGGER_ANIM_EDIT_OUT:
                CurrentScreen = UIScreen.SHELF;
                break;
            case TRIGGER_ANIM_EDIT:
                CurrentScreen = UIScreen.EDIT;
                break;
            case TRIGGER_ANIM_NO_SCREEN:
                CurrentScreen = UIScreen.NONE;
                break;
        }

        // Only the shelf group is deactivated after hiding. The store and edit groups stay active
        // at their off-screen position.
        ShowScreen(screenIAP, CurrentScreen == UIScreen.IAP, false, callback);
        ShowScreen(screenShelf, CurrentScreen == UIScreen.SHELF, true, callback);
        ShowScreen(screenEdit, CurrentScreen == UIScreen.EDIT, false, callback);
    }

    /// <summary>
    /// Showing slides each member to y = 0 over 1 s after a 0.7 s delay with OutQuad. Hiding slides
    /// to y = -4200 over 0.5 s after a 0.1 s delay with InQuad. Every member is activated first, so
    /// a hidden group stays visible while it slides out.
    /// </summary>
    private void ShowScreen(List<RectTransform> rtList, bool show, bool canDeactivate = false, Action callback = null) {
        float duration = show ? 1f : .5f;
        float delay = show ? 0.7f : 0.1f;
        float pos = show ? 0 : -4200;
        Ease ease = show ? Ease.OutQuad : Ease.InQuad;
        TweenCallback tweenCallback = delegate {
            if (!show && canDeactivate) {
                foreach (RectTransform rt in rtList) { rt.gameObject.SetActive(false); }
            }

            // Clearing the captured callback affects every tween of this call, so the callback
            // runs only once, when the first member finishes.
            if (show && callback != null) { callback(); callback = null; }
        };

        for (int i = 0; i < rtList.Count; i++) {
            rtList[i].gameObject.SetActive(true);
            rtList[i].DOAnchorPosY(pos, duration).SetDelay(delay).SetEase(ease).OnComplete(tweenCallback);
        }
    }

    private void Update() {
        // Debug key combinations: Ctrl+Shift+E deletes all PlayerPrefs, and Ctrl+Shift+P
        // re-enables the welcome tips.
        if (Input.GetKey(KeyCode.LeftShift) && Input.GetKey(KeyCode.LeftControl)) {
            if (Input.GetKeyDown(KeyCode.E)) {
                Debug.LogWarning("WARNING! PLAYER PREFS CLEARED!");
                PlayerPrefs.DeleteAll();
            }
            if (Input.GetKeyDown(KeyCode.P)) {
                Debug.LogWarning("WARNING! WELCOME TIPS ENABLED!");
                Settings.ShowTipsWelcome = true;
            }
        }
		// Swipe paging runs only while the shelf is ready and no popup is busy. The settle code
		// further down runs every frame regardless.
		if (ShelfScreenReady && !PopupManager.Instance.IsBusy)
		{
			if (((Input.GetMouseButton(0) || Input.touchCount > 0)) && ShelfScreenReady && !SettingsPanel.Visible && !GemsManager.Instance.Busy) {
                // A touch takes priority over the mouse position.
                float posX = Input.touchCount > 0 ? Input.GetTouch(0).position.x : Input.mousePosition.x;

                // On the first frame of a press, records the starting page, the shelf offset and
                // the pointer position.
                if (!isDragging) {
                    isDragging = true;

                    startPageIndex = pageIndex;
                    shelfStartDragPosition = shelfSlotParent.anchoredPosition.x;
                    lastPosX = posX;
                }

                float delta = posX - lastPosX;
                dragSpeedX = delta / Time.deltaTime;

                float newPosX = shelfSlotParent.anchoredPosition.x;
                // Scales pointer pixels so that one full screen-width swipe moves the shelf one
                // page. On a 1080 px wide screen, a 108 px move shifts the shelf by 1536 * 108 /
                // 1080 = 153.6 units.
                float finalDeltaX = snappingDistance / Screen.width;

                newPosX += delta * finalDeltaX;
                // Pages extend leftwards, so the offset runs from 0 to -1536 * NumPagesShelfScreen
                // and pageIndex is zero or negative. An offset of -800 gives round(-0.52) = -1.
                newPosX = Mathf.Clamp(newPosX, -snappingDistance * Settings.NumPagesShelfScreen, 0);
                pageIndex = Mathf.Round(newPosX / snappingDistance);

                shelfSlotParent.anchoredPosition = Vector2.right * newPosX;
                lastPosX = posX;

                // Once the shelf has moved more than 10 units from where the drag started, this
                // stays true until the shelf settles. That keeps the shelf buttons hidden and
                // unclickable.
                hasDragged = hasDragged || Mathf.Abs(shelfStartDragPosition - shelfSlotParent.anchoredPosition.x) > 10;
            } else {
                if (isDragging) {
                    isDragging = false;

                    // A release faster than 500 pointer pixels per second moves exactly one page
                    // from where the drag started, whatever the offset. A positive speed (a
                    // rightward flick) goes towards page 0, so starting on -1 and flicking right
                    // gives 0.
                    if (Mathf.Abs(dragSpeedX) > 500) {
                        pageIndex = startPageIndex + (dragSpeedX > 0 ? 1 : -1);
                    }

                    pageIndex = Mathf.Clamp(pageIndex, -Settings.NumPagesShelfScreen, 0);

                    // The slot one page beyond the last regular page is the purchase page. Landing
                    // there disables the shelf and may open the purchase panel, after which
                    // OnClosePopupIapSlots moves back.
                    if (Settings.CanPurchaseShelves && Mathf.Abs(pageIndex) >= Settings.NumPagesShelfScreen) {
                        Debug.LogFormat("<b>### PageIndex: {0} >> Extra: {1} >> Has16: {2} >> Has32: {3} >> CanPurchase {4}</b>",
                            pageIndex, Settings.NumPagesShelfScreen, Settings.HasExtraShelfSlots16, Settings.HasExtraShelfSlots32, Settings.CanPurchaseShelves);
                        ShelfScreenReady = false;
                        // The panel opens only while myflag is set and the PlayerPrefs int under
                        // the "IAP" key is 0.
                        if (myflag)
                        {
                            if (PlayerPrefs.GetInt(TRIGGER_ANIM_IAP) == 0)
                            {
                                IAPMyScript.instance.OpenPanelInstance();
                            }
                        }

                        dragSpeedX = 0;
                    }
                }
            }
        }

		// Eases the shelf toward the snapped page every frame. A factor of 5 * deltaTime closes
		// about 8% of the gap per frame at 60 fps.
		Vector3 newPos = Vector3.right * pageIndex * snappingDistance;
		shelfSlotParent.anchoredPosition = Vector3.Lerp(shelfSlotParent.anchoredPosition, newPos, 5 * Time.deltaTime);

        // Once the shelf is within 50 units of its target, it counts as settled and the buttons
        // may return.
        if (Mathf.Abs(newPos.x - shelfSlotParent.anchoredPosition.x) < 50) {
			hasDragged = false;
		}

		canClickShelfButtons = !hasDragged;

        if (ShelfScreenReady && !SettingsPanel.Visible && !PopupManager.Instance.IsBusy && !GemsManager.Instance.Busy) {
            float newButtonsAlpha = canClickShelfButtons ? 1 : 0;
            // Fades the buttons only when the wanted alpha changes, so a tween is not restarted
            // every frame.
            if (newButtonsAlpha != buttonsAlpha) {
                buttonsAlpha = newButtonsAlpha;
                ShowHideShelfButtons(buttonsAlpha == 1);
            }


        }

    }

    /// <summary>
    /// myflag gates the purchase panel in Update. ShowShelfSlots sets it true at its end, and
    /// BackToIapScreenClick sets it false.
    /// </summary>
    public void myFlagFalse()
    {
        myflag = false;

    }

    public void myFlagTrue()
    {
        myflag = true;

    }

    /// <summary>
    /// Steps back from the purchase page to the last regular page. With NumPagesShelfScreen = 2,
    /// pageIndex -2 becomes max(-1, -2) = -1. startPageIndex is reset too, so a following flick
    /// starts from there.
    /// </summary>
    public void OnClosePopupIapSlots() {
        if (Settings.CanPurchaseShelves) {
            startPageIndex = pageIndex = Mathf.Max(-(Settings.NumPagesShelfScreen - 1), pageIndex);
        }

        // Invoke calls OnShelfScreenReady by its name string, so renaming that method silently
        // breaks this call.
        Invoke("OnShelfScreenReady", .2f);
    }

    public bool isDragging = true;

    private Action onShowScreenCallback;

    public bool myflag=false;

    public RectTransform shelfSlotParent;
    [SerializeField]
    private GameObject shelfSlotsPrefabParent;

    public float pageIndex;
    public float startPageIndex;
    /// <summary>
    /// Width of one shelf page in shelfSlotParent's anchored units, used for both snapping and page
    /// rounding.
    /// </summary>
    const float snappingDistance = 1536;
    public float shelfStartDragPosition;
    float buttonsAlpha = 0;
    bool hasDragged = false;
    bool canClickShelfButtons = false;
    UIShelfSlot[] shelfSlots;

    [SerializeField, Space(10)]
    private Image buttonBack;

    public float lastPosX;
    public float dragSpeedX;

    /// <summary>
    /// Fades the back and settings button images over 0.3 s, after an optional delay.
    /// </summary>
    void ShowHideShelfButtons(bool show, float delay = 0) {
        buttonBack.DOFade(show ? 1 : 0, .3f).SetDelay(delay);
        buttonSettings.DOFade(show ? 1 : 0, .3f).SetDelay(delay);
    }

    private Texture2D[] defaultTexures;

    /// <summary>
    /// In the editor, lists every StreamingAssets file in the root and its immediate subfolders,
    /// keyed by relative path, and writes file_list.txt. On a device it reads that list instead. It
    /// then copies new or changed entries into persistent data.
    /// </summary>
    private IEnumerator CheckDefaultFiles() {
        string fileListName = "file_list.txt";
        Dictionary<string, FileVersion> buildFiles = new Dictionary<string, FileVersion>();

        if (Application.isEditor) {

            var folders = new List<string>(Directory.GetDirectories(Application.streamingAssetsPath));
            folders.Add(Application.streamingAssetsPath);

            for (int k = 0; k < folders.Count; k++) {
                var files = Directory.GetFiles(folders[k]);
                for (int i = 0; i < files.Length; i++) {
                    var filePath = files[i];
                    // Unity .meta files, macOS DS_Store files and text files, including the list
                    // itself, are left out of the list.
                    if (filePath.EndsWith(".meta") || (filePath.Contains("DS_Store")) || filePath.EndsWith(".txt")) continue;

                    var fileInfo = new FileInfo(filePath);
                    // The +1 drops the separator after the root, so
                    // ".../StreamingAssets/models/a.rallavio" becomes "models/a.rallavio".
                    // Backslashes are then normalised to forward slashes.
                    var relativePath = filePath.Substring(Application.streamingAssetsPath.Length + 1);
                    relativePath = relativePath.Replace("\\\\", "/").Replace("\\", "/");

                    buildFiles.Add(relativePath, new FileVersion(fileInfo.CreationTimeUtc.Ticks, AppConfig.VersionCode));
                }
            }

            string jsonFileList = JsonHelper.Serialize(buildFiles);

            File.WriteAllText(Application.streamingAssetsPath + "/" + fileListName, jsonFileList);
        }
        else {
            Debug.Log(FileUtils.StreamingAssetsPathWWW + fileListName);
            var wwwList = new WWW(FileUtils.StreamingAssetsPathWWW + fileListName);
            yield return wwwList;
            yield return new WaitForSeconds(0.1f);
            buildFiles = JsonHelper.Deserialize<Dictionary<string, FileVersion>>(wwwList.text);
            wwwList.Dispose();
        }

        //Create missing folders in persistent data path
        foreach (string fileName in buildFiles.Keys) {
            // Only the first folder level is created, which matches the one-level scan above.
            if (fileName.Contains("/")) {
                var path = FileUtils.PersistentDataPathFS + fileName.Substring(0, fileName.IndexOf("/"));
                if (!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
            }
        }

        LoadingLogo.SetFill(0);
        if (FreshInstall) {
            iapScreen.txtLongLoadingWait.gameObject.SetActive(true);
            FreshInstall = false;
        }

        if (PlayerPrefs.GetInt("start") == 0) {
            PlayerPrefs.SetInt("start", 1);
            iapScreen.txtLongLoading.gameObject.SetActive(true);
        }

        List<string> buildFilesList = new List<string>(buildFiles.Keys);

        simultaneousFiles = 0;

        // Records which build copy each persistent file came from. An unreadable record is logged
        // and replaced by an empty one, which makes every file count as newer.
        string workingFilesInfoPath = FileUtils.PersistentDataPathFS + "/versionControl_v2.txt";
        Dictionary<string, FileVersion> workingFilesInfo = null;

        if (File.Exists(workingFilesInfoPath)) {
            try {
                workingFilesInfo = JsonHelper.Deserialize<Dictionary<string, FileVersion>>(File.ReadAllText(workingFilesInfoPath));
            }
            catch (Exception ex) {
                Debug.Log(ex.Message);
            }
        }
        if (workingFilesInfo == null) { workingFilesInfo = new Dictionary<string, FileVersion>(); }

        for (int i = 0; i < buildFilesList.Count; i++) {
            // Throttles the copying to eight files at once. The started coroutines raise
            // simultaneousFiles before their first yield, so the count is current when the loop
            // continues.
            while (simultaneousFiles >= 8) {
                yield return new WaitForEndOfFrame();
            }

            var fileName = buildFilesList[i];
            var buildFilePath = FileUtils.StreamingAssetsPathWWW + fileName;
            var workingFilePath = FileUtils.PersistentDataPathFS + fileName;

            var buildFileIsNewer = true;

            //Check if working file exists in main file list
            if (workingFilesInfo.ContainsKey(fileName)) {
                FileVersion workingFileInfo = workingFilesInfo[fileName]; //working creation time
                FileVersion buildFileInfo = buildFiles[fileName]; //build creation time
                // A file without a record keeps the default of true. A file with a record counts
                // as newer when the build's timestamp is later or its build ID differs.
                buildFileIsNewer = (buildFileInfo.creationTime > workingFileInfo.creationTime) || !(workingFileInfo.buildID == buildFileInfo.buildID);
            }

            // The record is updated before the copy finishes, and it is written to disk before the
            // final wait for the copies.
            workingFilesInfo[fileName] = buildFiles[fileName].Clone();

            // Existing files are only refreshed when newer, while missing files are always copied.
            if (File.Exists(workingFilePath)) {
                if (buildFileIsNewer) {
                    StartCoroutine(CheckExistingDefaultFile(fileName, buildFilePath, workingFilePath));
                }
            }
            else {
                StartCoroutine(CopyDefaultFile(fileName, buildFilePath, workingFilePath));
            }

            // Check persistentDataPath files version
            if (fileName.Contains(".rallavio")) {
                var serial = fileName.Replace(".rallavio", string.Empty);
                if (FileUtils.GetModelVersion(serial) < 1) {
                    FileUtils.SetModelVersion(serial, 1);
                }
            }
        }

        File.WriteAllText(workingFilesInfoPath, JsonHelper.Serialize(workingFilesInfo));

        // Waits until every started copy has finished, so InitializeCoroutine continues only once
        // all persistent files are in place.
        while (simultaneousFiles >= 1) {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Existing .png and .sav files are never overwritten. Model files (.rallavio, or .json names
    /// containing '-') are replaced only while their recorded model version is at most 1. All other
    /// files are replaced unconditionally. The counter is raised and lowered even when nothing is
    /// copied.
    /// </summary>
    private IEnumerator CheckExistingDefaultFile(string fileName, string sourceFilePath, string targetFilePath) {

        simultaneousFiles++;
        yield return null;

        if (!fileName.EndsWith(".png") && !fileName.EndsWith(".sav")) {
            var isModelFile = fileName.EndsWith(".rallavio") || (fileName.Contains("-") && fileName.EndsWith(".json"));
            if (isModelFile) {
                // Strips the last extension, so "ab-12.json" gives "ab-12".
                var mSerial = fileName.Substring(0, fileName.LastIndexOf("."));
                if (FileUtils.GetModelVersion(mSerial) <= 1) {
                    yield return StartCoroutine(CopyFile(sourceFilePath, targetFilePath));
                }
            }
            else {
                yield return StartCoroutine(CopyFile(sourceFilePath, targetFilePath));
            }

            yield return new WaitForEndOfFrame();
        }

        simultaneousFiles--;
    }

    public int simultaneousFiles = 0;

    public IEnumerator CopyDefaultFile(string fileName, string sourceFilePath, string targetFilePath) {
        simultaneousFiles++;
        yield return StartCoroutine(CopyFile(sourceFilePath, targetFilePath));
        simultaneousFiles--;
    }

    /// <summary>
    /// Deletes the target before the read completes, then writes whatever bytes the WWW request
    /// returned.
    /// </summary>
    public IEnumerator CopyFile(string sourceFilePath, string targetFilePath) {
        if (File.Exists(targetFilePath)) { File.Delete(targetFilePath); }
        var sourceFileRequest = new WWW(sourceFilePath);
        yield return sourceFileRequest;
        yield return new WaitForEndOfFrame();

        File.WriteAllBytes(targetFilePath, sourceFileRequest.bytes);

        sourceFileRequest.Dispose();
        sourceFileRequest = null;
    }

    /// <summary>
    /// Leaves App.saveDataList null when the file is missing or empty, which makes LoadSlotsData
    /// build the default list.
    /// </summary>
    private void LoadSavedSlots(string pathSlotsFileStream) {
        if (File.Exists(pathSlotsFileStream)) {
            var data = File.ReadAllText(pathSlotsFileStream);
            if (!string.IsNullOrEmpty(data)) {
                App.saveDataList = JsonHelper.Deserialize<List<SlotSaveData>>(data);
            } else {
                App.saveDataList = null;
                Debug.LogError("***** ERROR LOADING SLOTS SAVE DATA: " + data + " ==> " + pathSlotsFileStream);
            }
        }
        else {
            App.saveDataList = null;
            Debug.LogWarning("***** WARNING! SLOTS SAVE DATA FILE DOESNT EXIST ==> " + pathSlotsFileStream);
        }
    }

    /// <summary>
    /// Needs at least 16 * MAX_SHELF_PAGES UIShelfSlot children under the prefab parent. It
    /// reparents them in index order and gives each its id and click handler.
    /// </summary>
    public void CreateShelfSlot() {
        if (shelfSlots == null || shelfSlots.Length < (16 * FigurmoGlobalSettings.MAX_SHELF_PAGES)) {
            shelfSlots = shelfSlotsPrefabParent.GetComponentsInChildren<UIShelfSlot>();
            Debug.Log("INIT SHELF SLOTS: " + shelfSlots.Length);
            
        }

        for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES; i++) {
            for (int j = 0; j < 16; j++)
            {
                UIShelfSlot slot = shelfSlots[(i * 16) + j];

                slot.transform.SetParent(shelfSlotParent);
                slot.transform.localScale = Vector3.one;

                slot.id = (i * 16) + j;
                slot.onClick = OnShelfSlotClick;
                uiShelfSlots[i, j] = slot;
            }
        }
    }

    /// <summary>
    /// Loads each default_k.png for the model into the shared textures, taking the persistent copy
    /// first and the StreamingAssets copy second. It then initialises the requested slot range from
    /// App.saveDataList and waits for every slot. A missing image leaves that texture unchanged.
    /// </summary>
    IEnumerator SetupShelfSlots(string modelSerial, int imin = 0, int imax = 4, int jmin = 0, int jmax = 16) {
        yield return new WaitForEndOfFrame();
        if (defaultTexures == null) {
            defaultTexures = new Texture2D[3];
            for (int k = 0; k < 3; k++) {
                defaultTexures[k] = new Texture2D(0, 0, FileUtils.GetRallavioTextureFormat(), false);
            }
        }

        for (int k = 0; k < 3; k++) {
            string defaultImagePath = string.Format("{0}/default_{1}.png", itemData.model, k);

            var pdPath = FileUtils.PersistentDataPathWWW + defaultImagePath;
            var saPath = FileUtils.StreamingAssetsPathWWW + defaultImagePath;

            var pdFileExists = File.Exists(FileUtils.PersistentDataPathFS + defaultImagePath);
            var saFileExists = File.Exists(FileUtils.StreamingAssetsPathFS + defaultImagePath);
            var defaultFilePath = pdFileExists ? pdPath : saPath;

            if (pdFileExists || saFileExists) {
                var defaultImageHandler = new DownloadHandlerBuffer();
                UnityWebRequest defaultImageWebRequest = UnityWebRequestTexture.GetTexture(defaultFilePath, true);
                defaultImageWebRequest.downloadHandler = defaultImageHandler;
                defaultImageWebRequest.disposeDownloadHandlerOnDispose = true;
                
                yield return defaultImageWebRequest.Send();
                defaultTexures[k].LoadImage(defaultImageHandler.data);
                defaultTexures[k].name = defaultImagePath;
                defaultImageWebRequest.Dispose();
            }
        }
        var slots = new List<UIShelfSlot>();
        for (int i = imin; i < imax; i++)
        {
            for (int j = jmin; j < jmax; j++) {
                var slot = uiShelfSlots[i, j];
                var saveData = App.saveDataList[(i * 16) + j];
                slot.userSave = saveData;
                StartCoroutine(slot.Init(modelSerial, saveData, defaultTexures));
                slots.Add(slot);
            }
        }

        bool slotsReady = false;
        // Polls once per frame until every initialised slot reports IsReady.
        while (!slotsReady) {
            slotsReady = true;
            for (int i = 0; i < slots.Count; i++) {
                slotsReady = slotsReady && slots[i].IsReady;
            }

            yield return new WaitForEndOfFrame();
        }

        HasSaveOnSecondPage = false;
        for (int i = 0; i < App.saveDataList.Count; i++) {
            var column = i % 16;
            var saveData = App.saveDataList[i];
            // Counts as a second-page save when a non-empty image sits in columns 4-7 of a 16-slot
            // row, or in columns 12-15 when the extra 32-slot purchase is owned.
            if ((column >= 4 && column < 8) || (column >= 12 && Settings.HasExtraShelfSlots32)) {
                if (!string.IsNullOrEmpty(saveData.image)) {
                    HasSaveOnSecondPage = true;
                }
            }
        }
    }

    /// <summary>
    /// Fades in only the four columns of the current page. With pageIndex -1, firstVisibleColumn is
    /// 4, so columns 4-7 fade in, staggered by 0.05 s per step of i + j. Every other slot is shown
    /// at once.
    /// </summary>
    private IEnumerator ShowShelfSlots(float delay = 0) {
        yield return null;
        shelfSlotParent.parent.gameObject.SetActive(true);
        int firstVisibleColumn = (int)Mathf.Abs(pageIndex * 4);
        for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES; i++) {
            for (int j = 0; j < 16; j++) {
                var index = (i * 16) + j;
                UIShelfSlot slot = shelfSlots[index];
                if (j >= firstVisibleColumn && j < (firstVisibleColumn + 4)) {
                    slot.FadeIn(delay + ((i + j) * 0.05f));
                }
                else {
                    slot.Show(true);
                }
            }
        }
        ShowHideShelfButtons(true, delay + .3f);
        // Input stays blocked until the fade-in delay has passed.
        yield return new WaitForSeconds(delay + .7f);

        myflag = true;
        OnShelfScreenReady();
    }

    /// <summary>
    /// Waits for the fade-out duration of the last visible slot plus 0.1 s before unloading the
    /// slots and deactivating the shelf.
    /// </summary>
    private IEnumerator HideShelfSlots(bool animate = true) {
        int firstVisibleColumn = (int)Mathf.Abs(pageIndex * 4);
        float duration = 0;
        for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES; i++) {
            for (int j = 0; j < 16; j++) {
                var index = (i * 16) + j;
                UIShelfSlot slot = shelfSlots[index];
                if (animate) {
                    if (j >= firstVisibleColumn && j < (firstVisibleColumn + 4)) {
                        duration = slot.FadeOut();
                    }
                    else {
                        slot.Show(false);
                    }
                }
                else {
                    slot.Show(false);
                }
            }
        }

        yield return new WaitForSeconds(duration + .1f);
        UnloadShelfSlots();
        yield return Resources.UnloadUnusedAssets();
        shelfSlotParent.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shrinks the shared default textures to 0x0 rather than destroying them, so SetupShelfSlots
    /// can reload into the same objects.
    /// </summary>
    private void UnloadShelfSlots() {
        if (defaultTexures != null) {
            for (int i = 0; i < defaultTexures.Length; i++) {
                defaultTexures[i].Resize(0, 0);
            }
        }

        for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES; i++) {
            for (int j = 0; j < 16; j++) {
                var index = (i * 16) + j;
                shelfSlots[index].Unload();
            }
        }
    }

    private void OnShelfSlotClick(UIShelfSlot shelfSlot) {
        if (!ShelfScreenReady || SettingsPanel.Visible) {
            return;
        }
        SoundManager.ShelfSlotClick();
        StartCoroutine(EShelfSlotClick(shelfSlot));
    }

    /// <summary>
    /// Clears ShelfScreenReady first so further clicks and swipes are ignored. The editor works on
    /// a Clone of the slot's save entry. exitCallback routes the editor's exit back to
    /// ExitEditMode.
    /// </summary>
    private IEnumerator EShelfSlotClick(UIShelfSlot shelfSlot) {
        ShelfScreenReady = false;
        GemsManager.Instance.Show(false);
        ShowHideShelfButtons(false, .4f);
        yield return StartCoroutine(shelfSlot.FadeOutImage());

        yield return StartCoroutine(HideShelfSlots(true));

        PopupLoading popupLoading = PopupManager.Instance.ShowPopupLoading(null);

        yield return new WaitForSeconds(1);
        Resources.UnloadUnusedAssets();

        yield return new WaitForEndOfFrame();

        App.currentSaveSlotIndex = shelfSlot.id;
        App.CurrentSaveData = App.saveDataList[shelfSlot.id].Clone();
        yield return app.Initialize();
        app.exitCallback = ExitEditMode;

        yield return new WaitForEndOfFrame();
        popupLoading.ClickClose();

        yield return new WaitForSeconds(1);
        UiAnimatorSetTrigger(TRIGGER_ANIM_EDIT, null);
        yield return new WaitForSeconds(1.5f);
        
        // A first edit opens the help panel after an extra 0.5 s, and later edits show the welcome
        // tips instead.
        if (Settings.FirstEdit) {
            yield return new WaitForSeconds(.5f);
            helpPanel.ShowHideHelp();
        } else {
            PopupManager.Instance.ShowWelcomeTips();
        }
    }

    public void BackToIapScreenClick() {
        if (!canClickShelfButtons || !ShelfScreenReady) {
            return;
        }

        StartCoroutine(BackToIapScreenCoroutine());
        // Clearing myflag stops the shelf's purchase page from opening the panel while leaving.
        myflag = false;
    }

    /// <summary>
    /// Slides every screen out and waits until the loading popup calls back. It then reorganises
    /// the store items and slides the store screen in. The shelf slots are unloaded a second later,
    /// after the popup is closed.
    /// </summary>
    private IEnumerator BackToIapScreenCoroutine() {
        GemsManager.Instance.Show(false);
        bool wait = true;
        var popup = PopupManager.Instance.ShowPopupLoading(() => { wait = false; });

        UiAnimatorSetTrigger(TRIGGER_ANIM_NO_SCREEN, () => { });

        // Wait for loading for sure
        while (wait) {
            yield return new WaitForEndOfFrame();
        }

        iapScreen.ResetContainerPosition();
        yield return iapScreen.OrganizeItems();

        SoundManager.ShelfBackClick();
        SoundManager.Instance.StopModelBGM();

        Settings.IsPreview = false;

        UiAnimatorSetTrigger(TRIGGER_ANIM_IAP, OnIAPScreenIn);

        ShelfScreenReady = false;
        popup.ClickClose();

        yield return new WaitForSeconds(1f);
        UnloadShelfSlots();

    }

    public void ToggleSettings() {
        SettingsPanel.Instance.Toggle();
        SoundManager.SfxButton();
    }

    public void OnHideSettings() {
        ShowHideShelfButtons(true);
    }

    /// <summary>
    /// Sets up the shelf for a model. The steps run in this order: the save list loads before
    /// App.StartApp and slot creation, slot init waits for the model's background music, and the
    /// store screen is unloaded only after the shelf is visible.
    /// </summary>
    public IEnumerator SetupShelfScreen(IAPItemData itemData) {

        this.itemData = itemData;


        Settings.ForceSDSettings = itemData.IsDefault;
        shelfSlotParent.parent.gameObject.SetActive(true);

        yield return StartCoroutine(HideShelfSlots(false));
        ShowHideShelfButtons(false);
        UiAnimatorSetTrigger(TRIGGER_ANIM_SHELF, null);

        PopupLoading popupLoading = PopupManager.Instance.ShowPopupLoading(null);

        yield return new WaitForSeconds(0.5f);
        App.itemData = itemData;

        LoadSlotsData();

        yield return new WaitForEndOfFrame();
        // Reads the model's JSON through FileUtils.JSONFilePathFS before App.StartApp receives it.
        string jsonDataPath = FileUtils.JSONFilePathFS(itemData.model, true);
        string strJson = File.ReadAllText(jsonDataPath);

        App.StartApp(strJson);
        CreateShelfSlot();

        RectTransform rt = shelfSlotParent.transform as RectTransform;
        rt.anchoredPosition = Vector2.zero;
        pageIndex = 0;

        yield return new WaitForEndOfFrame();
        // SET BGM
        var serial = itemData.model.Replace("-2d", string.Empty);
        if (FileUtils.HasBGMFile(serial)) {
            var bgmPath = FileUtils.BGMPathWWW(serial);
            var bgmWebRequest = new UnityWebRequest(bgmPath);
            var bgmDownloadHandler = new DownloadHandlerAudioClip(bgmPath, AudioType.MPEG);
            bgmWebRequest.downloadHandler = bgmDownloadHandler;
            bgmWebRequest.disposeDownloadHandlerOnDispose = true;

            yield return bgmWebRequest.Send();
            // The clip plays only when the request reports no error and yields a clip, which is
            // named after the last URL segment.
            if (string.IsNullOrEmpty(bgmWebRequest.error)) {
                AudioClip clip = bgmDownloadHandler.audioClip;
                var url = bgmWebRequest.url;
                if (clip != null) {
                    clip.name = url.Substring(url.LastIndexOf("/") + 1);
                    SoundManager.Instance.PlayModelBGM(clip);
                }
            }
            bgmWebRequest.Dispose();
            bgmWebRequest = null;
        }

        yield return new WaitForEndOfFrame();
        yield return StartCoroutine(SetupShelfSlots(itemData.model));

        yield return new WaitForEndOfFrame();
        popupLoading.ClickClose();

        yield return new WaitForSeconds(.5f);
        yield return StartCoroutine(ShowShelfSlots());
        ShowHideShelfButtons(true);
        GemsManager.Instance.Show(true);

        iapScreen.Unload();
    }

    /// <summary>
    /// Falls back to 16 * MAX_SHELF_PAGES default entries, each with a default background, when the
    /// save file is missing or empty, and writes them back at once.
    /// </summary>
    private void LoadSlotsData() {

        var pathSlotsFileStream = FileUtils.SaveFilePathFS(itemData.model);
        LoadSavedSlots(pathSlotsFileStream);
        if (App.saveDataList == null || App.saveDataList.Count == 0) {
            App.saveDataList = new List<SlotSaveData>();
            for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES; i++) {
                for (int j = 0; j < 16; j++) {
                    var data = new SlotSaveData();
                    data.SetupDefaultBackground();
                    App.saveDataList.Add(data);
                }
            }

            string jsonSlotsData = JsonHelper.Serialize(App.saveDataList);
            File.WriteAllText(FileUtils.SaveFileSavePath(itemData.model), jsonSlotsData);
        }
    }

    /// <summary>
    /// Also reached by name through Invoke in OnClosePopupIapSlots.
    /// </summary>
    public void OnShelfScreenReady() {
        ShelfScreenReady = true;
    }

    internal void ExitEditMode() {
        StartCoroutine(ExitEditScreen());
    }

    [SerializeField]
    private ProfileManager profileManager;

    /// <summary>
    /// Sets both buttons to alpha 0 so the shelf's fade-in starts them from invisible. It then
    /// unloads the editor and rebuilds every slot from the current save list. A reward-video offer
    /// appears only when ads are on and a video is available.
    /// </summary>
    private IEnumerator ExitEditScreen() {
        buttonBack.color = new Color(1, 1, 1, 0);
        buttonSettings.color = new Color(1, 1, 1, 0);
        UiAnimatorSetTrigger(TRIGGER_ANIM_EDIT_OUT, null);

        yield return new WaitForSeconds(1);
        app.Unload();
        System.GC.Collect();

        yield return new WaitForSeconds(.2f);
        yield return StartCoroutine(SetupShelfSlots(itemData.model));

        yield return StartCoroutine(ShowShelfSlots());

        if (Settings.IsPlayingWithAds && Rallavio.Ads.AdsManager.Instance.HasMetVideoRequirements() && Rallavio.Ads.AdsManager.Instance.RewardBasedVideoAvailable()) {
            PopupManager.Instance.ShowPopupRewardVideo(OnConfirmRewardVideo, OnCloseRewardPopup);
        }

        GemsManager.Instance.ShowVideoTrigger();
    }

    internal void OnConfirmRewardVideo() {
        Rallavio.Ads.AdsManager.Instance.PlayRewardBasedVideo(OnWatchAdvertising);
    }

    internal void OnCloseRewardPopup() {

    }

    /// <summary>
    /// Adds the reward under the ads sub-item. The callback animates the gem count and shows the
    /// reward popup whatever the success flag says.
    /// </summary>
    private void OnWatchAdvertising(int amount) {
        GemsManager.Instance.AddGems(amount, GemsManager.ITEM_GEMS, GemsManager.SUB_ITEM_ADS, (bool success) => {
            GemsManager.Instance.AnimateGemsValue();
            PopupManager.Instance.ShowPopupRewardGem(amount);
        });
    }

    /// <summary>
    /// Jumps straight to page 0 instead of easing there as Update does.
    /// </summary>
    private void ResetShelfScreenPosition() {

        pageIndex = 0;
        shelfSlotParent.anchoredPosition = Vector2.zero;
    }

    public void DownloadModel(StoreItem storeItem) {
        modelDownloader.StartDownload(storeItem, OnDownloadModel);
    }

    public void OnDownloadModel(bool success, IAPItemData itemData) {
        // On a failed download, or while the store screen is not ready, nothing is refreshed.
        if (success && iapScreen.Ready)
        {
            iapScreen.OrganizeItems(false);
        }
        
    }
}
