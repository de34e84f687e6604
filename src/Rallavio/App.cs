/*
 * Drives the model editing screen: it loads a model's game data and UI sprite bundle, builds part
 * images, part menus (TMenu), pattern tabs and a grid of 50 color buttons, and keeps a RAM frame
 * buffer cycling through frames. StartApp must fill gameData, and itemData and CurrentSaveData
 * must be set, before Initialize runs InitializeCoroutine; that coroutine calls CreateButtonSEL
 * before SetupParts because part setup indexes the color buttons. User input flows through
 * Tmenu_OnClick or TmenuBG_OnClick (pick a part), ITab_OnClick (pick a pattern tab) and
 * EChangeColor or ColorGradeUpdate (pick a color), which write into CurrentSaveData and refresh
 * the color markers. RamBufferWrite keeps writing frames while the running flag is set, and Unload
 * clears that flag together with the pooled UI objects and the asset bundle.
 */
using Rallavio.Ads;
using Rallavio.UI.Popups;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 0649

namespace Rallavio
{
	/// <summary>
	/// Besides the editor, it holds static state shared across sessions: the current item, the
	/// parsed game data, every save slot and the index of the slot being edited.
	/// </summary>
	public class App : MonoBehaviour
	{
		/// <summary>
		/// Item being edited; its model field selects the file paths, the antialiasing level and
		/// the store item used throughout this class.
		/// </summary>
		public static IAPItemData itemData;
		/// <summary>
		/// Path returned by FileUtils.RallavioFilePathFS for the current model, recomputed on every
		/// InitializeCoroutine run.
		/// </summary>
		public static string rallavioPathFS;

		// Controllers -----------------------------------
		[Header("Controllers")]
		public AppFilterControl filterControl;
		public AppBloomControl bloomControl;
		public AppShareControl shareControl;
		public AppScreenshotControl screenshotControl;
		public AppPictureBackgroundControl picBackgroundControl;

		// Live Input Controls -----------------------------------
		[Header("Live Input Controls")]
		public Text liveScaleText;
		public Slider liveScaleSlider;
		public InputField inputLivePositionX, inputLivePositionY;
		/// <summary>
		/// Set by UpdateLiveScaleSlider and read by UpdateLiveScale to map the 0..1 slider onto a
		/// scale range around the active part's scaleAdjust.
		/// </summary>
		float liveScaleMinimum, liveScaleRange;

		// 2d / 3d sprites -----------------------------------
		[Header("2D/3D Sprites")]
		public Sprite sptRallavioBox2d;
		public Sprite sptRallavioBox3d, sptFrameScreenshot2d, sptFrameScreenshot3d;
		public Color colorOverlay2d, colorOverlay3d;

		// Frame Screenshot -----------------------------------
		[Header("Frame Screenshot")]
		public Image imgRallavioBox;
		public Image imgFrameScreenshot;
		public Image imgFrameScreenshotBottom, imgFrameScreenshotTop;
		public Animator[] globalPanel;
		public GameObject partsParent;

		// TMenus -----------------------------------
		[Header("TMenu")]
		public GameObject tMenusParent;
		public TMenu tMenuPrefab;
		public RectTransform btnTMenuScreenshot;
		public TMenuEffectButton btnTMenuFilter, btnTMenuBloom;
		public Image imgGradientFilter;

		// Tabs -----------------------------------
		[Header("Tabs")]
		public GameObject tabsParent;
		public TabItem tabPrefab;

		// Color Buttons -----------------------------------
		[Header("Color Buttons")]
		public GameObject colorButtonsParent;
		public ColorButton colorButtonPrefab;

		// Scrolls -----------------------------------
		[Header("Scrolls")]
		public ScrollRect scrollViewColors;
		public ScrollRect scrollViewFilters, scrollViewBloom;

		// Auto Toggle Slider -----------------------------------
		[Header("Auto Toggle Slider")]
		public Slider autoToggleSlider;
		public Image autoToggleButton;
		public Sprite autoToggleSpriteOn, autoToggleSpriteOff;

		public Action exitCallback;

		// Color Control -----------------------------------
		[Header("Color Control")]
		[SerializeField] RectTransform palletContent;
		[SerializeField] Slider colorGradeSlider;
		[SerializeField] Image colorSliderLocker;
		[SerializeField] Text uiColorPalletNum;
		[SerializeField] GameObject ColorPallet_BG, ColorAdjust_BG;
		[SerializeField] Image palletModeButton;
		[SerializeField] Sprite[] uiPalletModeButtons;
		[SerializeField] internal Animator poofAnimPrefab;

		// Background -----------------------------------
		[Header("Background")]
		[SerializeField] internal Sprite[] backgroundSprites;
		[SerializeField] internal Image backgroundBloom, backgroundOverlay;
		/// <summary>
		/// Slider value of the background menu, kept apart from part sliders because the background
		/// has no PartImage to hold it; SetupParts loads it from the save data and TmenuBG_OnClick
		/// restores it to the grade slider.
		/// </summary>
		internal float bgSliderValue = 4;
		/// <summary>
		/// Last overlay index applied by SetBackgroundOverlay; -1 until the first call, and
		/// InitializeCoroutine reapplies it once the picture background has started.
		/// </summary>
		int currentBG = -1;

		// Background -----------------------------------
		[SerializeField] internal Image backgroundOverlay2;
		[SerializeField] internal Image backgroundColor, backgroundBox, backgroundBoxExt, backgroundFrame;

		// Panels -----------------------------------
		[Header("Panels")]
		[SerializeField] internal GameObject savePanel;
		[SerializeField] internal GameObject capturePanel;
		[SerializeField] internal GameObject previewButton;
		[SerializeField] internal GameObject helpButton;


		// Runtime -----------------------------------
		public static List<SlotSaveData> saveDataList = new List<SlotSaveData>();
		public static GameData gameData;
		public static int currentSaveSlotIndex;
		/// <summary>
		/// Fetched from this GameObject during InitializeCoroutine, so it stays null until the
		/// first Initialize.
		/// </summary>
		RamBufferRTC ramBuffer;
		/// <summary>
		/// Frame written next by RamBufferWrite; playback keeps it in 0..14 and preview mode pins
		/// it to 7.
		/// </summary>
		public int currentFrame;
		/// <summary>
		/// Step added to currentFrame on each write while playing: +1 or -1, reversed at either
		/// end.
		/// </summary>
		int frameDirection;
		/// <summary>
		/// PartImage children of partsParent in hierarchy order, gathered once and reused; the
		/// first partCount entries are bound to parts and the rest are hidden.
		/// </summary>
		List<PartImage> partImages;
		/// <summary>
		/// Number of partImages entries bound in SetupParts, which RamBuffer_ApplyFrame uses as its
		/// loop bound.
		/// </summary>
		int partCount;
		Sprite[] uiSprites;
		internal Part activePart;
		internal TMenu activeTMenu;
		bool isPlaying;
		/// <summary>
		/// Part with partLink 1 and part with partToggle 1 from the last SetupParts run; slave
		/// parts are wired to these.
		/// </summary>
		Part masterPart, masterTogglePart;
		internal bool isFullscreen;
		/// <summary>
		/// Loop flag for RamBufferWrite; setting it false in Unload lets the coroutine leave its
		/// loop, and a true value blocks a second copy of the loop from starting.
		/// </summary>
		bool running;
		/// <summary>
		/// Holds only the non-background parts that received a PartImage in SetupParts, so the
		/// background part must never be looked up here.
		/// </summary>
		internal Dictionary<Part, PartImage> partsMap = new Dictionary<Part, PartImage>();
		/// <summary>
		/// Sprites of the loaded UI asset bundle by name; on duplicate names the first one loaded
		/// is kept.
		/// </summary>
		Dictionary<string, Sprite> uiSpritesTable = new Dictionary<string, Sprite>();
		AssetBundle assetBundle;
		List<TabItem> rightTabItems = new List<TabItem>();
		internal List<ColorButton> colorButtonItems = new List<ColorButton>();
		List<TMenu> tMenus = new List<TMenu>();
		WaitForEndOfFrame waitForEndOfFrame = new WaitForEndOfFrame();
		WaitForSeconds waitForOneSecond = new WaitForSeconds(1f);
		List<Part> slaveParts = new List<Part>();
		List<Part> slaveToggleParts = new List<Part>();
		public bool hasPurchase;
		public static App instance;
		public TMenu currentTMenu;
		[SerializeField] SpriteTransformMimicker scrollButtonsMask;
		/// <summary>
		/// Name of the part from the previous ColorGradeUpdate call, used to report painting only
		/// on repeated updates of the same part.
		/// </summary>
		string previousPartName = string.Empty;
		public enum ScreenMode
		{
			COLOR, FILTER, BLOOM,
		}

		public static bool IsRunning
		{
			get;
			private set;
		}

		public static SlotSaveData CurrentSaveData
		{
			get;
			set;
		}

