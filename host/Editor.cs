// Not Unity: the editor screen: App with its controls on one object (the frame buffers, the
// preview panel, filter, bloom, share, screenshot and picture background controls), the part
// images with their materials, the TMenu, tab, colour button, filter button and poof prefabs it
// instantiates, its sliders and buttons wired as the inspector wires them, and the help panel's
// pages.
using AmplifyBloom;
using Rallavio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Assigned once in BuildEditor.
        /// </summary>
        public App App { get; private set; }

        /// <summary>PartImage children under the parts' parent: one for each drawable part a model may have.</summary>
        const int PartImageCount = 8;

        /// <summary>
        /// Puts App and all its controls on one object under Canvas, wires their sliders and
        /// buttons, and then builds the prefabs App instantiates. It depends on BuildCore having
        /// already run: it reads HelpPanel and finds the StandaloneInputModule, ColorButtonSlider
        /// and LiveTools by type.
        /// </summary>
        partial void BuildEditor()
        {
            GameObject go = SceneKit.Obj("App", Canvas);
            // The GPUBuffer gets the module BuildCore added. The RamBufferRTC on the same object
            // is then linked to that GPUBuffer.
            GPUBuffer gpu = go.AddComponent<GPUBuffer>().Set("standaloneInputModule", Object.FindObjectOfType<StandaloneInputModule>()).Fill();
            go.AddComponent<RamBufferRTC>().Fill().Set("gpuBuffer", gpu);
            App = go.AddComponent<App>();
            UIManager.app = App;
            // Registers the App object's RectTransform in UIManager.screenEdit, alongside the
            // static UIManager.app reference.
            UIManager.screenEdit.Add((RectTransform)go.transform);
            // Only the share and picture-background controls are filled here. The filter, bloom
            // and screenshot controls get Fill further down, after their fields are Set.
            App.filterControl = go.AddComponent<AppFilterControl>();
            App.bloomControl = go.AddComponent<AppBloomControl>();
            App.shareControl = go.AddComponent<AppShareControl>().Fill().Set("app", App);
            App.screenshotControl = go.AddComponent<AppScreenshotControl>();
            App.picBackgroundControl = go.AddComponent<AppPictureBackgroundControl>().Fill();
            // Needs HelpPanel, which is created in BuildCore.
            PreviewPanel preview = go.AddComponent<PreviewPanel>().Fill().Set("app", App).Set("helpPanel", HelpPanel)
                .Set("gestureValidator", Script<GestureValidator>("GestureValidator", go.transform));
            App.globalPanel = new[] { SceneKit.Add<Animator>("GlobalPanel", go.transform) };
            // App is filled only after its controls and its single-entry globalPanel are assigned.
            App.Fill();
            // Reads App.imgFrameScreenshot, which is only available after App.Fill.
            preview.imgFrameScreenshot.Add(App.imgFrameScreenshot);
            preview.leftBottom.anchoredPosition = new Vector2(-400, -400);
            preview.rightTop.anchoredPosition = new Vector2(400, 600);
            // The input field shows its text through the panel's own Text. The change listener
            // ignores the typed string and just calls OnEnterText.
            preview.inputSlotName.textComponent = preview.textSlotName;
            preview.inputSlotName.onValueChanged.AddPersistentListener(s => preview.OnEnterText());
            App.colorButtonsParent = App.scrollViewColors.content.gameObject;

            Slider grade = (Slider)App.Get("colorGradeSlider");
            // The range 0 to 8 with whole numbers gives nine grade steps. This same slider is
            // handed to the floating ColorButtonSlider below.
            SetSlider(grade, 0, 8, true, v => App.ColorGradeUpdate());
            // Whole numbers from 0 to 14 give fifteen positions.
            SetSlider(App.autoToggleSlider, 0, 14, true, App.AutoToggleSliderValueChange);
            Script<SliderHandleBehaviour>("Handle", App.autoToggleSlider.transform).app = App;
            // A continuous 0 to 1 range. Both position inputs below call the same UpdateLiveScale
            // when editing ends.
            SetSlider(App.liveScaleSlider, 0, 1, false, v => App.UpdateLiveScale());
            App.inputLivePositionX.onEndEdit.AddPersistentListener(s => App.UpdateLiveScale());
            App.inputLivePositionY.onEndEdit.AddPersistentListener(s => App.UpdateLiveScale());
            // Set returns the ColorButtonSlider, which now holds the editor's grade slider. Its
            // own thisSlider gets the same 0 to 8 whole-number range, so both sliders cover the
            // same values.
            ColorButtonSlider floating = Object.FindObjectOfType<ColorButtonSlider>().Set("colorSlider", grade);
            Slider floatingSlider = (Slider)floating.Get("thisSlider");
            SetSlider(floatingSlider, 0, 8, true, v => floating.OnUpdateValue());
            LiveTools liveTools = Object.FindObjectOfType<LiveTools>();
            // All three LiveTools inputs call UpdateParallax when editing ends, ignoring the
            // entered text.
            foreach (InputField input in new[] { liveTools.inputParallax, liveTools.inputPVar1, liveTools.inputPVar2 })
            {
                input.onEndEdit.AddPersistentListener(s => liveTools.UpdateParallax());
            }

            Btn(App.autoToggleButton, "Button", App.AutoToggle);
            // The palette mode button is read from App's field with Get and cast to Component to
            // parent the Button.
            Btn((Component)App.Get("palletModeButton"), "Button", App.ChangePalletMode);
            Transform pallet = ((GameObject)App.Get("ColorPallet_BG")).transform;
            Btn(pallet, "BtnNext", App.ColorPalletNext);
            Btn(pallet, "BtnPrev", App.ColorPalletPrevious);
            Btn(go.transform, "BtnSave", App.ShowSaveMode);
            Btn(App.savePanel.transform, "BtnConfirm", App.SaveSlot);
            Btn(App.savePanel.transform, "BtnDiscard", App.DeleteSlot);
            Btn(App.savePanel.transform, "BtnBack", App.HideSaveMode);
            // These four are GameObjects from App.Fill that get a Button component added here,
            // rather than a new child made by Btn.
            App.previewButton.AddComponent<Button>().onClick.AddPersistentListener(App.PreviewClick);
            App.capturePanel.AddComponent<Button>().onClick.AddPersistentListener(App.ShowCapturePopup);
            App.helpButton.AddComponent<Button>().onClick.AddPersistentListener(HelpPanel.ShowHideHelp);
            App.picBackgroundControl.btnPicBackground.AddComponent<Button>().onClick.AddPersistentListener(App.picBackgroundControl.PickImage);

            // The help panel's button is the editor's, and it shows a page at a time.
            HelpPanel.Set("btnHelp", App.helpButton.transform).Set("imgBtnHelp", App.helpButton.AddComponent<Image>());
            // Each page and container at the same index is made in one pass, so the two arrays
            // line up one to one.
            HelpPanel.content.AddComponent<Image>();
            Transform[] pages = new Transform[3];
            GameObject[] containers = new GameObject[3];
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = SceneKit.Obj("HelpText" + i, HelpPanel.content.transform).transform;
                containers[i] = SceneKit.Obj("HelpContainer" + i, go.transform);
            }
            HelpPanel.Set("textImages", pages).Set("containers", containers);

            // The filter control's fields are Set first, and Fill runs last in the chain.
            App.filterControl.Set("app", App).Set("filterButtonScroll", App.scrollViewFilters).Set("filterButtonsParent", App.scrollViewFilters.content.gameObject).Fill();
            // An Image placed in the filter scroll's content, with a filled UIFilterButton on it,
            // becomes the filterButtonPrefab.
            UIFilterButton filterButton = SceneKit.Add<Image>("FilterButton", App.scrollViewFilters.content).gameObject.AddComponent<UIFilterButton>().Fill();
            App.filterControl.Set("filterButtonPrefab", filterButton).Set("amplifyColor", go.AddComponent<AmplifyColorEffect>());
            SetSlider((Slider)App.filterControl.Get("filterIntensitySlider"), 0, 1, false, v => App.filterControl.UpdateFilterIntensity());
            Btn(go.transform, "BtnFilters", App.SetFilterSelectMode);
            Btn(go.transform, "BtnBloom", App.SetBloomSelectMode);

            App.bloomControl.Set("app", App).Set("amplifyBloom", go.AddComponent<AmplifyBloomEffect>());
            // SliderBloomOFF and SliderGlare are accepted by Bloom as SliderBloom, so every mode
            // gets the same button and two-slider wiring.
            App.bloomControl.sliderOFF = Bloom(Script<SliderBloomOFF>("sliderOFF", go.transform));
            App.bloomControl.sliderBloom = Bloom(Script<SliderBloom>("sliderBloom", go.transform));
            App.bloomControl.sliderLensDirt = Bloom(Script<SliderBloom>("sliderLensDirt", go.transform));
            App.bloomControl.sliderLensStarburst = Bloom(Script<SliderBloom>("sliderLensStarburst", go.transform));
            App.bloomControl.sliderLensFlare = Bloom(Script<SliderBloom>("sliderLensFlare", go.transform));
            App.bloomControl.sliderLensGlare = Bloom(Script<SliderGlare>("sliderLensGlare", go.transform));
            // Two glare buttons go under the glare slider. Casting i gives GlareLibType values 0
            // and 1, and each button's Image is its Button's target graphic.
            for (int i = 0; i < 2; i++)
            {
                FilterGlareButton glare = SceneKit.Add<Button>("Glare" + i, App.bloomControl.sliderLensGlare.transform).gameObject.AddComponent<FilterGlareButton>().Fill();
                glare.GetComponent<Button>().targetGraphic = glare.gameObject.AddComponent<Image>();
                glare.glareType = (GlareLibType)i;
            }
            // Filled only after all six sliders are assigned.
            App.bloomControl.Fill();

            App.screenshotControl.Set("app", App).Fill();

            // Each part gets its own Material instance, so changing one part's material properties
            // leaves the other seven unchanged.
            for (int i = 0; i < PartImageCount; i++)
            {
                PartImage part = SceneKit.Add<Image>("PartImage" + i, App.partsParent.transform).gameObject.AddComponent<PartImage>().Fill();
                part.mat = new Material(Shader.Find("Rallavio/Part"));
                part.GetComponent<Image>().material = part.mat;
            }

            // Built inactive because it becomes App.tMenuPrefab. The TabItem and ColorButton below
            // follow the same pattern.
            TMenu tMenu = SceneKit.Add<Button>("TMenu", App.tMenusParent.transform, false).gameObject.AddComponent<TMenu>().Fill();
            tMenu.GetComponent<Button>().onClick.AddPersistentListener(tMenu.ButtonClicked);
            App.tMenuPrefab = tMenu;
            // Btn returns the Button, and the TMenuEffectButton is added to that same object.
            App.btnTMenuFilter = Btn(App.tMenusParent.transform, "TMenuFilter", App.SetFilterSelectMode).gameObject.AddComponent<TMenuEffectButton>().Fill();
            App.btnTMenuBloom = Btn(App.tMenusParent.transform, "TMenuBloom", App.SetBloomSelectMode).gameObject.AddComponent<TMenuEffectButton>().Fill();
            // The screenshot button's RectTransform is stored rather than the Button.
            App.btnTMenuScreenshot = (RectTransform)Btn(App.tMenusParent.transform, "TMenuScreenshot", App.screenshotControl.ScreenshotFromTMenuClick).transform;

            TabItem tab = SceneKit.Add<Button>("TabItem", App.tabsParent.transform, false).gameObject.AddComponent<TabItem>().Fill();
            tab.GetComponent<Button>().onClick.AddPersistentListener(tab.ButtonClicked);
            App.tabPrefab = tab;

            ColorButton color = SceneKit.Add<Image>("ColorButton", App.colorButtonsParent.transform, false).gameObject.AddComponent<ColorButton>().Fill();
            // The colour button prefab is given the colours scroll view as its scrollRect.
            color.Set("scrollRect", App.scrollViewColors);
            App.colorButtonPrefab = color;

            // The poof's anchor is what PlayPoof copies: it holds the PoofAnimation, and the animator under it.
            GameObject poof = SceneKit.Obj("PoofAnchor", App.partsParent.transform.parent);
            // The animator is built inactive under the anchor, and the anchor's PoofAnimation
            // references it as anim.
            App.poofAnimPrefab = SceneKit.Add<Animator>("Poof", poof.transform, false);
            App.poofAnimPrefab.gameObject.AddComponent<Image>();
            poof.AddComponent<PoofAnimation>().Set("anim", App.poofAnimPrefab);
            ((Component)App.Get("palletContent")).gameObject.AddComponent<GridLayoutGroup>();
            // The mimicker is Set on App first and then read back with Get so a RawImage can be
            // added to its object.
            App.Set("scrollButtonsMask", Script<SpriteTransformMimicker>("ScrollButtonsMask", go.transform));
            ((Component)App.Get("scrollButtonsMask")).gameObject.AddComponent<RawImage>();
            // Placeholder 4x4 sprites from Blank, named so each one can be told apart.
            App.autoToggleSpriteOn = Blank("auto_on");
            App.autoToggleSpriteOff = Blank("auto_off");
            App.backgroundSprites = new[] { Blank("bg_0"), Blank("bg_1"), Blank("bg_2") };
            App.Set("uiPalletModeButtons", new[] { Blank("pallet_mode_0"), Blank("pallet_mode_1") });
        }

        /// <summary>
        /// Sets the range and the whole-number mode, then adds the change handler as a persistent
        /// listener, as an inspector-wired slider would have.
        /// </summary>
        static void SetSlider(Slider slider, float min, float max, bool whole, UnityAction<float> change)
        {
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = whole;
            slider.onValueChanged.AddPersistentListener(change);
        }

        /// <summary>A bloom mode's button and its sliders, wired to the SliderBloom.</summary>
        static SliderBloom Bloom(SliderBloom slider)
        {
            slider.imgButton.gameObject.AddComponent<Button>().onClick.AddPersistentListener(slider.OnClick);
            // Both listeners discard the slider value and call the SliderBloom's update method,
            // which reads the slider itself.
            slider.sliderMain.onValueChanged.AddPersistentListener(v => slider.UpdateMainSlider());
            slider.sliderAux.onValueChanged.AddPersistentListener(v => slider.UpdateAuxSlider());
            return slider;
        }
    }
}
