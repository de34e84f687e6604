/*
 * Runs the settings panel: it slides down over the screen to show audio, tips, parental-gate and
 * floating-slider toggles plus version info, and slides back up to hide. Start must run first to
 * cache the panel height and park the panel above the screen, and Setup must supply the UIManager
 * before any hide completes. Each toggle handler flips a value in Settings and then calls
 * UpdateDisplay, which redraws every toggle sprite from Settings. The static Visible flag is the
 * single source of truth for the shown state and is read again when each slide tween finishes.
 */
using DG.Tweening;
using Rallavio.UI.DataConsent;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.SettingsPanel
{
	public class SettingsPanel : MonoBehaviour
	{
		public static SettingsPanel Instance	            { get; private set; }
		public static bool Visible						    { get; private set; }

        private RectTransform rectTransform;

        [SerializeField]
        private RectTransform rtScreen;

        [SerializeField]
        private Sprite spriteToggleON;

        [SerializeField]
        private Sprite spriteToggleOFF;

        [SerializeField]
        private Image imgToggleSFX;

        [SerializeField]
        private Image imgToggleBGM;

        [SerializeField]
        private Image imgToggleTIPS;

        [SerializeField]
        private Image imgToggleParentalGate;

        [SerializeField]
        private Image imgToggleFloatingSlider;

        [SerializeField]
        private Image imgBtnRate;

        [SerializeField]
        private Text txtVersion;

        [SerializeField]
        private UserInfoView userInfoView;

		[SerializeField]
		private GameObject lockPanel;

        private int panelHeight = 2048;

        private UIManager uiManager;

        internal void Start()
        {
            // The 2048 default is replaced by the measured height; the panel is then moved up by
            // its own height so it starts fully off-screen.
            Instance = this;

            this.rectTransform = this.transform as RectTransform;
            this.panelHeight = (int)this.rectTransform.GetHeight();

            this.gameObject.SetActive(false);
            this.rectTransform.anchoredPosition = Vector2.up * this.panelHeight;
        }

        internal void Setup(UIManager uiManager)
        {
            this.uiManager = uiManager;
        }

        public void Toggle()
        {
            this.ShowHide(!Visible);
        }

		/// <summary>
		/// Visible is set at once, before the tween runs, so a Toggle during the slide reverses
		/// direction. The completion callback reads Visible rather than show, so after a quick
		/// show-then-hide the last request decides whether the object stays active. The lock panel
		/// is on for the whole slide and afterwards stays on only while shown.
		/// </summary>
		public void ShowHide(bool show, System.Action callback = null)
		{
			if (ProfileManager.LocalUser != null)
			{
				this.userInfoView.gameObject.SetActive(true);
			}
			else
			{
				this.userInfoView.gameObject.SetActive(false);
			}
			TweenCallback tweenCallback = delegate
			{
				this.gameObject.SetActive(Visible);
				if (!Visible)
				{
                    // Requires Setup to have run, or uiManager is null here.
                    this.uiManager.OnHideSettings();
				}
				if (callback != null)
				{
					callback();
				}
				this.lockPanel.SetActive(show);
			};
			this.lockPanel.SetActive(true);
            // UpdateDisplay below sets this again from ShowPGInSettings, so that flag decides the
            // final state.
            this.imgToggleParentalGate.gameObject.SetActive(BuildConfig.StoreEnabled);
			Visible = show;
			this.gameObject.SetActive(true);
			float duration = show ? 0.8f : 0.5f;
			Ease ease = Ease.InOutQuad;
			// The panel slides to 0 while the screen behind slides down by the same height, so the
			// two move together; showing takes 0.8 s and hiding 0.5 s.
			this.rectTransform.DOAnchorPosY(show ? 0f : this.panelHeight, duration, false).SetEase(ease).OnComplete(tweenCallback);
			this.rtScreen.DOAnchorPosY(show ? -(float)this.panelHeight : 0f, duration, false).SetEase(ease);
			this.UpdateDisplay();
		}

        void UpdateDisplay()
        {
            this.UpdateTxtVersion();
            this.UpdateToggleSprite(this.imgToggleSFX, Settings.SFXState);
            this.UpdateToggleSprite(this.imgToggleBGM, Settings.BGMState);
            this.UpdateToggleSprite(this.imgToggleTIPS, Settings.ShowTipsWelcome);
            this.UpdateToggleSprite(this.imgToggleParentalGate, Settings.ParentalGateEnabled);
            this.UpdateToggleSprite(this.imgToggleFloatingSlider, Settings.ShowFloatingSlider);

            // When the parental-gate toggle is hidden, the floating-slider toggle moves from x 368
            // to 0 and takes its place.
            var rtToggleFloatingSlider = this.imgToggleFloatingSlider.transform as RectTransform;
            var pos = rtToggleFloatingSlider.anchoredPosition;
            pos.x = BuildConfig.ShowPGInSettings ? 368 : 0;
            rtToggleFloatingSlider.anchoredPosition = pos;
            this.imgToggleParentalGate.gameObject.SetActive(BuildConfig.ShowPGInSettings);

            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                // On WebGL the rate button appears only after the parental gate has been passed.
                this.imgBtnRate.gameObject.SetActive(Settings.ParentalGateValidated);
            }

            // Applies the current SFX and BGM states to the audio channels.
            SoundManager.Instance.UpdateChannels();
        }

        private void UpdateToggleSprite(Image image, bool enabled)
        {
            image.sprite = (enabled) ? spriteToggleON : spriteToggleOFF;
        }

        public void UpdateTxtVersion()
        {
            // With no local user the UUID part is empty. LD takes precedence over the HD and SD
            // labels.
            this.txtVersion.text = $" UUID: {ProfileManager.LocalUser?.UserId} | {(BuildConfig.UseLD ? "LD" : Settings.IsHD ? "HD" : "SD")} | version {BuildConfig.Instance.config.VersionName}";
        }

        public void ToggleSFXClick()
        {
            Settings.SFXState = !Settings.SFXState;

            this.UpdateDisplay();
            SoundManager.SfxButton();
        }

        public void ToggleBGMClick()
        {
            Settings.BGMState = !Settings.BGMState;

            this.UpdateDisplay();
            SoundManager.SfxButton();
        }

        public void ToggleTipsClick()
        {
            Settings.ShowTipsWelcome = !Settings.ShowTipsWelcome;

            this.UpdateDisplay();
            SoundManager.SfxButton();
        }

        public void ToggleFloatinSliderClick()
        {
            Settings.ShowFloatingSlider = !Settings.ShowFloatingSlider;

            this.UpdateDisplay();
            SoundManager.SfxButton();
        }

        /// <summary>
        /// Turning the gate off requires passing the parental-gate popup first; turning it on is
        /// immediate and tells the IAP screen straight away.
        /// </summary>
        public void ToggleParentalGateClick()
        {
            if (Settings.ParentalGateEnabled)
            {
                PopupManager.Instance.ShowParentalGate(this.OnParentalGateValidation, string.Empty, true);
            } else
            {
                Settings.ParentalGateEnabled = true;
                this.UpdateDisplay();
                IAPScreen.Instance.OnParentalGateChange();
            }
            SoundManager.SfxButton();
        }

        /// <summary>
        /// Runs only after the gate popup succeeds. It clears the validated flag as well, so gated
        /// items such as the WebGL rate button are hidden again.
        /// </summary>
        private void OnParentalGateValidation()
        {
            Settings.ParentalGateEnabled = false;
            Settings.ParentalGateValidated = false;
            this.UpdateDisplay();
            IAPScreen.Instance.OnParentalGateChange();
        }

        public void RateClick()
        {
            Settings.RateApp();
        }

		public void ClickEditProfile()
		{
			// The profile opens only after the hide slide has finished.
			this.ShowHide(false, delegate
			{
				ProfileManager.Instance.Show(true, true, null, null);
			});
		}

        public void ClickOpenShop()
        {
            Application.OpenURL("https://www.toyshop.example/");
        }

		public void ClickPrivacy()
		{
			DataConsentPanel.Instance.Show(true, true, null);
		}

        public void CloseClick()
        {
            this.ShowHide(false);
            SoundManager.SfxButton();
        }
    }
}