		/// <summary>
		/// Tears down one editing session so that Initialize can build the next. The slave lists
		/// must be cleared here because SetupParts only appends to them, and destroying the tmenus,
		/// tabs and color buttons empties the pools that SetupParts, ActivatePart and
		/// CreateButtonSEL refill.
		/// </summary>
		public void Unload()
		{
			if (Settings.IsPlayingWithAds) {
				AdsManager.Instance.OnFinishEditoModel();
			}

			new List<PartImage>(partsMap.Values)
				.ForEach(pi => pi.Reset());
			slaveParts.Clear();
			slaveToggleParts.Clear();

			ramBuffer.Unload();
			tMenuPrefab.RetrieveSelection(true);
			tMenus.ForEach(tmenu => Destroy(tmenu.gameObject));
			tMenus.Clear();
			rightTabItems.ForEach(tabItem => Destroy(tabItem.gameObject));
			rightTabItems.Clear();
			colorButtonItems.ForEach(colorButton => Destroy(colorButton.gameObject));
			colorButtonItems.Clear();
			// Ends the RamBufferWrite loop at its next check; without this a later Initialize
			// would find running still true and its new RamBufferWrite would exit at once.
			running = false;

			uiSpritesTable.Clear();
			if (assetBundle != null) {
				// Unload(true) also unloads the sprites loaded from the bundle, which is why
				// uiSpritesTable is cleared just before.
				assetBundle.Unload(true);
				assetBundle = null;
				Resources.UnloadUnusedAssets();
			}

			AnimatorGlobalPanelSetBool("GlobalZoomOut", false);
			AnimatorGlobalPanelSetBool("GlobalZoomIn", true);

			filterControl.SetFilter(string.Empty, false, false);
			bloomControl.Disable();

			scrollButtonsMask.gameObject.SetActive(false);

			AdsManager.Instance.ShowBanner(false);

			IsRunning = false;
		}
		/// <summary>
		/// Applies one animator bool to every global panel so they move together.
		/// </summary>
		void AnimatorGlobalPanelSetBool(string name, bool val)
		{
			for (int i = 0; i < globalPanel.Length; i++) {
				globalPanel[i].SetBool(name, val);
			}
		}
		/// <summary>
		/// PrepareControls runs one second later, so instance stays unset until then.
		/// </summary>
		public void Prepare()
		{
			Invoke("PrepareControls", 1f);
		}

		void PrepareControls()
		{
			filterControl.Setup();
			bloomControl.Setup();

			screenshotControl.Initialize();
			picBackgroundControl.Initialize();

			instance = this;
		}

		/// <summary>
		/// Only parses the JSON into the static gameData; it must run before Initialize, which
		/// reads gameData.numFrames, parts and pallets.
		/// </summary>
		public static void StartApp(string jsonTextData)
		{
			gameData = JsonHelper.Deserialize<GameData>(jsonTextData);
		}

		/// <summary>
		/// Tweens the background images to the color over 0.3 seconds only while no picture
		/// background is active, but passes the color to the picture background control in both
		/// cases.
		/// </summary>
		void SetBGColor(Color c)
		{
			if (!picBackgroundControl.isActive) {
				backgroundBox.DOColor(c, 0.3f);
				backgroundBoxExt.DOColor(c, 0.3f);
				backgroundColor.DOColor(c, 0.3f);
				backgroundOverlay2.DOColor(c, 0.3f);
			}
			picBackgroundControl.SetColor(c);
		}

		/// <summary>
		/// Returns the coroutine so that callers can yield on it until setup has finished.
		/// </summary>
		public Coroutine Initialize()
		{
			return StartCoroutine(InitializeCoroutine());
		}

		/// <summary>
		/// Builds the whole editing state in a fixed order: sprites before menus, color buttons
		/// before parts, parts before toggle and slave wiring, and tmenus before the pallet and
		/// markers. Changing that order leaves lookups such as colorButtonItems[index] or
		/// uiSpritesTable[name] without data.
		/// </summary>
		IEnumerator InitializeCoroutine()
		{
			IsRunning = true;

			scrollViewColors.content.anchoredPosition = Vector2.zero;
			scrollViewFilters.content.anchoredPosition = Vector2.zero;
			scrollViewBloom.content.anchoredPosition = Vector2.zero;

			// Waits until assets left over from a previous session are freed before the new bundle
			// loads.
			yield return Resources.UnloadUnusedAssets();

			SetColorSelectMode();
			colorSliderLocker.gameObject.SetActive(false);

			QualitySettings.antiAliasing = FileUtils.GetAntialiasing(itemData.model);

			screenshotControl.ShowHideBlackFrame(false, false);

			rallavioPathFS = FileUtils.RallavioFilePathFS(itemData.model, true);
			ramBuffer = GetComponent<RamBufferRTC>();

			// The UI sprite table has to be filled before menus, tabs and buttons are built from
			// it.
			yield return StartCoroutine(LoadUIAssetBundle());

			ramBuffer.Init(gameData, gameData.numFrames, 1, 2048);

			// Adds the handler only when none is attached, so calling Initialize again on the same
			// buffer does not apply each frame twice.
			if (ramBuffer.ApplyFrame == null) {
				ramBuffer.ApplyFrame += RamBuffer_ApplyFrame;
			}

			// Creates the 50 color buttons that SetupParts and SetupTMenu index through saved
			// button indices.
			CreateButtonSEL();

			SetupParts();
			SetupToggleParts();
			SetupSlaveParts();

			ToggleParts(CurrentSaveData.showMaster);

			SetupTMenu();

			UpdatePalletMode(false);
			UpdatePallet();

			UpdateMarkers();

			// SetupParts set currentFrame to 0 and direction to +1; these values override that, so
			// once playback starts the first step goes from frame 1 to 0 and then turns upward.
			ramBuffer.Play();
			currentFrame = 1;
			frameDirection = -1;
			StartCoroutine(RamBufferWrite());

			UpdateLiveScaleSlider();

			string slotName = string.Empty;
			if (!string.IsNullOrEmpty(CurrentSaveData.slotName)) {
				slotName = CurrentSaveData.slotName;
			}
			GetComponent<PreviewPanel>().Initialize(slotName);

			savePanel.gameObject.SetActive(false);
			previewButton.gameObject.SetActive(true);

			backgroundFrame.transform.SetAsFirstSibling();

			// FIX BACKGROUND HEIGHT
			RectTransform rt = backgroundBox.transform as RectTransform;
			// Height-to-width ratio of the screen. Example: on a 1080x1920 screen the ratio is
			// about 1.778, 1536 x 1.778 - 2048 is about 682.7, and the box height becomes 2048 +
			// 341.3 = 2389.3; when the ratio is 4:3 the difference is 0 and the height stays 2048.
			float aRatio = (float)Screen.height / Screen.width;
			float screenDiff = (1536f * aRatio) - 2048f;
			rt.SetSize(new Vector2(rt.rect.size.x, 2048 + (screenDiff / 2)));

			RectTransform rtTmenuParent = (tMenusParent.transform as RectTransform);
			rtTmenuParent.anchoredPosition = Vector2.zero;

			// After SetupTMenu, activeTMenu is tMenus[0], the menu with the lowest uiOrder, so the
			// initial selection and live scale values come from that part.
			tMenus[0].RetrieveSelection(false);

			UpdateRightTabSelection();

			RamBufferStart();

			if (!BuildConfig.UseLD) {
				float intensity = CurrentSaveData.filterIntensity;
				// The saved intensity is used only when it lies in 0.1..1 and a filter name is
				// saved; otherwise it falls back to 1, so a saved 0.05 loads as 1.
				if (intensity < 0.1f || intensity > 1f
				    || string.IsNullOrEmpty(CurrentSaveData.filterName)) {
					intensity = 1f;
				}
				filterControl.SetFilterIntensity(intensity);
				filterControl.SetFilter(CurrentSaveData.filterName, false, true);

				bloomControl.LoadConfig();
			}

			// ICONS / SPRITES -----------------------------------
			if (Settings.IsPreview && Settings.Use2DInterface) {
				imgRallavioBox.sprite = sptRallavioBox2d;
				imgFrameScreenshot.sprite = sptFrameScreenshot2d;
				imgFrameScreenshotBottom.color = imgFrameScreenshotTop.color = colorOverlay2d;
			} else {
				imgRallavioBox.sprite = sptRallavioBox3d;
				imgFrameScreenshot.sprite = sptFrameScreenshot3d;
				imgFrameScreenshotBottom.color = imgFrameScreenshotTop.color = colorOverlay3d;
			}

			// ADS -----------------------------------
			if (Settings.IsPlayingWithAds) {
				AdsManager.Instance.RequestBanner();
				AdsManager.Instance.ShowBanner(true);
				AdsManager.Instance.OnStartEditModel();
			}

			// The saved background index is applied first; this call reapplies it once the picture
			// background state is known, because the overlays are hidden while a picture
			// background is active.
			picBackgroundControl.OnStart(CurrentSaveData.bgImg, CurrentSaveData.bgImgOrientation);
			SetBackgroundOverlay(currentBG);
			// Assumes the saved data has a slider value for the active part's name; a background
			// part gets the value that SetupParts stored.
			colorGradeSlider.value = CurrentSaveData.GetSliderValue(activeTMenu.part.name);
		}

		/// <summary>
		/// Loads the model's UI asset bundle asynchronously and indexes its sprites by name; a
		/// duplicate name logs a warning and keeps the first sprite.
		/// </summary>
		IEnumerator LoadUIAssetBundle()
		{
			string uiFilePath = FileUtils.UIFilePathFS(itemData.model, true);
			AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(uiFilePath);
			yield return request;

			uiSpritesTable = new Dictionary<string, Sprite>();
			assetBundle = request.assetBundle;
			uiSprites = assetBundle.LoadAllAssets<Sprite>();
			for (int i = 0; i < uiSprites.Length; i++) {
				if (!uiSpritesTable.ContainsKey(uiSprites[i].name)) {
					uiSpritesTable.Add(uiSprites[i].name, uiSprites[i]);
				} else {
					Debug.LogWarning("Duplicated UI Sprite " + uiSprites[i].name);
				}
			}

			// Preview mode shows the off sprite from the start, and RamBufferStart does not switch
			// it to on in preview.
			if (Settings.IsPreview) {
				UpdateAutoToggleButtonSprite(autoToggleSpriteOff);
			}
		}

