/*
 * Drives the running game through whole user journeys and checks the results: gems, rewarded and
 * interstitial ads, the settings and data-consent panels, translated texts, scene loading, debug
 * behaviours and a payment example menu. Each test starts the game through the GameTest base, acts
 * by tapping buttons or calling game methods, and advances frames with RunUntil, RunUntilDone or
 * Frames until a condition holds. The game reaches a local server; the tests read that server's
 * user coins through Server and read recorded ad calls and opened URLs from static logs. The
 * private helpers chain into each other: OpenEditor, then Preview, Save or Discard, which rely on
 * Answer, ClosePro and Tap to clear the popups that come up on the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Rallavio;
using Rallavio.Ads;
using Rallavio.UI.DataConsent;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using Rallavio.UI.SettingsPanel;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>Gems, ads, settings, texts, scene loading, the debug behaviours and the Facebook pay example.</summary>
    public class MiscJobTests : GameTest
    {
        /// <summary>
        /// Searches inactive children too, so a button can be found before its panel is shown;
        /// First throws when no button has that name, which fails the test.
        /// </summary>
        static void Tap(Component parent, string button)
        {
            parent.GetComponentsInChildren<Button>(true).First(b => b.name == button).OnPointerClick(null);
        }

        string Counter()
        {
            // The on-screen gem counter, which animates toward the value and can lag behind
            // GemsManager.Gems.
            return ((Text)Scene.GemsManager.Get("txtGems")).text;
        }

        bool? AddGems(int amount)
        {
            // Null until the callback runs; the wait below ends on any answer, and the answer
            // itself is returned for the caller to assert.
            bool? added = null;
            Scene.GemsManager.AddGems(amount, GemsManager.ITEM_GEMS, GemsManager.SUB_ITEM_FREE_GEM, ok => added = ok);
            Assert.True(RunUntilDone(() => added != null));
            return added;
        }

        int Coins()
        {
            // Reads under a lock on Server so the read does not interleave with other code holding
            // the same lock; Single fails if the server has more than one user.
            lock (Server) return Server.Users.Single().Coins;
        }

        [Fact]
        public void J33_Gems()
        {
            StartToStore();
            GemsManager gems = Scene.GemsManager;
            GemsTutorial tutorial = (GemsTutorial)gems.Get("gemsTutorial");
            Assert.True(RunUntil(() => tutorial.Visible));
            // The server and GemsManager already hold 10 while the counter still shows "0"; the
            // next line waits for it to count up.
            Assert.Equal((10, 10, "0"), (Coins(), GemsManager.Gems, Counter()));
            Assert.True(RunUntil(() => Counter() == "10"));
            Tap(gems, "BtnGems");
            // Tapping the gems button is what dismisses the tutorial, both its object and its
            // Visible flag.
            Assert.True(RunUntil(() => !tutorial.gameObject.activeSelf && !tutorial.Visible));

            Assert.True(AddGems(5));
            // 10 + 5: the add reaches the server as well as the local value.
            Assert.Equal(15, Coins());
            Assert.Equal(15, GemsManager.Gems);
            gems.AnimateGemsValue();
            Assert.True(RunUntil(() => Counter() == "15"));
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>
        /// Gems added while the server is down are counted locally and sent together with the next
        /// add.
        /// </summary>
        [Fact]
        public void GemsTheServerMissesAreKeptAndDeliveredWithTheNextAdd()
        {
            StartToStore();
            Assert.True(RunUntilDone(() => Coins() == 10));
            int port = Server.Port;
            Server.Stop();
            // The add still reports success with no server: 10 + 3 = 13 in total, of which 3 are
            // held only locally.
            Assert.True(AddGems(3));
            Assert.Equal(13, GemsManager.Gems);
            Assert.Equal(3, GemsManager.LocalGems);

            // The same port is reused so the game reaches the restarted server; adding 2 then
            // sends 3 + 2, giving 15 on the server and clearing the local count.
            Server.Start(port);
            Assert.True(AddGems(2));
            Assert.Equal(15, Coins());
            Assert.Equal(0, GemsManager.LocalGems);
            Assert.Equal(15, GemsManager.Gems);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void TheGemsTutorialIsForANewUserOnly()
        {
            StartToStore();
            Assert.True(RunUntilDone(() => Coins() == 10));
            Restart();
            // A restart makes the user known, so the counter comes up at 10 with no tutorial
            // shown.
            Assert.True(RunUntilDone(() => Counter() == "10" && IAPScreen.TopButtonsVisible));
            Assert.False(((GemsTutorial)Scene.GemsManager.Get("gemsTutorial")).Visible);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>Answers the parental gate popup that is up.</summary>
        void PassGate()
        {
            PopupManager manager = Scene.PopupManager;
            Assert.True(RunUntil(() => manager.currentPopup is PopupParentalGate && manager.currentPopup.Ready));
            string question = manager.currentPopup.GetComponentsInChildren<Text>().First(t => t.name == "txtQuestion").text;
            // Every run of digits in the question is read in order; the first two are multiplied,
            // e.g. a question holding 6 and 7 is answered 42.
            int[] numbers = Regex.Matches(question, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
            manager.currentPopup.GetComponentInChildren<InputField>().text = (numbers[0] * numbers[1]).ToString();
            Tap(manager.currentPopup, "BtnConfirm");
        }

        /// <summary>Taps a button of the popup of that type once it has come in.</summary>
        void Answer<T>(string button) where T : PopupBase
        {
            PopupManager popups = Scene.PopupManager;
            // Ready is waited for as well, since taps on a popup that is still coming in are not
            // relied on.
            Assert.True(RunUntil(() => popups.currentPopup is T && popups.currentPopup.Ready));
            Tap(popups.currentPopup, button);
        }

        /// <summary>From the store: the model's slot and Play (the first time downloads it, the second opens its shelf), then a shelf slot.</summary>
        void OpenEditor(string serial = "10-001")
        {
            // At most two passes: the first Play downloads the model, the second opens its shelf;
            // the loop ends early once the shelf screen is ready.
            for (int i = 0; i < 2 && !UIManager.Instance.ShelfScreenReady; i++)
            {
                Assert.True(RunUntilDone(() => Scene.Store.Ready));
                ((List<IAPSlot>)Scene.Store.Get("iapSlots")).First(s => s.storeItem.modelSerial == serial).GetComponent<Button>().OnPointerClick(null);
                // A few frames let the slot selection take effect before Play is pressed.
                Frames(5);
                Scene.Store.btnPlay.GetComponent<Button>().OnPointerClick(null);
                // Either way the pass ends: after a download the store is ready again, after an
                // open the shelf is.
                Assert.True(RunUntilDone(() => FileUtils.HasBasicFiles(serial) && (Scene.Store.Ready || UIManager.Instance.ShelfScreenReady)));
            }
            Assert.True(RunUntilDone(() => UIManager.Instance.ShelfScreenReady));
            Scene.UIManager.shelfSlotParent.GetComponentsInChildren<UIShelfSlot>(true)[0].GetComponent<Button>().OnPointerClick(null);
            // Up to 600 and then 900 frames, as opening the editor and its first help and popups
            // take longer than the default wait.
            Assert.True(RunUntil(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.EDIT && App.IsRunning, 600));
            Assert.True(RunUntil(() => !Scene.HelpPanel.IsBusy && !Scene.PopupManager.IsBusy, 900));
        }

        /// <summary>Save mode, then Discard and its popup's confirm: the editor leaves for the shelf.</summary>
        void Discard()
        {
            Tap(Scene.App, "BtnSave");
            Assert.True(RunUntil(() => Scene.App.savePanel.activeSelf));
            Tap(Scene.App.savePanel.transform, "BtnDiscard");
            Answer<PopupDiscardChanges>("BtnConfirm");
        }

        [Fact]
        public void J34_RewardedVideoForGems()
        {
            StartToStore();
            Assert.True(RunUntilDone(() => Coins() == 10));
            OpenEditor();
            // Frames counted at 30 per second, the rate J40 asserts: MinEditingTime seconds plus
            // one frame is just past the minimum, e.g. 10 seconds gives 301 frames.
            Frames((int)(BuildConfig.MinEditingTime * 30) + 1);
            Discard();
            // Passing the minimum time makes leaving the editor offer a rewarded video; confirming
            // it plays one.
            Answer<PopupRewardVideo>("BtnConfirm");
            Assert.True(RunUntilDone(() => Scene.PopupManager.currentPopup is PopupRewardGems gems && gems.Ready));
            // Exactly one rewarded show has been recorded at this point.
            Assert.Equal(new[] { "Rewarded.Show" }, AdinCube.Calls.Where(c => c == "Rewarded.Show"));
            Assert.Equal("+1", ((Text)Scene.PopupManager.currentPopup.Get("txtGems")).text);
            // One gem per video: the server goes from 10 to 11.
            Assert.Equal(11, Coins());
            Assert.True(RunUntil(() => Counter() == "11"));
            // The delivery log in the data folder holds one entry dated today.
            List<AdsManager.DeliveryLog> log = JsonHelper.Deserialize<List<AdsManager.DeliveryLog>>(File.ReadAllText(Path.Combine(DataDir, "ads_delivery_log.json")));
            Assert.Equal(AdsManager.Today, log.Single().date);
            Answer<PopupRewardGems>("BtnClose");
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy && Scene.UIManager.ShelfScreenReady));

            // A video closed before its end gives nothing, and a new one is fetched for the next offer.
            AdinCube.Rewarded.ClosedEarly = true;
            int fetches = AdinCube.Calls.Count(c => c == "Rewarded.Fetch");
            // Offers the video again without going through the editor.
            Scene.UIManager.OnConfirmRewardVideo();
            Frames(30);
            Assert.Equal(fetches + 1, AdinCube.Calls.Count(c => c == "Rewarded.Fetch"));
            // Coins stay at 11 and no reward popup comes up.
            Assert.Equal((11, false), (Coins(), Scene.PopupManager.IsBusy));

            // Past ten videos in a day, each still counts.
            AdinCube.Rewarded.ClosedEarly = false;
            for (int i = 0; i < 10; i++)
            {
                AdsManager.Instance.PlayRewardBasedVideo(amount => { });
                Frames(3);
            }
            // The first video plus ten more: 1 + 10 = 11; the video closed early is not counted.
            Assert.Equal(11, AdsManager.Instance.GetAdsDeliveryCount());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void NoVideoIsOfferedWhenTheEditorIsLeftBeforeTheMinimumTime()
        {
            StartToStore();
            OpenEditor();
            Discard();
            // Without the minimum editing time the editor returns to the shelf with no video
            // offered.
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady && !App.IsRunning, 900));
            Frames(60);
            Assert.False(Scene.PopupManager.IsBusy);
            Assert.DoesNotContain("Rewarded.Show", AdinCube.Calls);
            Assert.Empty(EngineHost.Exceptions);
        }

        static int Interstitials()
        {
            return AdinCube.Calls.Count(c => c == "Interstitial.Show");
        }

        /// <summary>With an interstitial the Pro panel opens, two seconds on: closed.</summary>
        void ClosePro(bool opened)
        {
            // IAPEnalbe is asserted to be on exactly when an interstitial was shown.
            Assert.Equal(opened, Scene.ProPanel.IAPEnalbe);
            if (!opened) return;
            Assert.True(RunUntil(() => Scene.ProPanel.myIAPPanel.activeSelf));
            Scene.ProPanel.ClosePanel();
        }

        /// <summary>Full-screen preview on and off again: the interstitials it showed, the Pro panel it opened closed.</summary>
        int Preview()
        {
            int before = Interstitials();
            Scene.App.previewButton.GetComponent<Button>().OnPointerClick(null);
            Assert.True(Scene.App.isFullscreen);
            // Whether this click showed an interstitial decides whether there is a Pro panel to
            // close.
            ClosePro(Interstitials() > before);
            // The first time, the preview's help tip comes after two seconds and holds the controls for a while.
            Frames(90);
            // Waits up to 300 frames more for the controls to unlock and popups to clear before
            // leaving the preview.
            Assert.True(RunUntil(() => !Scene.App.GetComponent<PreviewPanel>().lockControls && !Scene.PopupManager.IsBusy, 300));
            Scene.App.previewButton.GetComponent<Button>().OnPointerClick(null);
            // Counts every interstitial shown during the preview, including any on leaving it.
            return Interstitials() - before;
        }

        /// <summary>Save mode and Save: the interstitials it showed; the editor leaves for the shelf.</summary>
        int Save()
        {
            int before = Interstitials();
            Tap(Scene.App, "BtnSave");
            Assert.True(RunUntil(() => Scene.App.savePanel.activeSelf));
            Tap(Scene.App.savePanel.transform, "BtnConfirm");
            int shown = Interstitials() - before;
            // At most one interstitial is expected; when it showed, the Pro panel followed it.
            ClosePro(shown == 1);
            // When the IAP pref is 1 a share-in-gallery popup comes before the gate.
            if (PlayerPrefs.GetInt("IAP") == 1) Answer<PopupShareInGallery>("BtnClose");
            // After a save the game offers gems behind the parental gate: closed.
            Answer<PopupParentalGate>("BtnClose");
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady && !App.IsRunning && !Scene.PopupManager.IsBusy, 900));
            return shown;
        }

        [Fact]
        public void J35_InterstitialAds()
        {
            StartToStore();
            OpenEditor();
            // The assertions pin the sequence: no interstitial on the first preview, none while
            // offline, one on the third, none on the first save, one on the save after reopening.
            Assert.Equal(0, Preview());
            Application.internetReachability = NetworkReachability.NotReachable;
            // Reachability is static state, so the finally puts it back even when the assertion
            // fails and later tests are not left offline.
            try
            {
                Assert.Equal(0, Preview());
            }
            finally
            {
                Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            }
            Assert.Equal(1, Preview());
            Assert.Equal(0, Save());
            OpenEditor();
            Assert.Equal(1, Save());

            // The Pro panel bought (paid): no more interstitials.
            UnityEngine.Purchasing.StandInBilling.Paid = true;
            Scene.ProPanel.PurchaseClick();
            Assert.True(RunUntil(() => PlayerPrefs.GetInt("IAP") == 1));
            OpenEditor();
            // After the purchase neither preview nor save shows an interstitial.
            Assert.Equal(0, Preview());
            Assert.Equal(0, Save());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J36_SettingsPanel()
        {
            StartToStore();
            SettingsPanel panel = Scene.SettingsPanel;
            AudioMixer mixer = Scene.SoundManager.mixer;
            AudioSource click = (AudioSource)Scene.SoundManager.Get("sfxBtnLong");
            // GetFloat returns false for an unknown parameter name, which fails the test instead
            // of reading 0.
            float Channel(string name) { Assert.True(mixer.GetFloat(name, out float value)); return value; }
            // Both channels start at 0 dB.
            Assert.Equal((0f, 0f), (Channel("VolumeBGM"), Channel("VolumeSFX")));
            Tap(Scene.UIManager, "buttonSettings");
            Assert.True(RunUntil(() => SettingsPanel.Visible && panel.gameObject.activeSelf));
            int clicks = click.PlayCount;

            Tap(panel, "imgToggleBGM");
            Tap(panel, "imgToggleSFX");
            Assert.Equal((0, 0), (PlayerPrefs.GetInt("BGM"), PlayerPrefs.GetInt("SFX")));
            // Turning a channel off sets both its pref to 0 and its mixer volume to -80.
            Assert.Equal((-80f, -80f), (Channel("VolumeBGM"), Channel("VolumeSFX")));
            Assert.Equal("toggle_off", ((Image)panel.Get("imgToggleBGM")).sprite.name);
            // Each toggle plays the long click sound once; it is still playing after the SFX
            // toggle muted the SFX channel.
            Assert.Equal(clicks + 2, click.PlayCount);
            Assert.True(click.isPlaying);
            Tap(panel, "imgToggleSFX");
            // Turning SFX back on returns the channel to 0 dB.
            Assert.Equal(0f, Channel("VolumeSFX"));

            Tap(panel, "imgToggleTIPS");
            Tap(panel, "imgToggleFloatingSlider");
            // One tap each leaves SHOW_START_TIP at 1 and SHOW_FLOATING_SLIDER at 0.
            Assert.Equal((1, 0), (PlayerPrefs.GetInt("SHOW_START_TIP"), PlayerPrefs.GetInt("SHOW_FLOATING_SLIDER")));

            Assert.True(Settings.ParentalGateEnabled);
            Tap(panel, "imgToggleParentalGate");
            // Turning the gate off must be confirmed by passing the gate itself.
            PassGate();
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));
            Assert.Equal(0, PlayerPrefs.GetInt("FORCE_PG"));
            Assert.Equal("toggle_off", ((Image)panel.Get("imgToggleParentalGate")).sprite.name);
            Tap(panel, "imgToggleParentalGate");
            // Turning it back on is immediate: the pref returns to 1 and no popup comes up.
            Assert.Equal(1, PlayerPrefs.GetInt("FORCE_PG"));
            Assert.False(Scene.PopupManager.IsBusy);

            Tap(panel, "imgBtnRate");
            // The rate button opens the app's store page for this identifier, and it is the only
            // URL opened so far.
            Assert.Equal(new[] { "market://details?id=" + Application.identifier }, EngineHost.OpenedUrls);
            Tap(panel, "BtnPrivacy");
            Assert.True(Scene.ConsentPanel.gameObject.activeSelf);
            Click("btnContinue");
            Assert.True(RunUntil(() => !Scene.ConsentPanel.gameObject.activeSelf));

            Tap(panel, "BtnEditProfile");
            // The profile screen replaces the settings panel, and both Visible flags follow.
            Assert.True(RunUntil(() => !panel.gameObject.activeSelf && Scene.ProfileManager.gameObject.activeSelf && ProfileManager.Visible));
            Assert.False(SettingsPanel.Visible);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>
        /// Whether a consent button shows as chosen.
        /// </summary>
        bool Chosen(string consentButton)
        {
            return ((DataConsentButton)Scene.ConsentPanel.Get(consentButton)).visible;
        }

        [Fact]
        public void J37_DataConsent()
        {
            StartGame();
            Assert.True(Scene.ConsentPanel.gameObject.activeSelf);
            Click("btnContinue");
            // Continue does nothing until the choices are made: the panel stays up with nothing
            // chosen.
            Frames(30);
            Assert.True(Scene.ConsentPanel.gameObject.activeSelf);
            Assert.Equal((false, false), (Chosen("btnAge"), Chosen("btnContinue")));

            Click("btnAdsNo");
            Frames(1);
            // Refusing ads calls only SetDeclined on the consent API.
            Assert.Equal(new[] { "UserConsent.SetDeclined" }, AdinCube.Calls.Where(c => c.StartsWith("UserConsent")));
            Assert.Equal((false, true, false), (Chosen("btnAdsYes"), Chosen("btnAdsNo"), Chosen("btnContinue")));
            Click("btnAge");
            Frames(1);
            // Choosing the age as well enables Continue.
            Assert.Equal((true, true), (Chosen("btnAge"), Chosen("btnContinue")));
            Click("btnAdsYes");
            Frames(1);
            // Switching to yes asks and then accepts, after the earlier decline.
            Assert.Equal(new[] { "UserConsent.SetDeclined", "UserConsent.Ask", "UserConsent.SetAccepted" }, AdinCube.Calls.Where(c => c.StartsWith("UserConsent")));
            Assert.Equal((true, false), (Chosen("btnAdsYes"), Chosen("btnAdsNo")));

            Click("btnUnityReview");
            Click("btnUnityDisabled");
            // Both buttons open the same privacy policy page, once each.
            Assert.Equal(2, EngineHost.OpenedUrls.Count(u => u == "https://unity3d.com/legal/privacy-policy"));

            Click("btnContinue");
            Assert.True(RunUntilDone(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
            Assert.False(Scene.ConsentPanel.gameObject.activeSelf);
            // Continue with all choices made closes the panel, goes to the store screen and sets
            // Displayed.
            Assert.True(DataConsentPanel.Displayed);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J38_Texts()
        {
            // A static language setting, restored in the finally so other tests run in English.
            Application.systemLanguage = SystemLanguage.Spanish;
            try
            {
                StartToStore();
                Scene.Store.OnBtnUnlockStoreClick();
                PopupBase gate = Scene.PopupManager.currentPopup;
                Assert.True(RunUntil(() => gate.Ready));
                Text[] texts = gate.GetComponentsInChildren<Text>();
                // With the system language set to Spanish, the parental gate texts are asserted in
                // English.
                Assert.Equal("Ask a grown-up", texts.First(t => t.name == "parental_gate_title").text);
                Assert.Equal("Type the answer to continue.", texts.First(t => t.name == "txtMessage").text);

                // Added inactive so AutoTranslate is on it before the object activates.
                Text free = SceneKit.Add<Text>("_dyn_cat_free", Scene.Canvas, false);
                free.gameObject.AddComponent<AutoTranslate>();
                Text missing = SceneKit.Add<Text>("cat_unknown", Scene.Canvas);
                missing.gameObject.AddComponent<LocalTranslator>();
                free.gameObject.SetActive(true);
                // The _dyn_cat_free key translates to "Free"; a key with no translation shows as
                // itself behind "#".
                Assert.Equal(("Free", "#cat_unknown"), (free.text, missing.text));
                Assert.Empty(EngineHost.Exceptions);
            }
            finally
            {
                Application.systemLanguage = SystemLanguage.English;
            }
        }

        /// <summary>What the game logs while the action runs, until the log holds what is waited for.</summary>
        static string Log(Action run, params string[] waitFor)
        {
            // Console.Out is swapped for a StringWriter and restored in the finally, so a failed
            // wait does not leave the console captured.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                run();
                // Waits until every given string appears in the captured text; with none given the
                // condition holds at once.
                Assert.True(RunUntilDone(() => waitFor.All(s => log.ToString().Contains(s))));
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void J39_SceneLoading()
        {
            StartToStore();
            MainScene first = Scene;
            (string scene, ScreenOrientation orientation, Action<Loader> click)[] buttons =
            {
                ("UI Ref", ScreenOrientation.LandscapeLeft, l => l.LoadLandscape()),
                ("UI Ref Portrait", ScreenOrientation.Portrait, l => l.LoadPortrait()),
                ("UI Ref Portrait2", ScreenOrientation.Portrait, l => l.LoadPortrait2()),
                ("UI Ref Portrait3", ScreenOrientation.Portrait, l => l.LoadPortrait3()),
            };
            // Each loader button logs that its scene couldn't be loaded, yet the orientation
            // changes and the first UIManager stays in place.
            foreach ((string scene, ScreenOrientation orientation, Action<Loader> click) in buttons)
            {
                Loader loader = SceneKit.Add<Loader>("Loader");
                string log = Log(() =>
                {
                    click(loader);
                    Frames(1);
                });
                Assert.Contains("Error: Scene '" + scene + "' couldn't be loaded", log);
                Assert.Equal(orientation, Screen.orientation);
                Assert.True(loader != null && UIManager.Instance == first.UIManager);
            }

            SceneKit.Add<UnLoadAssets>("UnLoadAssets");
            // After 30 frames the first scene is still current; a new MainScene comes in later.
            Frames(30);
            Assert.Same(first, MainScene.Current);
            Assert.True(RunUntil(() => MainScene.Current != first));
            // The test's Scene is switched so the checks below read the new scene's managers.
            Scene = MainScene.Current;
            Assert.True(RunUntilDone(() => Scene.Store.Ready && UIManager.Instance == Scene.UIManager && UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J40_DebugTools()
        {
            const string Serial = "10-004_SM";
            StartToStore();
            UIManager.Instance.DownloadModel(IAPManager.Instance.GetStoreItemByModelSerial(Serial));
            Assert.True(RunUntilDone(() => FileUtils.HasBasicFiles(Serial)));

            // The debug behaviours as a test scene holds them.
            GameObject debug = SceneKit.Obj("Debug", Scene.Canvas, false);
            DebugAssetBundle bundle = debug.AddComponent<DebugAssetBundle>();
            bundle.image = SceneKit.Add<Image>("Image", debug.transform);
            debug.AddComponent<DebugJsonData>();
            debug.AddComponent<DebugRallavioS3>();
            Text fps = SceneKit.Add<Text>("FPS", debug.transform);
            debug.AddComponent<FPS>().Set("fpsText", fps);
            string s3;
            using (System.Net.Http.HttpClient http = new System.Net.Http.HttpClient())
            {
                // The model's JSON fetched straight from the local server, to compare with what
                // the debug behaviour logs.
                s3 = http.GetStringAsync(Server.BaseUrl + "example-bucket/" + Serial + ".json").Result;
            }
            string[] names = AssetBundle.LoadFromFile(FileUtils.PersistentDataPathFS + Serial + "-ui.unity3d").GetAllAssetNames();
            Assert.NotEmpty(names);
            string gameName = JsonHelper.Deserialize<GameData>(s3).gameName;
            // The log must hold each asset name on its own line, the JSON text and the game name
            // from it.
            string log = Log(() => debug.SetActive(true), names.Select(n => n + "\n").Concat(new[] { s3, gameName + "\n" }).ToArray());
            // The debug image's sprite is one of the bundle's assets, as lower-case name plus
            // .png.
            Assert.Contains(bundle.image.sprite.name.ToLowerInvariant() + ".png", names);
            Assert.DoesNotContain("Failed", log);
            // Frame rate 30, a quality label, then two numbers in brackets.
            Assert.Matches(@"^FPS: 30, (SD|HD|LD) \(\d+, \d+\)$", fps.text);

            // The debug keys: Ctrl+Shift with O (rate popup), P (welcome tips on, popup closed), E (prefs cleared).
            Settings.ShowTipsWelcome = false;
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.O, true);
            // Keys stay held once set, so Ctrl+Shift carry over to P and E.
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupRate && Scene.PopupManager.currentPopup.Ready));
            Input.SetKey(KeyCode.P, true);
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));
            Assert.True(Settings.ShowTipsWelcome);
            Input.SetKey(KeyCode.E, true);
            Frames(1);
            // The E key clears the prefs, so the consent flag is gone.
            Assert.False(PlayerPrefs.HasKey("DataConsentDisplayed"));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J41_FacebookPayExample()
        {
            StartToStore();
            // The start's console: open the example menu, fill its product field, press "Call Pay".
            Log(() =>
            {
                // Each line is a console command run against the scene: open the menu, fill the
                // field, press the button.
                foreach (string line in new[] { "pay", "type Product: gems_pack", "tap Call Pay" }) Program.Command(Scene, line);
            }, "Error Response:\nPayments are not available here.");
            // The product field still holds the typed value after the failed call.
            Assert.Equal("gems_pack", Scene.Canvas.GetComponentInChildren<Facebook.Unity.Example.Pay>(true).Get("payProduct"));
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
