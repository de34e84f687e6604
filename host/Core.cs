// Not Unity: the scene's singletons and services: BuildConfig with the build's config, the
// loading logo, sound, ads, billing, the web services, the model downloader, Facebook, profile,
// gems, the data consent and gems panels, the Pro panel with its buttons, as the code finds them
// (FindObjectOfType, Instance).
using Rallavio;
using Rallavio.Ads;
using Rallavio.Communication;
using Rallavio.Social;
using Rallavio.UI.DataConsent;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Assigned only inside BuildCore. BuildAll runs BuildCore before BuildEditor and
        /// BuildGallery, which read HelpPanel and ProfileManager, so those properties are already
        /// set when the later builders use them.
        /// </summary>
        public BuildConfig BuildConfig { get; private set; }
        public SoundManager SoundManager { get; private set; }
        public ProfileManager ProfileManager { get; private set; }
        public GemsManager GemsManager { get; private set; }
        public DataConsentPanel ConsentPanel { get; private set; }
        public PurchaseGemsPanel GemsPanel { get; private set; }
        public IAPMyScript ProPanel { get; private set; }
        public FeaturesScript Features { get; private set; }
        public HelpPanel HelpPanel { get; private set; }

        /// <summary>
        /// Builds the event system, the config and service objects, and then the canvas panels.
        /// Order matters wherever a later object takes an earlier one. The logo gets ConsentPanel
        /// and GemsPanel only after their buttons exist, and BuildEditor later finds the
        /// StandaloneInputModule, ColorButtonSlider and LiveTools added here with FindObjectOfType.
        /// </summary>
        partial void BuildCore()
        {
            EventSystem eventSystem = SceneKit.Add<EventSystem>("EventSystem");
            // Without an input module the EventSystem delivers no clicks to the Buttons wired
            // below. BuildEditor also looks this module up by type for the GPUBuffer.
            eventSystem.gameObject.AddComponent<StandaloneInputModule>();

            // Each Set names a serialized field of BuildConfig and returns the component, so the
            // chain fills fields in place the way the inspector would. The Config takes the
            // running app's Application.identifier rather than a fixed string.
            BuildConfig = Script<BuildConfig>("BuildConfig")
                .Set("config", new BuildConfig.Config("Paint", Application.identifier, "iap_items.json", "categories.json", 1, "1.0.0"))
                .Set("eventSystem", eventSystem)
                .Set("pgDefaultState", true).Set("showPGInSettings", true).Set("pgHidesModels", false)
                .Set("adsEnabled", true).Set("storeEnabled", true)
                .Set("currentBuildMode", BuildConfig.BuildMode.LIVE)
                .Set("currentFreeCatMode", BuildConfig.FreeCategoryMode.ALWAYS_ON)
                .Set("dragThreshold", 0.1f);

            SoundManager = Script<SoundManager>("SoundManager");
            // The mixer and clips are new, empty objects. Passing true to GetComponentsInChildren
            // includes inactive sources, so every AudioSource under the SoundManager gets a clip
            // named after its own object and none is left without one.
            SoundManager.mixer = new AudioMixer();
            foreach (AudioSource source in SoundManager.GetComponentsInChildren<AudioSource>(true)) source.clip = new AudioClip { name = source.name };

            // Fill runs on these services but not on FacebookBinding, IAPManager or UnityIAP.
            // Those three keep their fields as AddComponent leaves them.
            SceneKit.Add<AdsManager>("AdsManager").Fill();
            SceneKit.Add<WebServices>("WebServices").Fill();
            SceneKit.Add<ModelDownloader>("ModelDownloader").Fill();
            SceneKit.Add<FacebookBinding>("FacebookBinding");
            SceneKit.Add<IAPManager>("IAPManager");
            SceneKit.Add<UnityIAP>("UnityIAP");
            SceneKit.Add<GalleryDatabase>("GalleryDatabase").Fill();
            SceneKit.Add<ImageLoader>("ImageLoader").Fill();

            LoadingLogo logo = Script<LoadingLogo>("LoadingLogo", Canvas);
            // Five stages from 0 to 1 in steps of 0.25. The done sprites are 4x4 blanks made by
            // Blank.
            logo.fillStages = new[] { 0f, 0.25f, 0.5f, 0.75f, 1f };
            logo.spriteFillDone = Blank("fill_done");
            logo.spriteForegroundDone = Blank("foreground_done");

            ConsentPanel = Script<DataConsentPanel>("DataConsentPanel", Canvas);
            // Each string is both the child object's name and the DataConsentPanel field that Set
            // fills. An entry in this array must therefore match a field name exactly, or the Set
            // call has no field to fill.
            foreach (string b in new[] { "btnAge", "btnAdsYes", "btnAdsNo", "btnUnityReview", "btnUnityEnabled", "btnUnityDisabled", "btnContinue" })
            {
                DataConsentButton button = Script<DataConsentButton>(b, ConsentPanel.transform);
                button.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.OnClick);
                ConsentPanel.Set(b, button);
            }
            // Assigned after the loop, so the logo receives a panel whose button fields are
            // already set.
            logo.consentPanel = ConsentPanel;

            GemsPanel = Script<PurchaseGemsPanel>("PurchaseGemsPanel", Canvas);
            // Uses the same pattern as the consent buttons: three IAPItemButtons, each named after
            // the PurchaseGemsPanel field it fills. Each one's Button click runs its myClick.
            foreach (string b in new[] { "btnOne", "btnTwo", "btnThree" })
            {
                IAPItemButton button = Script<IAPItemButton>(b, GemsPanel.transform);
                button.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.myClick);
                GemsPanel.Set(b, button);
            }
            Btn(GemsPanel, "BtnClose", GemsPanel.OnClickHide);
            logo.purchaseGemsPanel = GemsPanel;

            GemsManager = Script<GemsManager>("GemsManager", Canvas);
            // The tutorial is created before the Set chain because it goes into GemsManager's
            // field and also gets its own close button and mgList.
            GemsTutorial gemsTutorial = Script<GemsTutorial>("GemsTutorial", GemsManager.transform);
            GemsManager.Set("gemsTutorial", gemsTutorial).Set("flashAnimation", Script<GemFlashAnimation>("GemFlash", GemsManager.transform));
            // rtContainer is whatever Fill left in that GemsManager field, cast to Component so
            // Btn can parent the gems button under it.
            Btn((Component)GemsManager.Get("rtContainer"), "BtnGems", GemsManager.OnClick);
            Btn(gemsTutorial, "BtnClose", gemsTutorial.OnClickClose);
            gemsTutorial.Set("mgList", new System.Collections.Generic.List<MaskableGraphic> { SceneKit.Add<Image>("Panel", gemsTutorial.transform) });

            ProfileManager = Script<ProfileManager>("ProfileManager", Canvas);
            Transform content = (Transform)ProfileManager.Get("rtContent");
            // The icon is built inactive because it becomes profileIconPrefab. It still gets its
            // manager and a Button whose click runs its own OnClick.
            ProfileIcon icon = Script<ProfileIcon>("ProfileIcon", content, false).Set("manager", ProfileManager);
            icon.gameObject.AddComponent<Button>().onClick.AddPersistentListener(icon.OnClick);
            ProfileManager.Set("profileIconPrefab", icon)
                .Set("userInfoView", Script<UserInfoView>("UserInfo", content))
                .Set("selection", Script<SpriteFollower>("Selection", content));
            // All six profile buttons sit under rtContent, the same parent as the icon prefab,
            // user info and selection.
            Btn(content, "BtnAdjective", ProfileManager.OnClickRandomAdjective);
            Btn(content, "BtnNoun", ProfileManager.OnClickRandomNoun);
            Btn(content, "BtnNumber", ProfileManager.OnClickRandomNumber);
            Btn(content, "BtnOk", ProfileManager.OnClickOk);
            Btn(content, "BtnCancel", ProfileManager.OnClickCancel);
            Btn(content, "BtnFacebook", ProfileManager.OnSignInWithFBClick);

            ProPanel = Script<IAPMyScript>("IAPMyScript", Canvas);
            // The Pro panel starts hidden. Its three buttons are children of myIAPPanel, so they
            // show and hide with it.
            ProPanel.myIAPPanel.SetActive(false);
            Btn(ProPanel.myIAPPanel.transform, "BtnPurchase", ProPanel.PurchaseClick);
            Btn(ProPanel.myIAPPanel.transform, "BtnRestore", ProPanel.RestoreButtonClick);
            Btn(ProPanel.myIAPPanel.transform, "BtnClose", ProPanel.ClosePanel);
            Features = Script<FeaturesScript>("FeaturesScript", Canvas);
            // Unity's built-in UI shader, found by name at build time.
            Features.material = new Material(Shader.Find("UI/Default"));

            HelpPanel = Script<HelpPanel>("HelpPanel", Canvas);
            // These two are not stored in properties. BuildEditor retrieves them with
            // FindObjectOfType, which finds them only because they are added here first.
            Script<ColorButtonSlider>("ColorButtonSlider", Canvas);
            Script<LiveTools>("LiveTools", Canvas);
        }
    }
}