		/// <summary>
		/// Binds game-data parts to pooled PartImages and creates their menus. A background part
		/// gets only a TMenu with its saved overlay, color and slider; other parts with tabs take
		/// the next PartImage (index i) and load tab, color button, color and slider from the save
		/// data. Link and toggle roles are collected here for SetupToggleParts and SetupSlaveParts,
		/// and the menus and images are sorted at the end.
		/// </summary>
		void SetupParts()
		{
			int i = 0;
			partCount = 0;
			currentFrame = 0;
			frameDirection = 1;
			partsMap = new Dictionary<Part, PartImage>();

			if (partImages == null) {
				partImages = new List<PartImage>(partsParent.GetComponentsInChildren<PartImage>());
			}

			foreach (string partKey in gameData.parts.Keys) {
				Part part = gameData.parts[partKey];
				if (part.IsBackground) {
					// The prefab is switched on only while it is cloned and switched off again
					// after, so the clones start active while the template stays hidden.
					tMenuPrefab.gameObject.SetActive(true);
					TMenu tmenu = Instantiate(tMenuPrefab);
					tmenu.transform.SetParent(tMenusParent.transform);
					tmenu.transform.localScale = Vector3.one;
					tmenu.transform.SetAsLastSibling();
					if (!uiSpritesTable.ContainsKey(part.tMenu)) {
						Debug.LogErrorFormat("MISSING TMENU BG SPRITE: Part: <b>{0}</b>, TMenu: <b>{1}</b>", part.name, part.tMenu);
					}
					tmenu.Init(part, uiSpritesTable.ContainsKey(part.tMenu) ? uiSpritesTable[part.tMenu] : null);
					tMenuPrefab.gameObject.SetActive(false);
					tMenus.Add(tmenu);
					tmenu.OnClick += TmenuBG_OnClick;
					int tabIndex = CurrentSaveData.backgroundIndex;
					part.activeTabIndex = tabIndex;
					SetBackgroundOverlay(tabIndex);
					Color color = CurrentSaveData.GetColor(part.name);
					SetBGColor(color);
					bgSliderValue = CurrentSaveData.GetSliderValue(part.name);
					// Assumes the saved button index is within the 50 buttons built by
					// CreateButtonSEL.
					ColorButton colorButton = colorButtonItems[CurrentSaveData.GetButtonIndex(part.name)];
					tmenu.SetColor(color, colorButton);
				} else if (part.tabs.Count > 0) {
					Tab tab = part.tabs[0];
					// Since && binds before ||, a part is skipped when its first tab has no base
					// image, or when that image is exactly "tmp_Nada." and the part's width and
					// height are both 0; skipped parts get no PartImage, menu or link role.
					if (string.IsNullOrEmpty(tab.image.partBaseImage) ||
					    tab.image.partBaseImage == "tmp_Nada." && part.imageWidth == 0 && part.imageHeight == 0) {
						continue;
					}
					// Parts map to PartImages in dictionary iteration order, so partImages[i] is
					// the i-th part that was not skipped.
					partImages[i].Init(part);
					partsMap.Add(part, partImages[i]);
					part.activeTabIndex = CurrentSaveData.GetTabID(part.name);
					int colorIndex = CurrentSaveData.GetButtonIndex(part.name);
					ColorButton colorButton = colorButtonItems[colorIndex];
					partImages[i].SetColor(CurrentSaveData.GetColor(part.name), colorButton);
					partImages[i].sliderValue = CurrentSaveData.GetSliderValue(part.name);
					if (part.HasTMenu) {
						tMenuPrefab.gameObject.SetActive(true);
						TMenu tmenu = Instantiate(tMenuPrefab);
						tmenu.transform.SetParent(tMenusParent.transform);
						tmenu.transform.localScale = Vector3.one;
						// Placed at its uiOrder for now; SortTMenu reorders all menus once the
						// loop ends.
						tmenu.transform.SetSiblingIndex(part.uiOrder);

						if (!uiSpritesTable.ContainsKey(part.tMenu)) {
							Debug.LogErrorFormat("MISSING TMENU SPRITE: Part: <b>{0}</b>, TMenu: <b>{1}</b>", part.name, part.tMenu);
							tmenu.Init(part, null);
						} else {
							tmenu.Init(part, uiSpritesTable[part.tMenu]);
						}

						tmenu.SetColor(partImages[i].GetTargetColor(), null);
						tMenuPrefab.gameObject.SetActive(false);
						tMenus.Add(tmenu);
						tmenu.OnClick += Tmenu_OnClick;

						// A partLink 2 part keeps its menu hidden, so it can only change through
						// its linked master.
						if (part.partLink == 2) {
							tmenu.gameObject.SetActive(false);
						}
					}

					// partLink 1 marks the master and 2 a slave; a later master overwrites an
					// earlier one, so at most one is kept.
					if (part.partLink == 1) {
						masterPart = part;
					} else if (part.partLink == 2) {
						slaveParts.Add(part);
					}
					if (part.partToggle == 1) {
						masterTogglePart = part;
					} else if (part.partToggle == 2) {
						slaveToggleParts.Add(part);
					}
					partCount++;
					i++;
				}
			}

			// Hides unused pool entries; e.g., with 12 pooled images and 9 bound parts, entries
			// 9..11 are switched off.
			for (int j = i; j < partImages.Count; j++) {
				partImages[j].gameObject.SetActive(false);
			}
			SortTMenu();
			SortParts();
		}

		/// <summary>
		/// Gives every slave toggle part the master toggle image and the full list of slave images.
		/// It needs masterTogglePart to be in partsMap whenever slave toggle parts exist; slaves
		/// missing from the map are logged and skipped.
		/// </summary>
		void SetupToggleParts()
		{
			List<PartImage> slavePartsImageList = new List<PartImage>();
			for (int i = 0; i < slaveToggleParts.Count; i++) {
				Part slavePart = slaveToggleParts[i];

				if (partsMap.ContainsKey(slavePart)) {
					slavePartsImageList.Add(partsMap[slavePart]);
				} else {
					Debug.LogErrorFormat("Part not found in [<i>partsMap</i>] keys >> {0}", slavePart.name);
				}
			}

			for (int i = 0; i < slaveToggleParts.Count; i++) {
				Part toggleSlavePart = slaveToggleParts[i];
				
				if (partsMap.ContainsKey(toggleSlavePart)) {
					partsMap[slaveToggleParts[i]].InitToggle(partsMap[masterTogglePart], slavePartsImageList);
				} else {
					Debug.LogErrorFormat("Part not found in [<i>partsMap</i>] keys >> {0}", toggleSlavePart.name);
				}
			}
		}

		/// <summary>
		/// For each slave part, dVar 1 ties its random display to the master image, and a positive
		/// sequence starts a sequence with sVar1; masterPart must be in partsMap when dVar is 1.
		/// </summary>
		void SetupSlaveParts()
		{
			for (int i = 0; i < slaveParts.Count; i++) {
				if (slaveParts[i].dVar == 1) {
					partsMap[slaveParts[i]].InitRandomDisplay(partsMap[masterPart]);
				}

				if (slaveParts[i].sequence > 0) {
					partsMap[slaveParts[i]].InitSequence(slaveParts[i].sequence, slaveParts[i].sVar1);
					Debug.LogFormat("@@@ SLAVE PART SEQUENCE ==> Sequence: {0} || SVar1: {1}",
						slaveParts[i].sequence, slaveParts[i].sVar1);
				}
			}
		}

		/// <summary>
		/// Orders menus by ascending uiOrder, so smaller values end up first in tMenus and in the
		/// hierarchy.
		/// </summary>
		int TMenuSortingFunction(TMenu t1, TMenu t2)
		{
			return t1.part.uiOrder - t2.part.uiOrder;
		}

		/// <summary>
		/// Re-adds every part image as last sibling in ascending sortOrder, so a part with a higher
		/// sortOrder is drawn after, and above, a lower one.
		/// </summary>
		void SortParts()
		{
			List<Part> partKeys = new List<Part>();
			foreach (Part part in partsMap.Keys) {
				partKeys.Add(part);
			}

			partKeys.Sort(PartsSortingFunction);

			foreach (Part part in partKeys) {
				partsMap[part].gameObject.transform.SetAsLastSibling();
			}
		}

		int PartsSortingFunction(Part p1, Part p2)
		{
			return p1.sortOrder.CompareTo(p2.sortOrder);
		}

		/// <summary>
		/// Walks the menus backwards so that the loop ends with tMenus[0] as activeTMenu and
		/// activePart. For each menu it rebuilds tabs and buttons, restores the saved button and,
		/// for non-background parts, the slider, gloss alpha and LiveTools binding.
		/// </summary>
		void SetupTMenu()
		{
			for (int i = tMenus.Count - 1; i >= 0; i--) {
				activeTMenu = tMenus[i];
				ActivatePart(activeTMenu.part, false);
				ActivateButtonSelection(activeTMenu.part);
				int tabIndex = CurrentSaveData.GetTabID(activeTMenu.part.name);
				ColorButton colorButton = colorButtonItems[CurrentSaveData.GetButtonIndex(activeTMenu.part.name)];
				activeTMenu.colorButton = colorButton;

				if (!activePart.IsBackground) {
					if (!partsMap.ContainsKey(activeTMenu.part)) {
						Debug.LogErrorFormat("KEY MISSING ON partsMap: {0}", activeTMenu.part);
					}
					// The grade slider is reused as scratch per menu; a background menu keeps
					// whatever value the previous step left, which UpdateTMenuData then records.
					colorGradeSlider.value = partsMap[activeTMenu.part].sliderValue;
					partsMap[tMenus[i].part].ColorButton = colorButton;
					partsMap[tMenus[i].part].SetGlossAlpha(activePart.tabs[tabIndex].image.glossAlpha);
				}
				activeTMenu.SetColor(colorButton.GetColor(), colorButton);
				UpdateTMenuData(colorButton.GetColor(), colorButton, colorGradeSlider.value);
				if (!activeTMenu.part.IsBackground) {
					LiveTools.Instance.SetPart(activeTMenu.part, partsMap[activeTMenu.part]);
				}
			}
		}

