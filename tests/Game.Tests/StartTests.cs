/*
 * Follows a first launch and a restart. The first launch goes through StartGame and the consent
 * panel's age, ads and continue buttons, then reaches the IAP screen listing the two animal models
 * with a single server user. After Restart the consent panel stays hidden and the same single user
 * remains.
 */
using System.IO;
using System.Linq;
using Host;
using Rallavio.UI.IAP;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void J01_StartTheGame()
        {
            StartGame();
            string icons = Path.Combine(DataDir, "iap_icons");
            Assert.True(File.Exists(icons));
            Assert.True(File.Exists(Path.Combine(DataDir, "versionControl_v2.txt")));
            Assert.True(IAPManager.Initialized);
            Assert.NotNull(Scene.Store.GetIAPSprite("10-001"));
            Assert.True(Scene.ConsentPanel.gameObject.activeSelf);
            Click("btnAge");
            Click("btnAdsYes");
            Click("btnContinue");
            Assert.True(RunUntilDone(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
            Assert.Equal(new[] { "Kitty", "Puppy" }, Slots().OrderBy(n => n));
            lock (Server) Assert.Single(Server.Users);

            // The icons file's write time must match before and after Restart, so the restart does
            // not copy it again.
            System.DateTime copied = File.GetLastWriteTimeUtc(icons);
            Restart();
            Assert.False(Scene.ConsentPanel.gameObject.activeSelf);
            Assert.Equal(copied, File.GetLastWriteTimeUtc(icons));
            lock (Server) Assert.Single(Server.Users);
            Assert.Empty(EngineHost.Exceptions);
        }

        string[] Slots()
        {
            // Reads the screen's iapSlots list through Get and returns each slot's model name.
            return ((System.Collections.Generic.List<IAPSlot>)Scene.Store.Get("iapSlots")).Select(s => s.storeItem.iapItemData.name).ToArray();
        }
    }
}
