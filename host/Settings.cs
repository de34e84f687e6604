// Not Unity: the settings panel with its toggles and buttons, wired to its handlers.
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.SettingsPanel;

namespace Host
{
    public partial class MainScene
    {
        public SettingsPanel SettingsPanel { get; private set; }

        partial void BuildSettings()
        {
            SettingsPanel = Script<SettingsPanel>("SettingsPanel", Canvas);
            SettingsPanel.Set("userInfoView", Script<UserInfoView>("UserInfo", SettingsPanel.transform));
        }
    }
}
