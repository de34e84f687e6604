/*
 * Runs the editor's user journeys end to end in the test scene. Each goes from the store, through
 * the download of a placeholder model, to its shelf, into a slot's editor, and back by saving or
 * discarding. The helpers act as a user would: they tap buttons by name, press pointer controls
 * and answer popups. They wait with RunUntil and Frames, and assert each wait, so a timeout fails
 * the test at that step. Expected numbers come from the placeholder models: parts of 128, 96 and
 * 64 pixels shown at twice that width, tab t drawn in grey 255 - 60t, 50 colour buttons and 64
 * shelf slots. Each test ends by checking that the engine host recorded no exception, or only the
 * kind it expects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Newtonsoft.Json.Linq;
using Rallavio;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The shelf's and the editor's jobs, on the placeholder models the server stand-in serves.</summary>
    public class EditorJobTests : GameTest
    {
        /// <summary>
        /// The two catalogue serials used here; Puppy is bought and opened in J10.
        /// </summary>
        const string Kitty = "10-001", Puppy = "10-002";

        App App { get { return Scene.App; } }

        /// <summary>
        /// Runs before every test, since xUnit builds a new instance per test; J19 replaces this
        /// path with DataDir.
        /// </summary>
        public EditorJobTests()
        {
            // As on a phone: the data folder is <storage>/Android/data/<app>/files, the gallery <storage>/Pictures.
            EngineHost.DataPath = Path.Combine(DataDir, "storage", "Android", "data", "app", "files");
            Directory.CreateDirectory(EngineHost.DataPath);
        }

        static void Tap(Component c)
        {
            // OnPointerClick is called straight on the Button with no event data, so no raycast or
            // pointer position is involved.
            c.GetComponent<Button>().OnPointerClick(null);
        }

        static void Tap(Component parent, string button)
        {
            // Inactive children are searched too; First throws when no button has that name, which
            // fails the test at that point.
            parent.GetComponentsInChildren<Button>(true).First(b => b.name == button).OnPointerClick(null);
        }

        /// <summary>A press and release on a control that reads the pointer itself (colour and filter buttons).</summary>
        static void Press(UnityEngine.EventSystems.IPointerDownHandler control)
        {
            control.OnPointerDown(null);
            // Three frames let the control read the pointer and act before the caller goes on.
            Frames(3);
        }

        /// <summary>Taps a button of the popup on screen once it has come in.</summary>
        void Answer(string button)
        {
            PopupManager popups = Scene.PopupManager;
            // Waits until the current popup is ready and holds a button of that name; RunUntil
            // gives false on a timeout, which fails the assert.
            Assert.True(RunUntil(() => popups.currentPopup != null && popups.currentPopup.Ready && popups.currentPopup.GetComponentsInChildren<Button>().Any(b => b.name == button)));
            Tap(popups.currentPopup, button);
        }

        /// <summary>The store's unlock button and the parental gate's sum answered: a grown-up's session.</summary>
        void PassGate()
        {
            Scene.Store.OnBtnUnlockStoreClick();
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupParentalGate gate && gate.Ready));
            PopupBase gate = Scene.PopupManager.currentPopup;
            // The question's words that start with a digit are parsed as the two numbers, and the
            // answer is their product: with 3 and 4 in the question, 12 is typed.
            int[] sum = ((Text)gate.Get("txtQuestion")).text.Split(' ').Where(w => char.IsDigit(w[0])).Select(int.Parse).ToArray();
            ((InputField)gate.Get("inputAnswer")).text = (sum[0] * sum[1]).ToString();
            Answer("BtnConfirm");
            Assert.True(Settings.ParentalGateValidated);
        }

        /// <summary>
        /// From the store as the user goes: the model's slot, Play on its screen (the first time
        /// downloads it), and again (its shelf). The placeholder's parts get links as a real model's
        /// have: Body and Head share a colour, the Hat follows the Body and shows at random.
        /// </summary>
        void OpenShelf(string serial = Kitty, bool preview = false)
        {
            // Two passes. The first tap on Play fetches the model when its JSON is absent. The
            // second opens its shelf, or the store item's preview when preview is set.
            for (int i = 0; i < 2; i++)
            {
                List<IAPSlot> slots = (List<IAPSlot>)Scene.Store.Get("iapSlots");
                Assert.True(RunUntil(() => Scene.Store.Ready && !Scene.Store.IsBusy() && slots.Any(s => s.storeItem.modelSerial == serial)));
                Tap(slots.First(s => s.storeItem.modelSerial == serial));
                Frames(5);
                if (i == 1 && preview) Scene.Store.OnItemPreviewClick(IAPManager.Instance.GetStoreItemByModelSerial(serial));
                else Tap(Scene.Store.btnPlay);
                // The links are written only when the JSON was missing before this call, so they
                // go in once per serial and later opens read the edited file.
                if (i == 0 && !File.Exists(FileUtils.JSONFilePathFS(serial)))
                {
                    Assert.True(RunUntilDone(() => FileUtils.HasBasicFilesOnPdFolder(serial) && Scene.Store.Ready));
                    JObject model = JObject.Parse(File.ReadAllText(FileUtils.JSONFilePathFS(serial)));
                    // Body and Head share colour link 1, the Body gets part link 1, and the Hat
                    // gets part link 2 with a timed display (dVar 1). J11 and J13 depend on these
                    // when one colour or grade spreads to other parts.
                    model["parts"]["Body"]["colorLink"] = model["parts"]["Head"]["colorLink"] = 1;
                    model["parts"]["Body"]["partLink"] = 1;
                    model["parts"]["Hat"]["partLink"] = 2;
                    model["parts"]["Hat"]["dVar"] = 1;
                    model["parts"]["Hat"]["dVar1"] = 50;
                    model["parts"]["Hat"]["dVar2"] = 5;
                    File.WriteAllText(FileUtils.JSONFilePathFS(serial), model.ToString());
                }
            }
            Assert.True(RunUntilDone(() => Scene.UIManager.ShelfScreenReady));
        }

        /// <summary>
        /// Inactive slots are included, so the count is the whole shelf rather than the visible
        /// page.
        /// </summary>
        UIShelfSlot[] ShelfSlots { get { return Scene.UIManager.shelfSlotParent.GetComponentsInChildren<UIShelfSlot>(true); } }

        /// <summary>Taps a shelf slot and waits for the editor, its help or tips gone.</summary>
        void OpenSlot(int id)
        {
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady));
            Tap(ShelfSlots[id]);
            Assert.True(RunUntil(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.EDIT && App.IsRunning, 600));
            // Seventy-five frames pass once the editor runs, before the wait for the help panel
            // and popups to be idle.
            Frames(75);
            Assert.True(RunUntil(() => !Scene.HelpPanel.IsBusy && !Scene.PopupManager.IsBusy, 900));
        }

        void Open(int id = 0)
        {
            // The common start: the store, Kitty's shelf (downloaded first if needed), then the
            // editor on slot id.
            StartToStore();
            OpenShelf();
            OpenSlot(id);
        }

        TMenu Menu(string part)
        {
            // The editor's TMenu list is read through its private field; First throws if the part
            // has no menu.
            return ((List<TMenu>)App.Get("tMenus")).First(t => t.part.name == part);
        }

        PartImage Image(string part)
        {
            // partsMap has no entry for the Background, so asking for it here throws.
            return App.partsMap.First(p => p.Key.name == part).Value;
        }

        /// <summary>Picks a part and colours it with a button; the colour has blended in after.</summary>
        Color Colour(string part, int button)
        {
            // Tapping the part's menu first makes it the target of the colour buttons. The thirty
            // frames after the press let the colour blend finish before it is read.
            Tap(Menu(part));
            Frames(2);
            Press(App.colorButtonItems[button]);
            Frames(30);
            return App.colorButtonItems[button].GetColor();
        }

        /// <summary>Save mode, then Save: the slot is written and the editor goes back to the shelf.</summary>
        void Save()
        {
            // BtnSave only opens the save panel; its BtnConfirm writes the slot.
            Tap(App.transform, "BtnSave");
            Assert.True(RunUntil(() => App.savePanel.activeSelf));
            Tap(App.savePanel.transform, "BtnConfirm");
            // After a save the game offers gems, behind the parental gate: closed.
            Answer("BtnClose");
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady && !App.IsRunning && !Scene.PopupManager.IsBusy, 900));
        }

        /// <summary>Save mode, then Discard and its popup's confirm: back to the shelf.</summary>
        void Discard()
        {
            Tap(App.transform, "BtnSave");
            Assert.True(RunUntil(() => App.savePanel.activeSelf));
            Tap(App.savePanel.transform, "BtnDiscard");
            Answer("BtnConfirm");
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady && !App.IsRunning, 900));
        }

        static SlotSaveData Saved(int id, string serial = Kitty)
        {
            // Reads the slot straight from the model's save file, so assertions see what was
            // written to disk rather than the editor's state.
            return JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS(serial)))[id];
        }

        /// <summary>The texture the part's material shows: its width and its one grey, -1 when not one grey.</summary>
        static (int, int) Shown(PartImage part)
        {
            // The red channel stands for the grey, as the placeholder frames have equal red, green
            // and blue; a texture of mixed pixels gives -1.
            Texture2D texture = (Texture2D)part.mat.GetTexture("_TextureMap");
            Color32[] pixels = texture.GetPixels32();
            return (texture.width, pixels.All(p => p.Equals(pixels[0])) ? pixels[0].r : -1);
        }

        static void AssertColour(Color expected, Color actual)
        {
            // Only red, green and blue are compared; alpha is left out.
            Assert.Equal((expected.r, expected.g, expected.b), (actual.r, actual.g, actual.b));
        }

        [Fact]
        public void J10_Shelf()
        {
            StartToStore();
            PassGate();
            OpenShelf();
            // A new model's save file has 64 slots, one per shelf slot. Each slot shows the
            // 3-pixel-wide default_N picture from the archive.
            Assert.Equal(64, JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS(Kitty))).Count);
            Assert.Equal(64, ShelfSlots.Length);
            Assert.All(ShelfSlots, s => Assert.True(s.IsReady && s.image.texture.width == 3));
            // A new user's gems tutorial, up since the store came in, is closed first: the shelf doesn't move under it.
            Tap((Component)Scene.GemsManager.Get("gemsTutorial"), "BtnClose");
            Assert.True(RunUntil(() => !Scene.GemsManager.Busy));

            // A swipe to the next page, unpaid, lands on the shelves' offer: the Pro panel; closing it comes back to page one.
            Input.SetMouse(new Vector3(900, 500), true);
            Frames(2);
            Input.SetMouse(new Vector3(100, 500), true);
            Frames(1);
            Input.SetMouse(new Vector3(100, 500), false);
            Assert.True(RunUntil(() => Scene.ProPanel.myIAPPanel.activeSelf));
            // While the Pro panel is up the page index reads -1; closing the panel brings it back
            // to 0.
            Assert.Equal(-1, Scene.UIManager.pageIndex);
            Scene.ProPanel.ClosePanel();
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady));
            Assert.Equal(0, Scene.UIManager.pageIndex);

            OpenSlot(0);
            // Four menus including the Background, but only three part images. 256, 192 and 128
            // are the Body, Head and Hat sizes doubled, and 255 is the grey of tab 0.
            Assert.Equal(new[] { "Background", "Body", "Head", "Hat" }, ((List<TMenu>)App.Get("tMenus")).Select(t => t.part.name));
            Assert.False(Menu("Hat").gameObject.activeSelf);
            Assert.Equal(50, App.colorButtonItems.Count);
            Assert.Equal(3, App.partsMap.Count);
            Assert.Equal(new[] { (256, 255), (192, 255), (128, 255) }, new[] { "Body", "Head", "Hat" }.Select(p => Shown(Image(p))));
            // The first model's GPU frame textures are kept here so that, once the second model
            // opens, they can be checked as gone.
            Texture2D[] textures = (Texture2D[])App.GetComponent<GPUBuffer>().Get("gpuFrames");

            // Back to the shelf (discarding), to the store, and a second model bought and opened.
            Discard();
            Frames(30);
            Tap(Scene.UIManager.shelfSlotParent.parent.parent, "BtnBack");
            Assert.True(RunUntil(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP && Scene.Store.Ready, 900));
            UnityEngine.Purchasing.StandInBilling.Paid = true;
            IAPManager.Instance.PurchaseWithModelSerial(Puppy);
            Frames(2);
            OpenShelf(Puppy);
            OpenSlot(1);
            Assert.Equal(Puppy, App.itemData.model);
            // partsMap's keys are the gameData parts themselves: its last key is the very Hat
            // object of the model that was opened.
            Assert.Same(App.gameData.parts["Hat"], App.partsMap.Keys.Last());
            // The first model's frame textures are gone with it.
            Assert.All(textures, t => Assert.True(t == null));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J11_ColourAPart()
        {
            Open();
            // Button 7 on the Body must reach the Head by the colour link and the Hat by its part
            // link. The Head's menu and save data must record the same colour, and the Head button
            // index 7.
            Color colour = Colour("Body", 7);
            foreach (string part in new[] { "Body", "Head", "Hat" })
            {
                AssertColour(colour, Image(part).GetColor());
            }
            AssertColour(colour, Menu("Head").currentColor);
            AssertColour(colour, App.CurrentSaveData.GetColor("Body"));
            AssertColour(colour, App.CurrentSaveData.GetColor("Head"));
            Assert.Equal(7, App.CurrentSaveData.GetButtonIndex("Head"));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J12_SwitchAPartsPattern()
        {
            Open();
            Tap(Menu("Head"));
            Frames(2);
            List<TabItem> tabs = (List<TabItem>)App.Get("rightTabItems");
            // Only the three tabs the model defines are active among the tab buttons.
            Assert.Equal(new[] { "Head_Tab0", "Head_Tab1", "Head_Tab2" }, tabs.Where(t => t.gameObject.activeSelf).Select(t => t.GetName()));
            Tap(tabs[2]);
            Assert.Equal(2, App.CurrentSaveData.GetTabID("Head"));
            // The Head's tab 2 is drawn 96 * 2 = 192 wide in grey 255 - 60 * 2 = 135. The Body
            // keeps tab 0: 256 wide, grey 255.
            Assert.True(RunUntil(() => Shown(Image("Head")) == (192, 135)));
            Assert.Equal((256, 255), Shown(Image("Body")));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J13_GradeAndPallets()
        {
            StartToStore();
            PassGate();
            OpenShelf();
            OpenSlot(0);
            Colour("Body", 3);
            // Grade 6 set on the Body must reach the Head through the colour link. The buttons
            // then show pallet 6, so button 3 and the Body both match pallets[6].colors[3].
            Slider grade = (Slider)App.Get("colorGradeSlider");
            grade.value = 6;
            Assert.Equal(6, Image("Body").sliderValue);
            Assert.Equal(6, Image("Head").sliderValue);
            AssertColour(App.gameData.pallets[6].colors[3].ToUnityColor(), App.colorButtonItems[3].GetColor());
            AssertColour(App.colorButtonItems[3].GetColor(), Image("Body").GetColor());

            // The pallet mode changes after the reset popup's confirm: colours back to white, the custom pallets' buttons.
            Tap((Component)App.Get("palletModeButton"), "Button");
            Answer("BtnConfirm");
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));
            Assert.Equal(1, App.CurrentSaveData.palletMode);
            Assert.True(((GameObject)App.Get("ColorPallet_BG")).activeSelf);
            AssertColour(Color.white, Image("Body").GetColor());
            Transform pallet = ((GameObject)App.Get("ColorPallet_BG")).transform;
            // In custom pallet mode one Next shows the label 2 and gives the buttons pallet 10's
            // colours.
            Tap(pallet, "BtnNext");
            Assert.Equal("2", ((Text)App.Get("uiColorPalletNum")).text);
            AssertColour(App.gameData.pallets[10].colors[0].ToUnityColor(), App.colorButtonItems[0].GetColor());

            // Before the first pallet: unpaid, the Pro panel offers more, and the pallets wrap to the last.
            Tap(pallet, "BtnPrev");
            // The first Prev goes back to the first pallet. The second wraps to NumColorPallets -
            // 1 and, with nothing paid, opens the Pro panel.
            Tap(pallet, "BtnPrev");
            Assert.Equal(Settings.NumColorPallets - 1, App.CurrentSaveData.palletIndex);
            Assert.True(Scene.ProPanel.myIAPPanel.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J14_PlayAndTurnTheModel()
        {
            Open();
            HashSet<int> frames = new HashSet<int>();
            // Frames are collected until one repeats with all 15 seen. RunUntil's result is not
            // asserted; the sorted set is.
            RunUntil(() => !frames.Add(App.currentFrame) && frames.Count == 15, 600);
            Assert.Equal(Enumerable.Range(0, 15), frames.OrderBy(f => f));

            // Paused by the switch, the slider turns the model; a swipe turns it a frame.
            Tap(App.autoToggleButton, "Button");
            Assert.Same(App.autoToggleSpriteOff, App.autoToggleButton.sprite);
            Frames(10);
            // With play paused, slider value 3 shows frame 3; the 100-pixel drag to the left then
            // moves the model one frame on, to 4.
            App.autoToggleSlider.value = 3;
            Frames(10);
            Assert.Equal(3, App.currentFrame);
            PreviewPanel preview = App.GetComponent<PreviewPanel>();
            // The drag is only read after OnPointerDown on the gesture validator.
            preview.gestureValidator.OnPointerDown(null);
            Input.SetMouse(new Vector3(500, 500), true);
            Frames(1);
            Input.SetMouse(new Vector3(400, 500), true);
            Frames(1);
            Input.SetMouse(new Vector3(400, 500), false);
            Frames(10);
            Assert.Equal(4, App.currentFrame);

            // Playing again, a touch on the slider's handle stops it.
            Tap(App.autoToggleButton, "Button");
            Assert.Same(App.autoToggleSpriteOn, App.autoToggleButton.sprite);
            App.autoToggleSlider.GetComponentInChildren<SliderHandleBehaviour>().OnPointerDown(null);
            // The frame is taken after the handle is touched, and 30 frames later it must not have
            // moved.
            int frame = App.currentFrame;
            Frames(30);
            Assert.Equal(frame, App.currentFrame);

            // A part on a timed display shows for its time, then hides for as long, in turn.
            PartImage head = Image("Head");
            // The Head gets a dVar1 of 0.5 and a timed display tied to the Body. Its material's
            // _Show must then go 1, 0, 1, each within 30 frames.
            App.gameData.parts["Head"].dVar1 = 0.5f;
            head.InitTimedDisplay(Image("Body"));
            foreach (int show in new[] { 1, 0, 1 }) Assert.True(RunUntil(() => head.mat.GetInt("_Show") == show, 30));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J15_FullScreenPreview()
        {
            Open();
            PreviewPanel preview = App.GetComponent<PreviewPanel>();
            // The preview button turns full screen on and sets the GlobalZoomOut flag; the capture
            // panel follows.
            Tap(App.previewButton.transform);
            Assert.True(App.isFullscreen);
            Assert.True(App.globalPanel[0].GetBool("GlobalZoomOut"));
            Assert.True(RunUntil(() => App.capturePanel.activeSelf));

            // The first time, the preview's help tip shows for a while and the controls wait for it.
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is TipWelcome && preview.lockControls, 300));
            Assert.True(RunUntil(() => !preview.lockControls && !Scene.PopupManager.IsBusy, 300));
            Assert.False(Scene.ProPanel.myIAPPanel.activeSelf);

            // Two fingers apart zoom in; moved together they pan.
            Input.SetTouches(new Vector2(400, 800), new Vector2(600, 800));
            preview.gestureValidator.OnPointerDown(null);
            Frames(1);
            // The fingers go from 200 to 600 pixels apart, which zooms, and their midpoint rises
            // from y 800 to 900, which pans. SetTouches() with no touches lifts them.
            Input.SetTouches(new Vector2(300, 900), new Vector2(900, 900));
            Frames(20);
            Input.SetTouches();
            Frames(1);
            Assert.True(preview.rootPanel.localScale.x > 1.2f);
            Assert.True(preview.rootPanel.anchoredPosition.y > 218);

            Tap(App.previewButton.transform);
            Assert.False(App.isFullscreen);
            Assert.True(RunUntil(() => preview.rootPanel.localScale.x < 1.01f));

            // The next time, unpaid: an interstitial, and the Pro panel.
            Tap(App.previewButton.transform);
            Assert.True(RunUntil(() => Scene.ProPanel.myIAPPanel.activeSelf));
            Assert.Contains(AdinCube.Calls, c => c.Contains("Interstitial.Show"));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J16_SaveOrDiscardASlot()
        {
            // Slot 2 is used so that the save writes an entry other than the first.
            Open(2);
            Color colour = Colour("Body", 5);
            Tap(Menu("Head"));
            Frames(2);
            Tap(((List<TabItem>)App.Get("rightTabItems"))[1]);
            App.GetComponent<PreviewPanel>().inputSlotName.text = "Mine";
            Save();

            // The saved entry holds the colour, button 5, the Head's tab 1, the name and a picture
            // file. The shelf slot's new picture is a quarter of the screen's width.
            SlotSaveData saved = Saved(2);
            AssertColour(colour, saved.GetColor("Body"));
            Assert.Equal(5, saved.GetButtonIndex("Body"));
            Assert.Equal(1, saved.GetTabID("Head"));
            Assert.Equal("Mine", saved.slotName);
            Assert.True(File.Exists(saved.image));
            Assert.Equal(Screen.width / 4, ShelfSlots[2].image.texture.width);
            Assert.Equal("Mine", ShelfSlots[2].tagText.text);

            OpenSlot(2);
            AssertColour(colour, Image("Body").GetColor());
            Assert.Equal(1, App.gameData.parts["Head"].activeTabIndex);
            Assert.Equal("Mine", App.GetComponent<PreviewPanel>().inputSlotName.text);

            // Changes discarded leave the slot as saved.
            byte[] before = File.ReadAllBytes(FileUtils.SaveFilePathFS(Kitty));
            Colour("Body", 9);
            Discard();
            Assert.Equal(before, File.ReadAllBytes(FileUtils.SaveFilePathFS(Kitty)));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J17_ColourFilter()
        {
            Open();
            Tap(App.btnTMenuFilter);
            Assert.True(App.scrollViewFilters.gameObject.activeSelf);
            List<UIFilterButton> buttons = App.filterControl.filterButtons;
            // Four filter buttons; the one at index 2 is Filter_Mono.
            Assert.Equal(4, buttons.Count);
            Press(buttons[2]);
            Slider intensity = (Slider)App.filterControl.Get("filterIntensitySlider");
            // Intensity 0.5 is saved. On reopening it is restored to the slider and to the
            // effect's blend amount, compared to three decimals.
            intensity.value = 0.5f;
            AmplifyColorEffect effect = (AmplifyColorEffect)App.filterControl.Get("amplifyColor");
            Assert.True(RunUntil(() => effect.LutTexture != null && effect.LutTexture.name == "Filter_Mono"));
            Assert.Equal("Filter_Mono", App.CurrentSaveData.filterName);
            Save();
            Assert.Equal(("Filter_Mono", 0.5f), (Saved(0).filterName, Saved(0).filterIntensity));

            OpenSlot(0);
            Assert.Equal("Filter_Mono", effect.LutTexture.name);
            Assert.Equal(0.5f, intensity.value);
            Assert.Equal(0.5f, effect.BlendAmount, 3);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J18_BloomAndGlare()
        {
            Open();
            Tap(App.btnTMenuBloom);
            Assert.True(App.scrollViewBloom.gameObject.activeSelf);
            AppBloomControl bloom = App.bloomControl;
            // The glare button selects GLARE mode; intensity 5 and glare type 1 are then set and
            // must come back after a reopen.
            Tap(bloom.sliderLensGlare.imgButton);
            bloom.sliderBloom.sliderMain.value = 5;
            Tap(bloom.sliderLensGlare.transform, "Glare1");
            Assert.True(bloom.amplifyBloom.enabled);
            Assert.Equal(5, bloom.amplifyBloom.OverallIntensity);
            Assert.Equal((AmplifyBloom.GlareLibType)1, bloom.amplifyBloom.LensGlareInstance.CurrentGlare);
            Save();
            SlotSaveData.BloomSettingsData saved = Saved(0).bloomData;
            Assert.Equal((AppBloomControl.Mode.GLARE, 5f, (AmplifyBloom.GlareLibType)1), (saved.mode, saved.bloomIntensity, saved.glareType));

            OpenSlot(0);
            Assert.Equal(AppBloomControl.Mode.GLARE, bloom.currentMode);
            Assert.Equal(5, bloom.amplifyBloom.OverallIntensity);
            Assert.Equal((AmplifyBloom.GlareLibType)1, bloom.amplifyBloom.LensGlareInstance.CurrentGlare);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J19_ScreenshotGifAndShare()
        {
            // A plain data folder, as the README's ./data: the pictures go to its Pictures/Rallavio.
            EngineHost.DataPath = DataDir;
            Open();
            Tap(App.previewButton.transform);
            // The first preview's help tip comes and goes first.
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is TipWelcome, 300));
            Assert.True(RunUntil(() => App.capturePanel.activeSelf && !Scene.PopupManager.IsBusy && !App.GetComponent<PreviewPanel>().lockControls, 600));
            List<(int, int)> sizes = new List<(int, int)>();
            // Each capture button shares one file: full size 1080x1920, half 540x960, transparent
            // at full size, and the GIF at a quarter, 270x480. The screen itself must still be
            // 1080x1920 afterwards.
            foreach (string button in new[] { "BtnFullSize", "BtnHalfSize", "BtnTransparent", "BtnGIF" })
            {
                // Shared.Count, taken before each capture, lets the wait notice the new share.
                int shared = Rallavio.GeneralSharing.Shared.Count;
                Tap(App.capturePanel.transform);
                Answer(button);
                Assert.True(RunUntil(() => Rallavio.GeneralSharing.Shared.Count > shared && !App.screenshotControl.generatingAnim, 900));
                string path = Rallavio.GeneralSharing.Shared.Last().path;
                Texture2D image = new Texture2D(2, 2);
                Assert.True(image.LoadImage(File.ReadAllBytes(path)));
                sizes.Add((image.width, image.height));
                // The second share earns the offer of a video for an extra gem: declined.
                if (sizes.Count == 2)
                {
                    Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupRewardVideo));
                    Answer("BtnClose");
                }
                Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));
            }
            Assert.Equal(new[] { (1080, 1920), (540, 960), (1080, 1920), (270, 480) }, sizes);
            Assert.EndsWith(".gif", Rallavio.GeneralSharing.Shared.Last().path);
            Assert.All(Rallavio.GeneralSharing.Shared, s => Assert.Equal(Path.Combine(DataDir, "Pictures", "Rallavio"), Path.GetDirectoryName(Path.GetFullPath(s.path))));
            Assert.Equal((1080, 1920), (Screen.width, Screen.height));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J20_BackgroundPicture()
        {
            Open();
            string picture = Path.Combine(DataDir, "picked.png");
            File.WriteAllBytes(picture, new Texture2D(8, 6).EncodeToPNG());
            ImageAndVideoPicker.AndroidPicker.ImagePath = picture;
            App.picBackgroundControl.PickImage();
            Assert.True(RunUntilDone(() => App.picBackgroundControl.isActive));
            Assert.Equal(8, App.picBackgroundControl.image.texture.width);
            Assert.Equal(picture, App.CurrentSaveData.bgImg);
            Save();
            Assert.Equal(picture, Saved(0).bgImg);

            OpenSlot(0);
            Assert.True(RunUntilDone(() => App.picBackgroundControl.isActive));
            // Removing the picture hides the image and clears bgImg to an empty string.
            App.picBackgroundControl.RemoveImage(true);
            Assert.False(App.picBackgroundControl.image.gameObject.activeSelf);
            Assert.Equal("", App.CurrentSaveData.bgImg);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J21_Help()
        {
            StartToStore();
            OpenShelf();
            Tap(ShelfSlots[0]);

            // The first edit plays the help pages once round, then closes it.
            HelpPanel help = Scene.HelpPanel;
            Assert.True(RunUntil(() => help.IsBusy, 600));
            Transform[] pages = (Transform[])help.Get("textImages");
            Assert.True(RunUntil(() => pages[1].gameObject.activeSelf, 300));
            Assert.True(RunUntil(() => !help.IsBusy, 900));
            Assert.False(Settings.FirstEdit);
            // The help button toggles the panel: one tap opens it and the next closes it.
            Tap(App.helpButton.transform);
            Assert.True(help.IsBusy);
            Tap(App.helpButton.transform);
            Assert.False(help.IsBusy);

            // With tips on, the next edit opens with the welcome tips: next, prev, "don't show again", close.
            Settings.ShowTipsWelcome = true;
            Discard();
            Tap(ShelfSlots[1]);
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is TipWelcome, 600));
            Answer("BtnNext");
            Assert.Equal(1, Scene.PopupManager.currentPopupIdx);
            Tap(Scene.PopupManager.currentPopup, "BtnPrev");
            Assert.Equal(0, Scene.PopupManager.currentPopupIdx);
            // The Toggle is the "don't show again" box, and tapping it clears ShowTipsWelcome at
            // once.
            Tap(Scene.PopupManager.currentPopup, "Toggle");
            Assert.False(Settings.ShowTipsWelcome);
            Tap(Scene.PopupManager.currentPopup, "BtnClose");
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy && Scene.PopupManager.GetComponentsInChildren<TipWelcome>().Length == 0));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J22_LiveAdjustTools()
        {
            Open();
            Tap(Menu("Body"));
            Frames(2);
            // Scale slider value 1 reads as 0.62, and every part gets that scaleAdjust with
            // xAdjust 10. The Body's width is its sizeX of 128 * 4 = 512, times 0.62, times 2:
            // 634.88.
            App.liveScaleSlider.value = 1;
            App.inputLivePositionX.text = "10";
            App.inputLivePositionX.onEndEdit.Invoke("10");
            Assert.Equal("Scale Adjust: 0.62", App.liveScaleText.text);
            Assert.All(App.partsMap.Keys, p => Assert.Equal((0.62f, 10), (p.scaleAdjust, p.xAdjust)));
            Assert.Equal(128 * 4 * 0.62f * 2, Image("Body").image.rectTransform.sizeDelta.x, 2);

            // Parallax typed in for the Body: it moves across the turn.
            LiveTools tools = LiveTools.Instance;
            // Each value is set in the field and then sent through onEndEdit, which is the event
            // that applies it.
            tools.inputParallax.text = "1";
            tools.inputParallax.onEndEdit.Invoke("1");
            tools.inputPVar2.text = "140";
            tools.inputPVar2.onEndEdit.Invoke("140");
            Assert.True(tools.liveParallaxContainer.activeSelf);
            Assert.Equal((1, 140f), (App.gameData.parts["Body"].parallax, App.gameData.parts["Body"].pVar2));
            HashSet<float> xs = new HashSet<float>();
            // After 60 frames the Body's x position is sampled until one value repeats; more than
            // five distinct values show it moving across the turn.
            Frames(60);
            RunUntil(() => !xs.Add(Image("Body").image.rectTransform.anchoredPosition.x) && xs.Count > 5, 300);
            Assert.True(xs.Count > 5);
            Assert.Empty(EngineHost.Exceptions);
        }

        // The saved background: its grade and graded colour are kept when another part is picked before saving.
        [Fact]
        public void TheBackgroundsGradeIsSavedWhateverPartIsPicked()
        {
            Open();
            // Button 4 on the Background, then grade 7: the background's colour becomes the graded
            // one, which differs from the button's.
            Color colour = Colour("Background", 4);
            ((Slider)App.Get("colorGradeSlider")).value = 7;
            Frames(15);
            Color graded = App.backgroundColor.color;
            Assert.NotEqual(colour, graded);
            // Picking the Body before saving must not drop the Background's grade or graded
            // colour.
            Tap(Menu("Body"));
            Save();
            Assert.Equal(7, Saved(0).GetSliderValue("Background"));
            AssertColour(graded, Saved(0).GetColor("Background"));

            OpenSlot(0);
            // On reopening, the grade is back in bgSliderValue, and after 15 frames the graded
            // colour is shown again.
            Assert.Equal(7, App.bgSliderValue);
            Frames(15);
            AssertColour(graded, App.backgroundColor.color);
            // Picking the background's TMenu throws in its highlight (the background has no part image): left as it is.
            Assert.All(EngineHost.Exceptions, e => Assert.IsType<KeyNotFoundException>(e));
        }

        // In preview mode the model holds its frame 7, and turning it or a locked pattern offers the model instead.
        [Fact]
        public void PreviewModeHoldsFrameSevenAndOffersTheModel()
        {
            StartToStore();
            PassGate();
            OpenShelf(Kitty, true);
            OpenSlot(0);
            Assert.True(Settings.IsPreview);
            Frames(30);
            // Preview mode holds frame 7: setting the slider to 3 snaps it back to 7 and brings up
            // the buy-model popup.
            Assert.Equal(7, App.currentFrame);
            App.autoToggleSlider.value = 3;
            Assert.Equal(7, App.autoToggleSlider.value);
            Assert.Equal(7, App.currentFrame);
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupBuyModel));
            Answer("BtnClose");
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));

            Tap(Menu("Head"));
            Frames(2);
            // Tab 1 of the preview set carries _LOCK. Tapping it leaves the Head on tab 0 and
            // offers the model.
            TabItem locked = ((List<TabItem>)App.Get("rightTabItems"))[1];
            Assert.Equal("Head_Tab1_LOCK", locked.GetName());
            Tap(locked);
            Assert.Equal(0, App.CurrentSaveData.GetTabID("Head"));
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupBuyModel));
            Assert.Empty(EngineHost.Exceptions);
        }

        // An empty save file gives the model fresh slots; a second tap while a slot opens is ignored.
        [Fact]
        public void AnEmptySaveFileGivesFreshSlotsAndASecondTapIsIgnored()
        {
            StartToStore();
            // With the save file emptied, opening the shelf must still leave 64 slots in it.
            File.WriteAllText(FileUtils.SaveFileSavePath(Kitty), "");
            OpenShelf();
            Assert.Equal(64, JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS(Kitty))).Count);
            // Slot 4 is tapped two frames after slot 3. The editor must open on slot 3 with the
            // model's 4 menus and 50 colour buttons.
            Tap(ShelfSlots[3]);
            Frames(2);
            Tap(ShelfSlots[4]);
            Assert.True(RunUntil(() => App.IsRunning, 600));
            Frames(90);
            Assert.Equal(3, App.currentSaveSlotIndex);
            Assert.Equal(4, ((List<TMenu>)App.Get("tMenus")).Count);
            Assert.Equal(50, App.colorButtonItems.Count);
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