		/// <summary>
		/// Sorts menus by uiOrder, then moves the filter, bloom and screenshot buttons after them
		/// so they stay at the end of the row.
		/// </summary>
		void SortTMenu()
		{
			tMenus.Sort(TMenuSortingFunction);
			for (int i = 0; i < tMenus.Count; i++) {
				tMenus[i].transform.SetAsLastSibling();
			}

			btnTMenuFilter.transform.SetAsLastSibling();
			btnTMenuBloom.transform.SetAsLastSibling();
			btnTMenuScreenshot.SetAsLastSibling();

			btnTMenuFilter.gameObject.SetActive(!BuildConfig.UseLD);
			btnTMenuBloom.gameObject.SetActive(!BuildConfig.UseLD);
		}

		/// <summary>
		/// Runs the exit callback at most once, since it is cleared right after it runs.
		/// </summary>
		internal void Exit()
		{
			if (exitCallback != null) {
				exitCallback();
				exitCallback = null;
			}
		}

		/// <summary>
		/// Plays a tinted poof over the active part's image; only valid for non-background parts,
		/// as it reads partsMap.
		/// </summary>
		public void PlayPoof(Color color)
		{
			Transform anchor = poofAnimPrefab.transform.parent;
			anchor.position = partsMap[activeTMenu.part].transform.position;

			float poofScaleFactor = 7f;
			Vector2 poofScreen = new Vector2(1108f, 808f);
			Vector2 mySize = new Vector2(activeTMenu.part.sizeX, activeTMenu.part.sizeY);
			// Scales the anchor by the part size relative to 1108x808, times 7; e.g., a 554x404
			// part gives 0.5 x 7 = 3.5 on both axes.
			anchor.localScale = new Vector3(mySize.x / poofScreen.x, mySize.y / poofScreen.y, 1) * poofScaleFactor;

			RectTransform rtPoofAnim = poofAnimPrefab.transform.parent as RectTransform;
			// Clones the poof's parent, not the animator itself, then copies the parent's rect
			// settings so the clone sits exactly where the template does.
			GameObject anim = Instantiate(rtPoofAnim.gameObject);
			anim.SetActive(true);
			PoofAnimation pa = anim.GetComponent<PoofAnimation>();

			// CLONE PARENT TRANSFORM
			RectTransform rtAnim = anim.transform as RectTransform;
			RectTransform parentRT = rtPoofAnim;
			rtAnim.SetParent(rtPoofAnim.parent);
			rtAnim.anchoredPosition = rtPoofAnim.anchoredPosition;
			rtAnim.localScale = rtPoofAnim.localScale;
			rtAnim.anchoredPosition = parentRT.anchoredPosition;
			rtAnim.offsetMax = parentRT.offsetMax;
			rtAnim.offsetMin = parentRT.offsetMin;
			rtAnim.anchorMax = parentRT.anchorMax;
			rtAnim.anchorMin = parentRT.anchorMin;
			// The effect always plays at 0.55 alpha, whatever alpha the button color has.
			color.a = 0.55f;
			pa.Play(color);
		}

		void ShowPopupHelpPreview()
		{
			StartCoroutine(PreviewHelpCoroutine());
		}

		/// <summary>
		/// With internet access it first waits until the IAP panel is closed, then locks the
		/// preview controls, shows the help popup for four seconds, closes it and unlocks.
		/// </summary>
		IEnumerator PreviewHelpCoroutine()
		{
			if (Utils.HasInternetAccess) {
				while (IAPMyScript.instance.IAPEnalbe) {
					yield return null;
				}
			}

			// show preview tip from help panel
			GetComponent<PreviewPanel>().lockControls = true;
			yield return new WaitForSeconds(1f);
			TipWelcome tip = PopupManager.Instance.ShowPreviewHelpPopup();
			yield return new WaitForSeconds(4f);
			tip.ClickClose();
			GetComponent<PreviewPanel>().lockControls = false;
		}

		// CANVAS FLOW DECISIONS ----------------------------------------------------------

		public void PreviewClick()
		{
			// deselect tmenu
			if (currentTMenu != null)
				currentTMenu.myTagTrue();

			// Toggles between editing and fullscreen preview; entering pauses playback and shows
			// the capture panel after one second, leaving resumes playback and shows the help
			// button after two seconds.
			SoundManager.EditPreviewClick();

			isFullscreen = !isFullscreen;
			if (isFullscreen) {

				// The interstitial and purchase panel appear only without the IAP flag, with
				// internet, and not on the first fullscreen entry, because FullscreenFirst is set
				// to 1 only after this check.
				if (PlayerPrefs.GetInt("IAP") == 0) {
					if (Utils.HasInternetAccess) {
						if (PlayerPrefs.GetInt("FullscreenFirst") == 1) {
							AdsManager.Instance.showInterstitial();
							IAPMyScript.instance.OpenPanel();
						}
					}
				}

				PlayerPrefs.SetInt("FullscreenFirst", 1);

				// CHECK IF MODEL NEEDS HELP AT PREVIEW MODE
				if (!Settings.IsPreview) {
					if (Settings.ModelPreviewCount == 0) {
						Invoke("ShowPopupHelpPreview", 2f);
					}
					Settings.ModelPreviewCount++;
				}
			}

			if (isFullscreen) {
				RamBufferPause();
			} else {
				RamBufferStart();
			}

			GetComponent<PreviewPanel>().isEditBox = !isFullscreen;

			AnimatorGlobalPanelSetBool("GlobalZoomOut", isFullscreen);
			AnimatorGlobalPanelSetBool("GlobalZoomIn", !isFullscreen);

			if (isFullscreen) {
				Invoke("ShowHideCapturePanel", 1f);
			} else {
				GetComponent<PreviewPanel>().ZoomOut(false);
				StartCoroutine(ShowHideHelpButton(!isFullscreen));
				ShowHideCapturePanel();
			}

			ShowGradientBar(!isFullscreen, isFullscreen ? 0 : 1f);
		}

		/// <summary>
		/// Invoked by name through Invoke, so renaming it breaks the delayed call in PreviewClick.
		/// </summary>
		private void ShowHideCapturePanel()
		{
			capturePanel.SetActive(isFullscreen);
		}

		/// <summary>
		/// Hiding happens at once, while showing waits two seconds; a hide that starts during that
		/// wait does not cancel a pending show.
		/// </summary>
		IEnumerator ShowHideHelpButton(bool show)
		{
			if (!show) {
				helpButton.SetActive(false);
			}
			yield return new WaitForSeconds(2f);
			if (show) {
				helpButton.SetActive(true);
			}
		}

		/// <summary>
		/// Stores the current slot into saveDataList at currentSaveSlotIndex, which must already
		/// exist in the list, and then rewrites the whole list as JSON to the model's save path.
		/// </summary>
		public void SaveSlotsData()
		{
			if (CurrentSaveData != null) {
				saveDataList[currentSaveSlotIndex] = CurrentSaveData;
				Debug.LogFormat("SAVE DATA :: Serial: <b>{0}</b>, Slot: <b>{1}</b>",
								itemData.model, currentSaveSlotIndex);
			}

			string json = JsonHelper.Serialize(saveDataList);
			string savePath = FileUtils.SaveFileSavePath(itemData.model);
			File.WriteAllText(savePath, json);
		}

		/// <summary>
		/// Uses the same gating as PreviewClick: the ad and IAP panel show only without a purchase
		/// and IAP flag, with internet, and not on the first save; the slot image is then saved by
		/// the screenshot control.
		/// </summary>
		public void SaveSlot()
		{
			int world = PlayerPrefs.GetInt("IAP");
			if (!hasPurchase) {
				if (world == 0) {
					if (Utils.HasInternetAccess) {
						if (PlayerPrefs.GetInt("SaveFirst") == 1) {
							AdsManager.Instance.showInterstitial();
							IAPMyScript.instance.OpenPanel();
						}
					}
				}
			}

			PlayerPrefs.SetInt("SaveFirst", 1);
			StartCoroutine(screenshotControl.SaveSlotImage());
		}

		/// <summary>
		/// Only closes the editor through the exit callback after the discard popup confirms.
		/// </summary>
		public void DeleteSlot()
		{
			PopupManager.Instance.ShowDiscardPopup(DeleteSlotProceed);
		}

		public void DeleteSlotProceed()
		{
			Exit();
		}

		/// <summary>
		/// Undoes ShowSaveMode: zooms back in, resumes playback, hides the save panel and brings
		/// back the preview and help buttons.
		/// </summary>
		public void HideSaveMode()
		{
			GetComponent<PreviewPanel>().ZoomOut(false);
			GetComponent<PreviewPanel>().FadeFrameScreenshot(0.5f);

			RamBufferStart();

			AnimatorGlobalPanelSetBool("GlobalZoomOut", false);
			AnimatorGlobalPanelSetBool("GlobalZoomIn", true);

			savePanel.SetActive(false);
			previewButton.SetActive(true);

			GetComponent<PreviewPanel>().isEditBox = true;

			StartCoroutine(ShowHideHelpButton(true));
			ShowGradientBar(true, 1);
		}

