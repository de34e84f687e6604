/*
 * Holds build-wide settings in one scene component and exposes them through static properties,
 * each of which reads the lazily found singleton Instance. Most values come from inspector fields
 * set for each build. The gem-reward thresholds start from field defaults and are replaced when
 * Unity RemoteSettings raises Updated. Start hooks up that handler and turns the inch-based drag
 * threshold into pixels on the assigned EventSystem, so eventSystem must be set in the inspector.
 * The nested Config struct carries app identity, version and ad or social keys, which are set only
 * through its constructor or serialization and read through getters.
 */
namespace Rallavio
{
	using UnityEngine;
	using System;
    using UnityEngine.EventSystems;

    public class BuildConfig : MonoBehaviour
    {
        #region Singleton
        /// <summary>
        /// Cached after the first lookup. It stays null while no BuildConfig is in the loaded
        /// scenes.
        /// </summary>
        private static BuildConfig _instance;
        /// <summary>
        /// FindObjectOfType runs on every access until a BuildConfig exists. If none is found,
        /// every static property below dereferences null and throws NullReferenceException.
        /// </summary>
        public static BuildConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<BuildConfig>();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Hidden from the inspector but still serialized, since it is public. AppConfig returns it
        /// by value, so callers get a copy of the struct.
        /// </summary>
        [HideInInspector]
        public Config config;

        [Header("EventSystem")]
        [SerializeField]
        private EventSystem eventSystem;

        [Header("Parental Gate")]
        [SerializeField]
        private bool pgDefaultState;
        [SerializeField]
        private bool showPGInSettings;
        [SerializeField]
        private bool pgHidesModels;

        [Header("Ads")]
        [SerializeField]
        private bool enableAdsOffline;
        [SerializeField]
        private bool adsEnabled;
        [SerializeField]
        private bool adsForKids;
        [SerializeField]
        private bool testGalleryPaging;

        public enum BuildMode
        {
            Build_1,
            Build_2,
            Build_3,
            Build_4,
            Custom,
            LIVE,
            ONLINE_GALLERY
        }

        [Space(10)]
        [SerializeField]
        private BuildMode currentBuildMode;

        public enum FreeCategoryMode
        {
            ALWAYS_OFF,
            ALWAYS_ON,
            ON_PARENTAL_GATE,
            ALL_MODELS
        }

        [SerializeField]
        private FreeCategoryMode currentFreeCatMode;

        [SerializeField]
        private bool storeEnabled;
        /// <summary>
        /// Public, unlike its neighbours, and has no static wrapper, so callers must read it as
        /// Instance.isAmazon.
        /// </summary>
        [SerializeField]
        public bool isAmazon;

        [SerializeField]
        private bool developmentBuild;
        
        [SerializeField]
        private bool debugInternetAvailability;

        [Header("Android Icons")]
        public Texture2D iconKidsAndroid;
        public Texture2D iconCollectionAndroid;
        public Texture2D iconEmojiAndroid;

        [Header("iOS Icons")]
        public Texture2D iconKidsIOS;
        public Texture2D iconCollectionFreeIOS;
        public Texture2D iconCollecionPaidIOS;
        public Texture2D iconEmojiIOS;

        [Space(10)]
        [SerializeField]
        private bool validateConfig;

        [Space(10)]
        [TooltipAttribute("The drag threshold which defines the scrolls' sensitivity (Measured in inches)")]
        [SerializeField]
        private float dragThreshold = 0.1f;

        [Header("Gallery")]
        [SerializeField]
        private int galleryPictureWidth = 600;
        [SerializeField]
        private int galleryItemsPerPage = 10;
        [SerializeField]
        private int galleryDaysInCache = 3;
        /// <summary>
        /// Backs GalleryDailyUploadLimit.
        /// </summary>
        [SerializeField]
        private int dalleryDailyUploadLimit = 5;
        [SerializeField]
        private bool uploadLimitMode24hWindow = true;
        [TooltipAttribute("Defines how many days are considered when blocking Facebook account linkage to a new device")]
        [SerializeField]
        private int fbLinkPeriodDays = 1;
        [TooltipAttribute("Defines how many times a facebook account can be linked to a new device within the period above")]
        [SerializeField]
        private int fbLinkFrequency = 2;

