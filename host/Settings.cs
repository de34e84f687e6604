// Not Unity: the settings panel with its toggles and buttons, wired to its handlers.
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.SettingsPanel;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Toggle reads the panel's image fields through this property, so BuildSettings assigns it
        /// before wiring any toggle.
        /// </summary>
        public SettingsPanel SettingsPanel { get; private set; }

        partial void BuildSettings()
        {
            SettingsPanel = Script<SettingsPanel>("SettingsPanel", Canvas);
            // These are private fields, so they are set by name through reflection; each Set
            // returns the panel, which lets the three calls chain.
            SettingsPanel.Set("userInfoView", Script<UserInfoView>("UserInfo", SettingsPanel.transform))
                .Set("spriteToggleON", Blank("toggle_on")).Set("spriteToggleOFF", Blank("toggle_off"));
            // Each image field must already hold an Image here, because Toggle casts it to Image
            // and a wrong name makes Get throw MissingMemberException.
            Toggle("imgToggleSFX", SettingsPanel.ToggleSFXClick);
            Toggle("imgToggleBGM", SettingsPanel.ToggleBGMClick);
            Toggle("imgToggleTIPS", SettingsPanel.ToggleTipsClick);
            Toggle("imgToggleParentalGate", SettingsPanel.ToggleParentalGateClick);
            Toggle("imgToggleFloatingSlider", SettingsPanel.ToggleFloatinSliderClick);
            // The rate control is wired through Toggle as well, since it is an Image field on the
            // panel like the toggles.
            Toggle("imgBtnRate", SettingsPanel.RateClick);
            // These four handlers go through Btn with the panel as parent, instead of onto the
            // panel's own image fields.
            Btn(SettingsPanel, "BtnPrivacy", SettingsPanel.ClickPrivacy);
            Btn(SettingsPanel, "BtnEditProfile", SettingsPanel.ClickEditProfile);
            Btn(SettingsPanel, "BtnShop", SettingsPanel.ClickOpenShop);
            Btn(SettingsPanel, "BtnClose", SettingsPanel.CloseClick);
        }

        /// <summary>The toggle's image (left by Fill) made a button that runs the handler.</summary>
        void Toggle(string image, UnityEngine.Events.UnityAction click)
        {
            ((Image)SettingsPanel.Get(image)).gameObject.AddComponent<Button>().onClick.AddPersistentListener(click);
        }
    }
}