		/// <summary>
		/// Enters save mode: deselects the menu, zooms out, pauses playback, hides the preview and
		/// help buttons and the ad banner; the save buttons appear only once ShowSaveModeButtons is
		/// called.
		/// </summary>
		public void ShowSaveMode()
		{
			// deselect tmenu
			if (currentTMenu != null) {
				currentTMenu.myTagTrue();
			}

			SoundManager.EditSaveClick();

			GetComponent<PreviewPanel>().ZoomOut(true);

			RamBufferPause();

			AnimatorGlobalPanelSetBool("GlobalZoomOut", true);
			AnimatorGlobalPanelSetBool("GlobalZoomIn", false);
			previewButton.SetActive(false);

			GetComponent<PreviewPanel>().isEditBox = false;

			StartCoroutine(ShowHideHelpButton(false));
			ShowGradientBar(false, 0);

			AdsManager.Instance.ShowBanner(false);
		}

		public void ShowSaveModeButtons()
		{
			savePanel.SetActive(true);
		}

		public void ShowCapturePopup()
		{
			PopupManager.Instance.ShowCapturePopup(this);
		}

		// CONTROLS ------------------------------------------------------------------

		// top right switch
		public void AutoToggle()
		{
			SoundManager.EditAutoRotateClick();

			if (Settings.IsPreview) {
				//OPEN IAP MENU, show buy model
				ShowPopupBuyModel();
			} else {
				if (isPlaying) {
					RamBufferPause();
				} else {
					RamBufferStart();
				}
			}
		}

		public void AutoToggleOff()
		{
			Debug.Log("AUTO OFF");
			if (isPlaying) {
				RamBufferPause();
			}
		}

		/// <summary>
		/// Only sets the flag read by RamBufferWrite; the buffer itself keeps running. In preview
		/// the button keeps its off sprite.
		/// </summary>
		public void RamBufferStart()
		{
			isPlaying = true;
			if (!Settings.IsPreview) {
				UpdateAutoToggleButtonSprite(autoToggleSpriteOn);
			}
		}

		public void RamBufferPause()
		{
			isPlaying = false;
			UpdateAutoToggleButtonSprite(autoToggleSpriteOff);
		}

		/// <summary>
		/// Pairs texture i with partImages[i] for the first partCount images, skipping null entries
		/// on either side; without part images it resets currentFrame to 0.
		/// </summary>
		void RamBuffer_ApplyFrame(Texture2D[] texArray)
		{
			if (partImages != null) {
				for (int i = 0; i < partCount; i++) {
					if (partImages[i] != null && texArray[i] != null) {
						partImages[i].ApplyFrame(texArray[i], currentFrame);
					}
				}
			} else {
				currentFrame = 0;
			}
		}

		/// <summary>
		/// Writes a frame whenever the buffer can take one. While playing, the frame moves one step
		/// per write and bounces between 0 and 14 with a one-second pause at each end; in preview
		/// it is pinned to 7 and playback stops. Example: frame 14 with direction +1 becomes 15, is
		/// clamped to 14, the direction flips to -1, and the coroutine waits one second.
		/// </summary>
		IEnumerator RamBufferWrite()
		{
			if (!running) {
				running = true;
				while (running) {
					while (!ramBuffer.CanWrite() && running) {
						yield return waitForEndOfFrame;
					}
					if (running) {
						ramBuffer.WriteFrame(currentFrame);
						if (isPlaying) {
							if (Settings.IsPreview) {
								currentFrame = 7;
								autoToggleSlider.value = 7;
								isPlaying = false;
							} else {
								currentFrame += frameDirection;
								if (currentFrame >= 15) {
									currentFrame = 14;
									frameDirection = -1;
									yield return waitForOneSecond;
								} else if (currentFrame < 0) {
									currentFrame = 0;
									frameDirection = 1;
									yield return waitForOneSecond;
								}
								// Copied into a local so the tween targets the frame computed in
								// this step.
								float sliderTargetValue = currentFrame;
								if (isPlaying) {
									DOTween.To(() => autoToggleSlider.value, x => autoToggleSlider.value = x, sliderTargetValue, 0.07142857f)
										.SetEase(Ease.Linear);
								}
							}
						} else {
							// When paused the loop still writes the current frame on each pass, so
							// slider moves through ModelSlideLeftRight are shown.
							yield return waitForEndOfFrame;
						}
					}
				}
				Debug.Log("# Coroutine Finished: App.RamBufferWrite()");
			}
		}

		/// <summary>
		/// Stores the choice in the save data, then shows toggle-master parts (partToggle 1) when
		/// showMaster is true, or slave parts (partToggle 2) when it is false; parts with
		/// partToggle 0 are left alone.
		/// </summary>
		void ToggleParts(bool showMaster)
		{
			// SAVE CURRENT SHOW_MASTER STATE
			CurrentSaveData.showMaster = showMaster;

			foreach (Part part in partsMap.Keys) {
				if (part.partToggle > 0) {
					bool showPart = (showMaster && part.partToggle == 1 || !showMaster && part.partToggle == 2);
					PartImage partImage = partsMap[part];
					if (showPart) {
						partImage.ShowPart();
					} else {
						partImage.HidePart();
					}
				}
			}
		}

		/// <summary>
		/// Makes the part active and rebuilds the right-hand tabs from a pool: every pooled tab is
		/// hidden, and tabs are reused in list order or created when the pool runs out. Names that
		/// are empty or contain "NADA" in any case get no tab, and the tab at activeTabIndex is
		/// clicked to select it.
		/// </summary>
		void ActivatePart(Part p, bool checkToggleParts)
		{
			List<TabItem> tabItemsAvailable = new List<TabItem>();
			activePart = p;
			
			// Selecting a toggle part from its menu shows its side of the toggle pair: partToggle
			// 1 shows the masters and 2 shows the slaves.
			if (checkToggleParts && activePart.partToggle > 0) {
				Debug.LogFormat("TOGGLE PARTS: {0} >>> {1}", activePart.name, activePart.partToggle);
				ToggleParts(activePart.partToggle == 1);
			}
			if (CurrentSaveData.palletMode == 1)
				ScrollPallet(false);

			for (int i = 0; i < rightTabItems.Count; i++) {
				rightTabItems[i].gameObject.SetActive(false);
				tabItemsAvailable.Add(rightTabItems[i]);
			}
			for (int i = 0; i < p.tabImages.Length; i++) {
				if (!string.IsNullOrEmpty(p.tabImages[i]) && !p.tabImages[i].ToUpper().Contains("NADA")) {
					TabItem tabItem = null;
					if (tabItemsAvailable.Count == 0) {
						tabPrefab.gameObject.SetActive(true);
						tabItem = Instantiate(tabPrefab);
						tabPrefab.gameObject.SetActive(false);
						tabItem.OnClick += ITab_OnClick;
						tabItem.transform.SetParent(tabsParent.transform);
						tabItem.transform.localScale = Vector3.one;
						rightTabItems.Add(tabItem);
					} else {
						tabItem = tabItemsAvailable[0];
						tabItemsAvailable.RemoveAt(0);
					}
					// A tab with no sprite stays hidden but is still taken from the pool and can
					// still be clicked below.
					if (!uiSpritesTable.ContainsKey(p.tabImages[i])) {
						Debug.LogErrorFormat("MISSING TAB IMAGE: {0} >> {1} :: {2}", p.tabImages[i], p.tabImages.Length, i);
					} else {
						tabItem.Init(uiSpritesTable[p.tabImages[i]]);
						tabItem.gameObject.SetActive(true);
					}

					if (i == p.activeTabIndex) {
						tabItem.ClickButton();
					}
				}
			}
		}

		/// <summary>
		/// Throws when the background part is active, because background parts are never added to
		/// partsMap.
		/// </summary>
		public PartImage GetActivePart()
		{
			return partsMap[activePart];
		}

		public void PartSelection()
		{
			// A disabled tab on the active part switches to tab 1 before the tab click is
			// replayed.
			if (activePart.tabImages[activePart.activeTabIndex] == "NewTab_PAT-No") {
				//tab disable, chose next
				activePart.activeTabIndex = 1;
			}

			ITab_OnClick(rightTabItems[activePart.activeTabIndex], false, false);
			UpdateMarkers();
			ActivateButtonSelection(activePart);
			UpdateMarkers();
		}

		/// <summary>
		/// SetNativeSize resizes the button to the sprite and sets anchorMax equal to anchorMin, so
		/// both anchors are saved before and restored after.
		/// </summary>
		void UpdateAutoToggleButtonSprite(Sprite spt)
		{
			Vector2 anchorMin = autoToggleButton.rectTransform.anchorMin;
			Vector2 anchorMax = autoToggleButton.rectTransform.anchorMax;
			autoToggleButton.sprite = spt;
			autoToggleButton.SetNativeSize();
			autoToggleButton.rectTransform.anchorMin = anchorMin;
			autoToggleButton.rectTransform.anchorMax = anchorMax;
		}

		/// <summary>
		/// Clamps a requested frame into 0..14 and sets the direction that points back into range;
		/// e.g., 20 becomes 14 with direction -1 and -3 becomes 0 with direction +1. Ignored in
		/// preview mode.
		/// </summary>
		public void ModelSlideLeftRight(int frameVal)
		{
			if (Settings.IsPreview) {
				return;
			}

			currentFrame = frameVal;
			if (currentFrame >= 15) {
				currentFrame = 14;
				frameDirection = -1;
			} else if (currentFrame < 0) {
				currentFrame = 0;
				frameDirection = 1;
			}
		}

		public void AutoToggleSliderClick()
		{
		}

		/// <summary>
		/// Works only after the parental gate is passed and with the store enabled; a model already
		/// bought shows the confirmation, otherwise the buy popup reports to OnPurchaseModelResult.
		/// </summary>
		public void ShowPopupBuyModel()
		{
			if (Settings.ParentalGateValidated && BuildConfig.StoreEnabled) {
				StoreItem currentSI = IAPManager.Instance.GetStoreItemByModelSerial(itemData.model);
				if (IAPManager.Instance.HasPurchased(currentSI.iapItemData.StoreID)) {
					PopupManager.Instance.ShowPopupModelBought(itemData.model);
				} else {
					PopupManager.Instance.ShowPopupBuyModel(itemData.model, OnPurchaseModelResult);
				}
			}
		}