        /// <summary>
        /// These fields are not serialized, so the inspector never shows them. They keep these
        /// defaults until RemoteSettingsUpdated replaces them with the remote values or the
        /// fallbacks passed there.
        /// </summary>
        private float minEditingTime = 30;
        private int minEditedParts = 10;
        private int minPaintedParts = 10;
        private int minSocialShares = 2;

        /// <summary>
        /// The TextArea attribute shows 17 lines of this string in the inspector.
        /// </summary>
        [Header("Change these values in BuildConfig.cs")]
        [TextArea(17, 17)]
        [SerializeField]
        private string currentConfig = string.Empty;

        #region FloatingSlider
        [Header("Floating Slider")]
        [TooltipAttribute("The time in SECONDS to SHOW the Floating Slider when holding a color button")]
        public float timeToShowFS = 1.0f;
        [TooltipAttribute("The time in SECONDS to HIDE the Floating Slider when not interacting with it")]
        public float timeToHideFS = 2.0f;
        [TooltipAttribute("The duration in seconds of the Floating Slider's SHOW animation")]
        public float animShowDurationFS = 0.6f;
        [TooltipAttribute("The duration in seconds of the Floating Slider's HIDE animation")]
        public float animHideDurationFS = 0.3f;
        [TooltipAttribute("Live update the Floating Slider color")]
        public bool liveUpdateFSColor = true;
        #endregion

        #region publicProperties
        /// <summary>
        /// A plain static auto-property with no serialized backing, so it is false until code sets
        /// it. FileUtils and FPS read it, and it takes priority over Settings.IsHD when choosing
        /// folders and memory size.
        /// </summary>
        public static bool UseLD { get; set; }

        /// <summary>
        /// Every accessor below goes through Instance, so it needs a BuildConfig in the scene.
        /// </summary>
        public static bool PGDefaultState
        {
            get { return Instance.pgDefaultState; }
        }

        public static FreeCategoryMode CurrentFreeCatMode
        {
            get { return Instance.currentFreeCatMode; }
        }

        public static BuildMode CurrentBuildMode
        {
            get { return Instance.currentBuildMode; }
        }

        public static bool ShowPGInSettings
        {
            get { return Instance.showPGInSettings; }
        }

        public static bool PGHidesModels
        {
            get { return Instance.pgHidesModels; }
        }

        public static bool StoreEnabled
        {
            get { return Instance.storeEnabled; }
        }

        /// <summary>
        /// Separate from AppConfig.IAPTable. Only this class can assign it.
        /// </summary>
        public static string IAPTable { get; private set; }

        public static bool AdsEnabled
        {
            get { return Instance.adsEnabled; }
        }

        public static bool AdsOffline
        {
            get { return Instance.enableAdsOffline; }
        }

        /// <summary>
        /// Defines if ads in the given build have to comply with COPPA
        /// </summary>
        public static bool AdsForKids
        {
            get { return Instance.adsForKids; }
        }

        public static Config AppConfig
        {
            get { return Instance.config; }
        }

        public static float MinEditingTime
        {
            get { return Instance.minEditingTime; }
        }

        public static int MinEditedParts
        {
            get { return Instance.minEditedParts; }
        }

        public static int MinPaintedParts
        {
            get { return Instance.minPaintedParts; }
        }

        public static int MinSocialShares
        {
            get { return Instance.minSocialShares; }
        }

        public static int GalleryPictureWidth
        {
            get { return Instance.galleryPictureWidth; }
        }

        public static int GalleryItemsPerPage
        {
            get { return Instance.galleryItemsPerPage; }
        }

        public static int GalleryDaysInCache
        {
            get { return Instance.galleryDaysInCache; }
        }

        public static int GalleryDailyUploadLimit
        {
            get { return Instance.dalleryDailyUploadLimit; }
        }
        
        public static bool UploadLimitMode24hWindow
        {
            get { return Instance.uploadLimitMode24hWindow; }
        }

        public static int FBAccountLinkingPeriod
        {
            get { return Instance.fbLinkPeriodDays; }
        }

        public static int FBAccountLinkingFrequency
        {
            get { return Instance.fbLinkFrequency; }
        }

        public static bool TestGalleryPaging
        {
            get { return Instance.testGalleryPaging; }
        }

        public static bool DebugInternetAvailability
        {
            get { return Instance.debugInternetAvailability; }
        }
        #endregion

