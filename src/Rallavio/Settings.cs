/*
 * Keeps the game's persisted settings and flags in PlayerPrefs behind static properties, along
 * with device checks based on screen size and bundle identifier. UpdateSettings must run first at
 * startup. It sets the platform and app-variant flags that DebugMode and other properties read,
 * picks the LD/HD tier, and then initializes the ads manager. Ownership of purchases is worked out
 * from PlayerPrefs flags, IAPManager and the local profile, and shelf paging reads and rewrites
 * those flags on every access. Setters that write PlayerPrefs save at once, so values survive an
 * abrupt exit.
 */
using Rallavio.UI.Gallery.Profile;

using System;
using UnityEngine;

using IAPIdentifiers = IAPManager;

namespace Rallavio {

	public static class Settings
	{
        /// <summary>
        /// The rating-prompt, purchase-count and edit-count keys include the build's version code,
        /// so each new version starts these counters and flags from their defaults.
        /// </summary>
        private static string RATE_BY_PURCHASE = "RATE_BY_PURCHASE_" + BuildConfig.AppConfig.VersionCode;
        private static string PURCHASE_COUNT = "PURCHASE_COUNT_" + BuildConfig.AppConfig.VersionCode;

        private static string TIP_COUNT = "TIP_COUNT_" + BuildConfig.AppConfig.VersionCode;
        private static string RATE_BY_EDIT = "RATE_BY_EDIT_" + BuildConfig.AppConfig.VersionCode;
        public static bool Use2DInterface = false;
        /// <summary>
        /// This is held only in memory, so the parental gate has to be passed again after every
        /// launch; it is read through ParentalGateValidated.
        /// </summary>
        private static bool parentalGate = false;

        private const string BGM = "BGM";
        private const string SFX = "SFX";
        private const string FORCE_PG = "FORCE_PG";
        private const string EXTRA_SHELF_SLOTS_16 = "EXTRA_SHELF_SLOTS_16";
        private const string EXTRA_SHELF_SLOTS_16_PRICE = "EXTRA_SHELF_SLOTS_16_PRICE";

        private const string EXTRA_SHELF_SLOTS_32 = "EXTRA_SHELF_SLOTS";
        private const string EXTRA_SHELF_SLOTS_32_PRICE = "EXTRA_SHELF_SLOTS_PRICE";

        private const string DESIGNER_MODE = "EXTRA_PALLETS";
        private const string EXTRA_PALLETS_PRICE = "EXTRA_PALLETS_PRICE";

        private const string SHOW_FLOATING_SLIDER = "SHOW_FLOATING_SLIDER";
        private const string SHOW_START_TIP = "SHOW_START_TIP";
        private const string FIRST_EDIT = "FIRST_EDIT";
        private const string PREVIEW_COUNT = "PREVIEW_COUNT";

        public static bool IsPreview { get; set; } = false;

        /// <summary>
        /// This is true in the editor, or on Android when the bundle identifier contains "test".
        /// IsAndroid stays false until UpdateSettings runs, so on a device this is false before
        /// that call.
        /// </summary>
        public static bool DebugMode
        {
            get
            {
                if (Application.isEditor)
                    return true;

                if (IsAndroid && Application.identifier.ToLower().Contains("test"))
                    return true;

                return false;
            }
        }

        public static bool IsAndroid { get; private set;}
        public static bool IsIOS  {get; private set;}
        public static bool IsDressDollPaidApp  {get; private set;}
        public static bool IsDressDollFreeApp  {get; private set;}
        public static bool IsKidsApp  {get; private set;}
        public static bool IsEmojiApp  {get; private set;}
        public static bool IsCollectionApp {get; private set;}
        public static bool IsTestApp {get; private set;}
        public static bool IsPlayingWithAds { get; set; }
        public static bool IsHD { get; set; }
        public static bool ForceSDSettings { get; set; }
        /// <summary>
        /// Call this once at startup, before reading the platform, variant or HD flags. Example: a
        /// 720x1280 screen has a shorter side of 720, which is above 650, so IsHD = 720 &gt;= 960
        /// is false. A 1080x1920 screen gives IsHD true. A 600x1024 screen turns on
        /// BuildConfig.UseLD and leaves IsHD unchanged.
        /// </summary>
        public static void UpdateSettings()
        {
            IsPreview = false;

            string bid  = Application.identifier.ToLower();

            float screenInchesHeight = Screen.height / Screen.dpi;
            float screenInchesWidth = Screen.width / Screen.dpi;
            float diagonalInches = Mathf.Sqrt(screenInchesHeight * screenInchesHeight + screenInchesWidth * screenInchesWidth);

            IsAndroid = true;
            IsIOS = false;

            // The variant flags are substring matches on the lowercased identifier, so a test
            // build of a variant sets both IsTestApp and that variant's flag.
            IsTestApp = bid.Contains("test");
            IsKidsApp = bid.Contains("com.rallavio.rallaviosm");
            IsDressDollPaidApp = bid.Contains("com.rallavio.dressdollclub");
            IsDressDollFreeApp = bid.Contains("com.rallavio.colorminisdressdoll");
            IsCollectionApp = bid.Contains("com.rallavio.colorminiscollections");
            IsEmojiApp = bid.Contains("com.rallavio.colorminisemoji");

            int minScreenSize = Mathf.Min(Screen.width, Screen.height);

            if (minScreenSize <= 650)
            {
                BuildConfig.UseLD = true;
            }
            else
            {
                IsHD = minScreenSize >= 960;
            }

            // This runs last, so the flags above are already set when the ads manager starts.
            Rallavio.Ads.AdsManager.Instance.Initialize();
        }