		/// <summary>
		/// In preview any frame other than 7 opens the buy popup and snaps the slider back to 7;
		/// otherwise a paused model follows the slider, and the slider is ignored while playing.
		/// </summary>
		public void AutoToggleSliderValueChange(float val)
		{
			int frame = (int)autoToggleSlider.value;

			if (Settings.IsPreview && frame != 7) {
				Debug.LogFormat("PREVIEW :: AutoToggleSliderValueChange: {0}", frame);
				ShowPopupBuyModel();
				autoToggleSlider.value = 7;
				return;
			}

			if (!isPlaying) {
				ModelSlideLeftRight((int)autoToggleSlider.value);
			}
		}

		/// <summary>
		/// Color-button click handler; the color change runs as a coroutine that starts by waiting
		/// one frame.
		/// </summary>
		void IButton_OnClick(ColorButton btn)
		{
			StartCoroutine(EChangeColor(btn, true));
		}

		/// <summary>
		/// Applies a button's color to the active part. It updates the menu, its tracked data and
		/// the saved button index and color; sets the background color or the part image color;
		/// follows color links; and replays the current tab click to refresh buttons and markers.
		/// </summary>
		IEnumerator EChangeColor(ColorButton button, bool checkLinkedColor)
		{
			yield return null;

			Color color = button.GetColor();
			if (!activePart.IsBackground) {
				PlayPoof(color);
			}

			activeTMenu.SetColor(color, button);
			UpdateTMenuData(color, button, colorGradeSlider.value);
			CurrentSaveData.SetButtonIndex(activePart.name, colorButtonItems.IndexOf(button));
			CurrentSaveData.SetColor(activePart.name, color);

			if (activePart.IsBackground) {
				SetBGColor(color);
			} else {
				// A disabled tab cannot show color, so the part takes the tab index of another
				// part in its tab-link group, or tab 1 when it has no link.
				if (activePart.tabImages[activePart.activeTabIndex] == "NewTab_PAT-No") {
					// tab disable, chose next
					if (activePart.tabLink > 0) {
						foreach (Part p in partsMap.Keys) {
							if (activePart.tabLink == p.tabLink && activePart != p) {
								activePart.activeTabIndex = p.activeTabIndex;
								break;
							}
						}
					} else {
						activePart.activeTabIndex = 1;
					}
					Debug.LogFormat("ENABLE TAB AT INDEX: {0}", activePart.activeTabIndex);
				}
				partsMap[activePart].SetColor(color, button);

				// The flag lets a caller skip linked updates; the click path passes true.
				if (checkLinkedColor && activePart.colorLink > 0) {
					UpdateLinkedColor(color, button);
				}
			}
			ITab_OnClick(rightTabItems[activePart.activeTabIndex], false, false);
			UpdateMarkers();
		}

		/// <summary>
		/// Copies the color and button to every other part with the same colorLink value: their
		/// menus, saved button index and color, and part images. A disabled tab on a linked part
		/// moves to tab 1 first.
		/// </summary>
		void UpdateLinkedColor(Color color, ColorButton button)
		{
			Debug.LogFormat("# CHECK COLOR LINK: {0}", activePart.name);
			foreach (Part part in partsMap.Keys) {
				if (part != activePart && part.colorLink == activePart.colorLink) {
					foreach (TMenu tm in tMenus) {
						if (tm.part == part) {
							tm.SetColor(color, button);
						}
					}
					Debug.LogFormat("# UPDATE COLOR LINK: {0}", part.name);
					CurrentSaveData.SetButtonIndex(part.name, colorButtonItems.IndexOf(button));
					CurrentSaveData.SetColor(part.name, color);

					if (part.tabImages[part.activeTabIndex] == "NewTab_PAT-No") {
						part.activeTabIndex = 1;
					}
					partsMap[part].SetColor(color, button);
				}
			}
		}

		/// <summary>
		/// Hides all 50 color buttons, then re-inits each one with the base and gloss sprites of
		/// the part's active tab and shows it again; a missing base sprite gives a null sprite, and
		/// a missing gloss sprite gives none. Every part image is told whether it belongs to the
		/// active part.
		/// </summary>
		void ActivateButtonSelection(Part p)
		{
			for (int i = 0; i < colorButtonItems.Count; i++) {
				// disable color buttons
				colorButtonItems[i].gameObject.SetActive(false);
			}

			Tab tab = p.tabs[p.activeTabIndex];

			for (int i = 0; i < colorButtonItems.Count; i++) {
				// activate only specifics color buttons
				if (!uiSpritesTable.ContainsKey(tab.button.partBaseImage)) {
					Debug.LogWarning("Key not found " + tab.button.partBaseImage);
				}
				if (!uiSpritesTable.ContainsKey(tab.button.partGlossImage)) {
					Debug.Log("Missed " + tab.button.partBaseImage);
					Debug.Log("Missed " + tab.button.partGlossImage);
				}

				Sprite baseSprite;
				uiSpritesTable.TryGetValue(tab.button.partBaseImage, out baseSprite);
				if (!uiSpritesTable.ContainsKey(tab.button.partGlossImage))
					colorButtonItems[i].Init(baseSprite, null);
				else
					colorButtonItems[i].Init(baseSprite, uiSpritesTable[tab.button.partGlossImage]);
				colorButtonItems[i].gameObject.SetActive(true);
			}

			foreach (Part part in partsMap.Keys) {
				partsMap[part].UpdateColorButton(part == activePart);
			}
		}

		/// <summary>
		/// Builds the 50 color buttons with colors from pallet slider value + 1 and defaults from
		/// pallet 4, so both pallets need at least 50 colors; the later name assignment overwrites
		/// the suffix added first.
		/// </summary>
		void CreateButtonSEL()
		{
			Pallet pallet = gameData.pallets[(int)colorGradeSlider.value + 1];
			Pallet defaultPallet = gameData.pallets[4];
			for (int i = 0; i < 50; i++) {
				colorButtonPrefab.gameObject.SetActive(true);
				ColorButton button = Instantiate(colorButtonPrefab);
				colorButtonPrefab.gameObject.SetActive(false);
				button.name += i.ToString();
				button.OnClickCallback += IButton_OnClick;
				button.transform.SetParent(colorButtonsParent.transform);
				button.transform.localScale = Vector3.one;
				button.name = string.Format("ColorButton_{0}", colorButtonItems.Count.ToString("00"));
				colorButtonItems.Add(button);
				button.SetColor(pallet.colors[i].ToUnityColor(), true);
				button.SetDefaultColor(defaultPallet.colors[i].ToUnityColor());
			}
		}

		/// <summary>
		/// Clamps the index into the sprite range, so -1 becomes 0 and 9 becomes 3 with four
		/// sprites. Index 0 hides both overlays and the bloom image, and they also stay hidden
		/// while a picture background is active.
		/// </summary>
		public void SetBackgroundOverlay(int bgID)
		{
			bgID = Mathf.Clamp(bgID, 0, backgroundSprites.Length - 1);
			currentBG = bgID;
			backgroundOverlay.sprite = backgroundSprites[bgID];
			backgroundOverlay.gameObject.SetActive(bgID > 0 && !picBackgroundControl.isActive);
			backgroundOverlay2.sprite = backgroundSprites[bgID];
			backgroundOverlay2.gameObject.SetActive(bgID > 0 && !picBackgroundControl.isActive);
			backgroundBloom.gameObject.SetActive(bgID > 0 && !picBackgroundControl.isActive);
		}

		/// <summary>
		/// Rebuilds the color markers: each menu with a button marks that button, with the button's
		/// own color in custom pallet mode or the menu's current color otherwise. The button of the
		/// active menu is then shown as selected and clicked again.
		/// </summary>
		void UpdateMarkers()
		{
			foreach (ColorButton b in colorButtonItems) {
				b.colorMarkersList.Clear();
			}
			foreach (TMenu tm in tMenus) {
				if (tm.colorButton != null) {
					// render the color from custom palette
					if (CurrentSaveData.palletMode == 1) {
						tm.colorButton.AddMarkerColor(tm.colorButton.GetColor());
					} else {
						// render the color from selected palette
						tm.colorButton.AddMarkerColor(tm.currentColor);
					}
				}
			}
			if (activeTMenu != null) {
				foreach (ColorButton b in colorButtonItems) {
					bool isSelectedColor = (b == activeTMenu.colorButton);
					b.UpdateMarker(isSelectedColor);

					// ENCODE FIX :: when the current color button is update on markers 
					// the deselected color is repositioned to middle of handle
					if (isSelectedColor) {
						b.ClickButtonColor(true);
					}
				}
			}
		}

		/// <summary>
		/// Copies the active menu's button color to every other menu and detaches their buttons; it
		/// needs activeTMenu to be set.
		/// </summary>
		void ClearMarkers()
		{
			Debug.Log("ClearMArkers");
			foreach (TMenu tm in tMenus) {
				if (tm != activeTMenu && activeTMenu.colorButton != null) {
					tm.SetColor(activeTMenu.colorButton.GetColor(), null);
					tm.colorButton = null;
				}
			}
		}

		/// <summary>
		/// Records the color on the active menu; a null button or a slider of -1 leaves the stored
		/// button or slider value as it is.
		/// </summary>
		private void UpdateTMenuData(Color color, ColorButton button = null, float slider = -1)
		{
			string debugMessage = "@ UpdateTMenuData: " + activeTMenu.part.name;
			debugMessage += " |||| color: " + color;
			activeTMenu.currentColor = color;
			if (button != null) {
				debugMessage += " |||| button: " + button.gameObject.name;
				activeTMenu.colorButton = button;
			}
			if (slider != -1) {
				debugMessage += " |||| slider: " + slider;
				activeTMenu.currentSliderValue = slider;
			}
		}