        /// <summary>
        /// Must run before remote values can arrive, because Updated is subscribed only here.
        /// </summary>
        public void Start()
        {
            // Until this event fires, the gem-reward thresholds keep their field defaults.
            RemoteSettings.Updated += RemoteSettingsUpdated;

            if (Application.isEditor)
            {
                // Lowers the editing-time threshold to 1 when running in the editor, before any
                // remote value arrives.
                minEditingTime = 1;
            }

            // Worked example: 0.1 inch on a 326 dpi screen gives 32.6, which the int cast
            // truncates to 32 pixels. When Screen.dpi reports 0, the threshold becomes 0.
            eventSystem.pixelDragThreshold = (int)(dragThreshold * Screen.dpi);       
        }

        private void RemoteSettingsUpdated()
        {
            // Each getter returns its second argument when the key is missing from the remote
            // settings.
            minEditingTime = RemoteSettings.GetFloat("GemRewardMinEditTime", 30);
            minEditedParts = RemoteSettings.GetInt("GemRewardEditParts", 32);
            minPaintedParts = RemoteSettings.GetInt("GemRewardPaintParts", 10);
            minSocialShares = RemoteSettings.GetInt("GemRewardSocialShare", 2);
            // Applied again because the remote value just overwrote the editor override set in
            // Start.
            if (Application.isEditor)
            {
                minEditingTime = 1;
            }
        }

        public void ApplyConfig()
        {
        }

        /// <summary>
        /// Fields are private with SerializeField, so Unity's serializer and the inspector can fill
        /// them while code can only read them through the getters.
        /// </summary>
        [Serializable]
        public struct Config {
            [SerializeField]
            private string appName;
            [SerializeField]
            private string bundleID;
            [SerializeField]
            private string iapTable;
            [SerializeField]
            private string categoriesTable;
            [SerializeField]
            private string versionName;
            [SerializeField]
            private int versionCode;
            [SerializeField]
            private string adUnitBanner;
            [SerializeField]
            private string adUnitRewardedVideo;
            [SerializeField]
            private string adUnitInterstitial;
            [SerializeField]
            private string unityGameID;
            [SerializeField]
            private string facebookId;
            [SerializeField]
            private string fbClientToken;
            [SerializeField]
            private string adincubeKey;

            /// <summary>
            /// The ad, game, social and key parameters default to empty strings. versionCode comes
            /// before versionName in the parameter list. For example, new Config("App", "id",
            /// "iap", "cat", 12, "1.2") leaves every ad unit empty.
            /// </summary>
            public Config(string appName, string bundleID, string iapTable, string categoriesTable, int versionCode, string versionName,
                            string adUnitBanner = "", string adUnitRewardedVideo = "", string adUnitInterstitial = "", string unityGameID = "",
                            string facebookId = "", string fbClientToken = "", string adincubeKey = "")
            {
                this.appName = appName;
                this.bundleID = bundleID;
                this.iapTable = iapTable;
                this.categoriesTable = categoriesTable;
                this.versionCode = versionCode;
                this.versionName = versionName;
                this.adUnitBanner = adUnitBanner;
                this.adUnitRewardedVideo = adUnitRewardedVideo;
                this.adUnitInterstitial = adUnitInterstitial;
                this.unityGameID = unityGameID;
                this.facebookId = facebookId;
                this.fbClientToken = fbClientToken;
                this.adincubeKey = adincubeKey;
            }

            public string AppName
            {
                get { return appName; }
            }

            public string BundleID
            {
                get { return bundleID; }
            }

            public string IAPTable
            {
                get { return iapTable; }
            }

            public string CategoriesTable
            {
                get { return categoriesTable; }
            }

            public string VersionName
            {
                get { return versionName; }
            }

            public int VersionCode
            {
                get { return versionCode; }
            }

            public string AdUnitBanner
            {
                get { return adUnitBanner; }
            }

            public string AdUnitRewardedVideo
            {
                get { return adUnitRewardedVideo; }
            }

            public string AdUnitInterstitial
            {
                get { return adUnitInterstitial; }
            }

            public string UnityGameID
            {
                get { return unityGameID; }
            }

            public string FacebookID {
                get { return facebookId; }
            }

            public string FBClientToken {
                get { return fbClientToken; }
            }

            public string AdinCubeKey {
                get { return adincubeKey; }
            }
        }
    }
}