        public static int PurchaseCount 
        {
            get { return PlayerPrefs.GetInt(PURCHASE_COUNT, 0); }
        }

        /// <summary>
        /// The count is kept per version because its key includes the version code; this reads it,
        /// adds one and saves.
        /// </summary>
        public static void IncreasePurchaseCount()
        {
            PlayerPrefs.SetInt(PURCHASE_COUNT, PurchaseCount + 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// With designer mode there are 72 palettes (three sets of 24); without it there are 12.
        /// </summary>
        public static int NumColorPallets
        {
            get
            {
                return HasDesignerMode ? 3 * 24 : 12;
            }
        }

        /// <summary>
        /// The stored flag is checked first. Failing that, a purchase known to IAPManager or a
        /// feature on the local profile counts, and the getter then writes the flag through the
        /// setter so later reads succeed from PlayerPrefs alone. The flag is stored under the
        /// EXTRA_PALLETS key.
        /// </summary>
        public static bool HasDesignerMode
        {
            get
            {
                if (PlayerPrefs.GetInt(DESIGNER_MODE, 0) == 1)
                    return true;

                if((IAPManager.Instance != null && IAPManager.Instance.HasPurchased(IAPIdentifiers.DESIGNER_MODE_PID)) ||
                    ProfileManager.LocalUser.Extra.HasFeature(IAPIdentifiers.DESIGNER_MODE_PID))
                {
                    HasDesignerMode = true;
                    return true;
                }
                    
                return false;
            }
            set
            {	
                PlayerPrefs.SetInt(DESIGNER_MODE, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// This and the shelf price properties return "$---" until a price string has been stored.
        /// </summary>
        public static string DesignerModePrice
        {
            get
            {
                return PlayerPrefs.GetString(EXTRA_PALLETS_PRICE, "$---");
            }
            set
            {
                PlayerPrefs.SetString(EXTRA_PALLETS_PRICE, value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Reads the "IAP" flag, which is 0 when absent. When it is 1, the result is 3 pages and
        /// both shelf-pack flags are set to 1; otherwise the result is 0 and both flags are
        /// cleared. Every read therefore overwrites whatever HasExtraShelfSlots16/32 held.
        /// </summary>
        public static int NumSaveSlotPages
        {
            get
            {
                int slots = 0;

                if(PlayerPrefs.GetInt("IAP") == 1)
                {
                    slots = 3;

                    PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_16, 1);
                    PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_32, 1);

                }
                else
                {
                    PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_16, 0);
                    PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_32, 0);

                    Debug.Log(CanPurchaseShelves);
                }

                return slots;
            }
        }

        /// <summary>
        /// Adds one page for the shelf purchase page when buying is possible. NumSaveSlotPages runs
        /// first because it rewrites the flags that CanPurchaseShelves reads. Example: IAP=1 gives
        /// 3 and sets both flags, so CanPurchaseShelves is false and the result is 3. IAP=0 with
        /// the store enabled, the gate passed and IAPManager initialized gives 0 + 1 = 1.
        /// </summary>
        public static int NumPagesShelfScreen 
        {
            get 
            {
                int slot = NumSaveSlotPages;

                if (CanPurchaseShelves) 
                    slot++;

                Debug.Log("Alex : " + slot);

                return slot;
            }
        }

        public static bool CanPurchaseShelves
        {
            get
            {
                // This is true while at least one of the two shelf packs is unowned, the gate is
                // passed or disabled, the store is enabled in the build and IAPManager has
                // finished initializing.
                return (!HasExtraShelfSlots16 || !HasExtraShelfSlots32) && ParentalGateValidated && BuildConfig.StoreEnabled && IAPManager.Initialized;
            }
        }

        public static bool HasExtraShelfSlots16
        {
            get
            {
                if (PlayerPrefs.GetInt(EXTRA_SHELF_SLOTS_16, 0) == 1)
                    return true;

                return false;
            }
            set
            {
                PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_16, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }


        public static string ExtraShelfSlots16Price
        {
            get
            {
                return PlayerPrefs.GetString(EXTRA_SHELF_SLOTS_16_PRICE, "$---");
            }
            set
            {
                PlayerPrefs.SetString(EXTRA_SHELF_SLOTS_16_PRICE, value);
                PlayerPrefs.Save();
            }
        }

        public static bool HasExtraShelfSlots32
        {
            get
            {
                if (PlayerPrefs.GetInt(EXTRA_SHELF_SLOTS_32, 0) == 1)
                    return true;

                return false;
            }
            set
            {
                PlayerPrefs.SetInt(EXTRA_SHELF_SLOTS_32, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static string ExtraShelfSlots32Price
        {
            get
            {
                return PlayerPrefs.GetString(EXTRA_SHELF_SLOTS_32_PRICE, "$---");
            }
            set
            {
                PlayerPrefs.SetString(EXTRA_SHELF_SLOTS_32_PRICE, value);
                PlayerPrefs.Save();
            }
        }

        public static bool ParentalGateValidated
        {
            get
            {
                // This is true once the gate has been passed this session, or whenever the gate is
                // turned off.
                return parentalGate || !ParentalGateEnabled;
            }
            set
            {
                parentalGate = value;
            }
        }

        public static bool ParentalGateEnabled
        {
            get
            {
                // Until a value is stored, this follows BuildConfig.PGDefaultState.
                return PlayerPrefs.GetInt(FORCE_PG, BuildConfig.PGDefaultState ? 1 : 0) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(FORCE_PG, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Defaults when nothing is stored: the floating slider is shown, the welcome tips are
        /// hidden, FirstEdit is true and the counters are zero.
        /// </summary>
        public static bool ShowFloatingSlider
        {
            get
            {
                return PlayerPrefs.GetInt(SHOW_FLOATING_SLIDER, 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(SHOW_FLOATING_SLIDER, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool ShowTipsWelcome
        {
            get
            {
                return PlayerPrefs.GetInt(SHOW_START_TIP, 0) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(SHOW_START_TIP, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static int EditCount
        {
            get
            {
                return PlayerPrefs.GetInt(TIP_COUNT, 0);
            }
        }

        public static bool FirstEdit
        {
            get
            {
                return PlayerPrefs.GetInt(FIRST_EDIT, 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(FIRST_EDIT, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static int ModelPreviewCount
        {
            get
            {
                return PlayerPrefs.GetInt(PREVIEW_COUNT, 0);
            }
            set
            {
                PlayerPrefs.SetInt(PREVIEW_COUNT, value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The counter is stored under the per-version TIP_COUNT key.
        /// </summary>
        public static void IncreaseEditCount()
        {
            PlayerPrefs.SetInt(TIP_COUNT, EditCount + 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Both rating-prompt flags use per-version keys, so the prompts can show again after an
        /// update.
        /// </summary>
        public static bool ShownRateByEdit
        {
            get
            {
                return PlayerPrefs.GetInt(RATE_BY_EDIT, 0) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(RATE_BY_EDIT, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool ShownRateByPurchase 
        {
            get
            {
                return PlayerPrefs.GetInt(RATE_BY_PURCHASE, 0) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(RATE_BY_PURCHASE, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Sound effects and music both default to on.
        /// </summary>
        public static bool SFXState
        {
            get
            {
                return PlayerPrefs.GetInt(SFX, 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(SFX, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool BGMState
        {
            get
            {
                return PlayerPrefs.GetInt(BGM, 1) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(BGM, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static void RateApp()
        {
            Debug.LogFormat(" Settings :: RateApp() >>> {0}", Application.identifier);
            Application.OpenURL(String.Format("market://details?id={0}", Application.identifier));
        }

        /// <summary>
        /// A device counts as a tablet above a 6.5-inch diagonal. Example: 1200x1920 at 320 dpi is
        /// 3.75 by 6 inches, a diagonal of about 7.08, so the result is true. 720x1280 at 320 dpi
        /// is 2.25 by 4 inches, about 4.59, so the result is false. If Screen.dpi is 0, the float
        /// division gives infinity and the result is true.
        /// </summary>
        public static bool IsTablet {
            get {

                float screenInchesHeight = Screen.height / Screen.dpi;
                float screenInchesWidth = Screen.width / Screen.dpi;
                float diagonalInches = Mathf.Sqrt(screenInchesHeight * screenInchesHeight + screenInchesWidth * screenInchesWidth); 

                if (diagonalInches > 6.5f)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Converts screen pixels to units of a canvas 1536 wide. For a 768-pixel-wide screen this
        /// is 2.0, and CanvasToPixels, its inverse, is 0.5.
        /// </summary>
        public static float PixelsToCanvas
        {
            get
            {
                return 1536.0f / (float)Screen.width;
            }
        }

        public static float CanvasToPixels
        {
            get
            {
                return (float)Screen.width / 1536.0f;
            }
        }
	}
}