		/// <summary>
		/// Part-menu click: switches to color mode, activates the part with toggle handling,
		/// rebuilds tabs and buttons, binds LiveTools and restores the part's slider value.
		/// </summary>
		void Tmenu_OnClick(TMenu tmenu)
		{
			AdsManager.Instance.OnEditPart(tmenu.part.name);
			picBackgroundControl.ShowButton(false);
			SetColorSelectMode();
			activeTMenu = tmenu;
			ActivatePart(activeTMenu.part, true);
			ActivateButtonSelection(activeTMenu.part);
			ResetRightTabScrollPosition();
			LiveTools.Instance.SetPart(activeTMenu.part, partsMap[activeTMenu.part]);
			colorGradeSlider.value = partsMap[activeTMenu.part].sliderValue;
			UpdateMarkers();
			UpdateRightTabSelection();
		}

		/// <summary>
		/// Background-menu click: the same as a part click, but it shows the picture button, skips
		/// toggle handling, restores bgSliderValue and unbinds LiveTools, since the background has
		/// no part image.
		/// </summary>
		void TmenuBG_OnClick(TMenu tmenu)
		{
			picBackgroundControl.ShowButton(true);
			SetColorSelectMode();
			activeTMenu = tmenu;
			ActivatePart(tmenu.part, false);
			ActivateButtonSelection(tmenu.part);
			colorGradeSlider.value = bgSliderValue;
			UpdateMarkers();
			LiveTools.Instance.SetPart(null, null);
			UpdateRightTabSelection();
			ResetRightTabScrollPosition();
		}

		private void ResetRightTabScrollPosition()
		{
			(tabsParent.transform as RectTransform).anchoredPosition = Vector2.zero;
		}

		public void OnClickLockedFeature()
		{
			ShowPopupBuyModel();
		}

		/// <summary>
		/// Finds the clicked tab's index by matching its name against activePart.tabImages, -1 when
		/// not found. Locked tabs in preview open the buy popup. The background stores the index as
		/// the overlay and saved tab; a part takes the index, refreshes the buffer at the current
		/// frame and gloss, and can pass the index to tab-linked parts.
		/// </summary>
		void ITab_OnClick(TabItem tab, bool checkTabLink, bool disablePicBg)
		{
			string itemName = tab.GetName();
			int tabID = -1;

			for (int i = 0; i < activePart.tabImages.Length; i++) {
				if (activePart.tabImages[i] == itemName) {
					tabID = i;
					break;
				}
			}

			Debug.Log("TAb ID : " + tabID);

			if (Settings.IsPreview && itemName.EndsWith("_LOCK")) {
				OnClickLockedFeature();
				return;
			}
			
			if (activePart.IsBackground) {

				if (disablePicBg) {
					picBackgroundControl.RemoveImage(true);
				}

				// backgroundIndex and the saved tab are written even when tabID is -1;
				// SetBackgroundOverlay clamps -1 to overlay 0.
				CurrentSaveData.backgroundIndex = tabID;
				SetBackgroundOverlay(tabID);

				CurrentSaveData.SetTabIndex(activePart.name, tabID);
				if (tabID != -1) {
					activePart.activeTabIndex = tabID;
				}

				ActivateButtonSelection(activePart);
				UpdateMarkers();
				UpdateRightTabSelection();
			} else {
				if (tabID != -1) {
					activePart.activeTabIndex = tabID;

					ramBuffer.NeedUpdate(activePart, currentFrame);

					// The name can sit at an index beyond tabs, since tabImages and tabs are
					// separate lists; then only a warning and the tab list are logged.
					if (tabID < activePart.tabs.Count) {
						partsMap[activePart].SetGlossAlpha(activePart.tabs[tabID].image.glossAlpha);

						if (checkTabLink && activePart.tabLink > 0) {
							Debug.LogFormat("@ CHECK LINK {0} >> {1}", activePart.name, activePart.tabLink);
							foreach (Part p in partsMap.Keys) {
								if (activePart != p && activePart.tabLink == p.tabLink) {
									string activeTabImage = activePart.tabImages[activePart.activeTabIndex];
									string linkTabImage = p.tabImages[p.activeTabIndex];
									Debug.LogFormat("@ LINKED PART: {0}, {1}, ACTIVE: {2}, LINKED: {3}",
													p.name, p.activeTabIndex, activeTabImage, linkTabImage);

									// Linking is skipped when either the active or the linked part
									// is on a disabled tab; the linked part then takes the same
									// numeric index.
									if (activeTabImage != "NewTab_PAT-No" && linkTabImage != "NewTab_PAT-No") {
										Debug.Log("!!! PART UPDATED");
										p.activeTabIndex = tabID;
										ramBuffer.NeedUpdate(p, currentFrame);

										partsMap[p].SetGlossAlpha(activePart.tabs[tabID].image.glossAlpha);
									}
								}
							}
						}
					} else {
						Debug.LogWarningFormat("Warning! <i>activePart.tabs</i> does not contain the index <b>{0}</b> >> Count:{1}",
											   tabID, activePart.tabs.Count);
						for (int i = 0; i < activePart.tabs.Count; i++) {
							Debug.Log(activePart.tabs[i]);
						}
					}

					ActivateButtonSelection(activePart);
					UpdateMarkers();
					UpdateRightTabSelection();
				}
			}
		}

		/// <summary>
		/// Any success shows the bought popup, but the purchase count rises only for a known item
		/// that is not a bundle.
		/// </summary>
		internal void OnPurchaseModelResult(bool success, StoreItem si)
		{
			if (success) {
                if(si != null && si.IsBundle == false)
                {
                    Settings.IncreasePurchaseCount();
                    Debug.LogFormat("INCREASE PURCHASE COUNT <b>PopupBuyModel</b> {0} >>> {1}, isBundle:{2} ", Settings.PurchaseCount, si.iapItemData.StoreID, si.IsBundle);
                }
				PopupManager.Instance.ShowPopupModelBought(itemData.model);
			}
		}

		/// <summary>
		/// Marks the tab at the active menu's tab index as selected, and marks none while a picture
		/// background is active.
		/// </summary>
		public void UpdateRightTabSelection()
		{
			for (int i = 0; i < rightTabItems.Count; i++) {
				rightTabItems[i].SetSelection(i == activeTMenu.part.activeTabIndex && !picBackgroundControl.isActive);
			}
		}

		public void ColorPalletNext()
		{
			CurrentSaveData.palletIndex++;
			SoundManager.SfxButton();
			UpdatePallet();
		}

		public void ColorPalletPrevious()
		{
			CurrentSaveData.palletIndex--;
			SoundManager.SfxButton();
			UpdatePallet();
		}

		/// <summary>
		/// Applies the saved pallet index in custom pallet mode only. The index wraps into
		/// 0..NumColorPallets-1; e.g., with 5 pallets -1 becomes 4 and 5 becomes 0. The button grid
		/// then loads pallet 9 + index, shifted by one more in ChangeButtonPallet when pallet 0 has
		/// fewer than 50 colors.
		/// </summary>
		private void UpdatePallet()
		{
			if (CurrentSaveData.palletMode != 1) { return; }

			// An out-of-range index opens the IAP panel when the pallet count is limited and the
			// store is ready; the index is still wrapped below.
			if (!Settings.HasDesignerMode && Settings.ParentalGateValidated && IAPManager.Initialized) {
				if (CurrentSaveData.palletIndex < 0 || CurrentSaveData.palletIndex >= Settings.NumColorPallets) {
					IAPMyScript.instance.OpenPanelInstance();
				}
			}

			if (CurrentSaveData.palletIndex < 0) {
				CurrentSaveData.palletIndex = Settings.NumColorPallets - 1;
			}

			CurrentSaveData.palletIndex = (CurrentSaveData.palletIndex % Settings.NumColorPallets);

			uiColorPalletNum.text = (CurrentSaveData.palletIndex + 1).ToString();
			ChangeButtonPallet(9 + CurrentSaveData.palletIndex); // POINT TO GO FOR NEXT PALLET
			foreach (TMenu tm in tMenus) {
				tm.UpdateColor();
			}
			foreach (Part p in partsMap.Keys) {
				partsMap[p].UpdateColor();
			}

			if (activePart.IsBackground) {
				SetBGColor(activeTMenu.currentColor);
			}
		}

		/// <summary>
		/// Setting -1 makes UpdatePallet land on the last pallet, and may open the IAP panel, when
		/// custom mode is on.
		/// </summary>
		public void OnPurchasePallets()
		{
			Debug.LogWarning("App.OnPurchasePallets()");
			CurrentSaveData.palletIndex = -1;
			UpdatePallet();
		}

		/// <summary>
		/// Needs one sprite per pallet mode (0 and 1); it shows the adjust panel for mode 0 and the
		/// pallet panel for mode 1, and reset passes through to ScrollPallet.
		/// </summary>
		private void UpdatePalletMode(bool reset = true)
		{
			palletModeButton.sprite = uiPalletModeButtons[CurrentSaveData.palletMode];
			ColorAdjust_BG.SetActive(CurrentSaveData.palletMode == 0);
			ColorPallet_BG.SetActive(CurrentSaveData.palletMode == 1);

			ScrollPallet(reset);
			UpdateMarkers();
		}

		public void ChangePalletMode()
		{
			SoundManager.SfxButton();
			PopupManager.Instance.ShowResetPopup(this, ConfirmChangePalletMode);
		}

		/// <summary>
		/// Runs after the reset popup confirms: the save data is reset first, then the mode flips
		/// between 0 and 1 and colors are reset.
		/// </summary>
		public void ConfirmChangePalletMode()
		{
			CurrentSaveData.Reset();
			CurrentSaveData.palletMode = (CurrentSaveData.palletMode + 1) % 2;
			Debug.LogFormat(" >>> ConfirmChangePalletMode: palletMode: {0} ", CurrentSaveData.palletMode);
			UpdatePalletMode();
		}

		/// <summary>
		/// Mode 0 enables color scrolling and loads the slider pallet 4; mode 1 loads pallet 9 +
		/// index and tweens the pallet content over one second to a row picked by the active part's
		/// palletSelection. With reset, every menu, part image and the background go back to
		/// default or white colors.
		/// </summary>
		private void ScrollPallet(bool reset = true)
		{
			scrollViewColors.enabled = (CurrentSaveData.palletMode == 0);

			if (reset) {
				foreach (TMenu tm in tMenus) {
					tm.ResetColor();
				}
				foreach (Part p in partsMap.Keys) {
					partsMap[p].ResetColor();
				}
				SetBGColor(Color.white);
			}

			if (CurrentSaveData.palletMode == 0) {
				colorGradeSlider.value = 4;
				ChangeButtonPallet((int)colorGradeSlider.value);
			} else if (CurrentSaveData.palletMode == 1) { // FULLY CUSTOMIZABLE PALLET MODE
				if (reset) {
					CurrentSaveData.palletIndex = 0;
				}
				ChangeButtonPallet(9 + CurrentSaveData.palletIndex);

				// The fallback offset equals -17 cell widths; e.g., with 100-unit cells it is
				// -1700, while palletSelection 0, 1 and 2 give 1700, 900 and 100.
				float contentY = -(3400f * palletContent.GetComponent<UnityEngine.UI.GridLayoutGroup>().cellSize.x / 200);
				if (activePart.palletSelection == 0) {
					contentY = palletContent.GetComponent<UnityEngine.UI.GridLayoutGroup>().cellSize.x * 17;
				} else if (activePart.palletSelection == 1) {
					contentY = palletContent.GetComponent<UnityEngine.UI.GridLayoutGroup>().cellSize.x * 9;
				} else if (activePart.palletSelection == 2) {
					contentY = palletContent.GetComponent<UnityEngine.UI.GridLayoutGroup>().cellSize.x * 1;
				}

				DOTween.To(() => palletContent.anchoredPosition, x => palletContent.anchoredPosition = x, Vector2.up * contentY, 1f).OnUpdate(scrollButtonsMask.OnTransformUpdate);
			}
		}

		/// <summary>
		/// Loads pallet id into the 50 buttons with defaults from pallet 4, then saves the id as
		/// the active menu's slider value. When pallet 0 has fewer than 50 colors the id moves up
		/// by one, so id 4 reads pallet 5.
		/// </summary>
		private void ChangeButtonPallet(int id)
		{
			if (gameData.pallets[0].colors.Count < 50) {
				id++; // MOVE FORWARD SINCE PALLET 0 IS THE MASTER PALLET SET
			}
			Pallet pallet = gameData.pallets[id];
			Pallet defaultPallet = gameData.pallets[4];
			for (int i = 0; i < 50; i++) {
				ColorButton btn = colorButtonItems[i];
				btn.SetColor(pallet.colors[i].ToUnityColor(), true);
				btn.SetDefaultColor(defaultPallet.colors[i].ToUnityColor());
			}
			if (activeTMenu != null && activeTMenu.colorButton != null) {
				Color color = activeTMenu.colorButton.GetColor();
				float sliderValue = id;
				UpdateTMenuData(color, null, sliderValue);
			}
			UpdateMarkers();
		}

		/// <summary>
		/// Grade-slider handler in adjust mode only: it reloads the buttons from the slider's
		/// pallet, refreshes the active menu, and updates either the background color and
		/// bgSliderValue or the part image and its slider, plus every part and menu in the same
		/// color-link group.
		/// </summary>
		public void ColorGradeUpdate()
		{
			if (CurrentSaveData.palletMode == 1) { return; }

			ChangeButtonPallet((int)colorGradeSlider.value);
			activeTMenu.UpdateColor();
			if (activePart.IsBackground) {
				bgSliderValue = colorGradeSlider.value;
				if (activeTMenu.colorButton != null) {
					SetBGColor(activeTMenu.colorButton.GetColor());
				}
			} else {
				partsMap[activePart].UpdateColor();
				partsMap[activePart].sliderValue = colorGradeSlider.value;
				if (activePart.colorLink > 0) {
					foreach (Part part in partsMap.Keys) {
						if (part != activePart && part.colorLink == activePart.colorLink) {
							partsMap[part].UpdateColor();
							partsMap[part].sliderValue = colorGradeSlider.value;
							foreach (TMenu tm in tMenus) {
								if (tm.part.name == part.name) {
									tm.UpdateColor();
								}
							}
						}
					}
				}
			}

			if (activePart != null) {
				int sliderValue = (int)colorGradeSlider.value;
				// Painting is reported only from the second consecutive update on the same part,
				// since the name is compared before it is stored.
				if (previousPartName.Equals(activePart.name)) {
					AdsManager.Instance.OnPaintPart(activePart.name, sliderValue);
				}
				previousPartName = activePart.name;
			}

			// ENCODE FEATURE -----------------------------------
			ColorButtonSlider.Instance.UpdateValue();
		}

		
		/// <summary>
		/// Maps the slider onto the range set by UpdateLiveScaleSlider and rounds the fraction to
		/// two places; e.g., scaleAdjust 2 gives range 1 and minimum 1.5, so slider 0.5 gives 2.0.
		/// X and Y fall back to the active part's values when the input fields don't parse, and the
		/// result goes to every mapped part.
		/// </summary>
		public void UpdateLiveScale()
		{
			float newScale = liveScaleMinimum + (liveScaleSlider.value * liveScaleRange);
			decimal liveRound = Math.Round((decimal)(newScale % 1), 2);
			newScale = Mathf.Floor(newScale) + (float)liveRound;
			liveScaleText.text = "Scale Adjust: " + newScale;
			int newX;
			int newY;
			if (!Int32.TryParse(inputLivePositionX.text, out newX))
				newX = activePart.xAdjust;
			if (!Int32.TryParse(inputLivePositionY.text, out newY))
				newY = activePart.yAdjust;
			foreach (Part p in partsMap.Keys) {
				p.xAdjust = newX;
				p.yAdjust = newY;
				p.scaleAdjust = newScale;
				partsMap[p].UpdateTransform();
			}
		}

		[SerializeField] Transform filterAdjustPanel;
		[SerializeField] Transform colorAdjustPanel;

		/// <summary>
		/// Centers the slider so the current scale is kept: range = scale x 0.5, minimum = scale -
		/// range / 2, so slider 0.5 gives back the original scale.
		/// </summary>
		void UpdateLiveScaleSlider()
		{
			inputLivePositionX.text = activePart.xAdjust.ToString();
			inputLivePositionY.text = activePart.yAdjust.ToString();
			liveScaleRange = activePart.scaleAdjust * 0.5f;
			liveScaleMinimum = activePart.scaleAdjust - (liveScaleRange / 2f);
			liveScaleSlider.value = 0.5f;
		}

		// SCREEN MODES ------------------------------------------------------------------

		public void SetColorSelectMode()
		{
			SetScreenMode(ScreenMode.COLOR);
		}

		public void SetFilterSelectMode()
		{
			SetScreenMode(ScreenMode.FILTER);
		}

		public void SetBloomSelectMode()
		{
			SetScreenMode(ScreenMode.BLOOM);
		}

		/// <summary>
		/// Shows only the views of the chosen mode; leaving color mode clears the menu selection.
		/// In color or filter mode the scroll mask follows that content, with a UV height of 25 for
		/// colors or half the filter child count, using integer division, so 7 children give 3.
		/// </summary>
		public void SetScreenMode(ScreenMode mode)
		{
			if (mode != ScreenMode.COLOR) {
				tMenuPrefab.RetrieveSelection(false);
			}

			scrollViewColors.gameObject.SetActive(mode == ScreenMode.COLOR);
			colorAdjustPanel.gameObject.SetActive(mode == ScreenMode.COLOR);

			filterControl.isFilterMode = (mode == ScreenMode.FILTER);
			scrollViewFilters.gameObject.SetActive(mode == ScreenMode.FILTER);
			filterAdjustPanel.gameObject.SetActive(mode == ScreenMode.FILTER);
			ShowGradientBar(mode == ScreenMode.FILTER, 0);
			btnTMenuFilter.SetSelection(mode == ScreenMode.FILTER);

			scrollViewBloom.gameObject.SetActive(mode == ScreenMode.BLOOM);
			btnTMenuBloom.SetSelection(mode == ScreenMode.BLOOM);

			if (mode == ScreenMode.COLOR || mode == ScreenMode.FILTER) {
				Vector2 uvSize;
				if (mode == ScreenMode.COLOR) {
					scrollButtonsMask.target = scrollViewColors.content;
					uvSize = new Vector2(1f, 25f);
				} else {
					scrollButtonsMask.target = scrollViewFilters.content;
					uvSize = new Vector2(1f, scrollViewFilters.content.childCount / 2);
				}
				scrollButtonsMask.GetComponent<RawImage>().uvRect = new Rect(Vector2.zero, uvSize);
				scrollButtonsMask.gameObject.SetActive(true);
				scrollButtonsMask.OnTransformUpdate();
			} else {
				scrollButtonsMask.gameObject.SetActive(false);
			}
		}

		public void ShowGradientBar(bool show, float delay = 0f)
		{
		}
	}
}
