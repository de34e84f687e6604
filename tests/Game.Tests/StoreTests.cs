/*
 * Drives the store screen of the host's scene with taps and frame steps, then checks the buttons,
 * item lists, receipts and busy state it ends in. Each test starts the game at the store and acts
 * on it. Each one ends by asserting that the engine host recorded no exceptions.
 */
using System.IO;
using System.Linq;
using Host;
using Rallavio;
using Rallavio.UI.IAP;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The rules and error paths the store's jobs rest on, from the host's scene.</summary>
    public class StoreTests : StoreTest
    {
        /// <summary>Which of the item screen's buttons are up: Play first, then the others in order.</summary>
        string Buttons()
        {
            // Keeps the item buttons that are active, in the fixed order Preview, Buy, BuyGems. It
            // puts "play" first when the Play button is up and drops the null left when it is not,
            // so only Buy and BuyGems active gives "btnBuy,btnBuyGems".
            return string.Join(",", new[] { "btnPreview", "btnBuy", "btnBuyGems" }.Where(b => ItemButton(b).gameObject.activeSelf).Prepend(Store.btnPlay.gameObject.activeSelf ? "play" : null).Where(b => b != null));
        }

        [Fact]
        public void TheItemScreenShowsPlayForAnOwnedModelAndGemsForAGemPricedOne()
        {
            StartToStore();
            Settled("cat_animals");
            OpenItem("Kitty");
            Assert.Equal("play", Buttons());
            Tap(Store.itemScreen, "BtnClose");

            TapCategory("cat_fantasy");
            OpenItem("Dragon");
            Assert.Equal("btnBuy,btnBuyGems", Buttons());
            Assert.Equal("30", ((Text)ItemButton("btnBuyGems").Get("txtLabel")).text);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AHiddenModelShowsOnceOwnedAndTheFreeCategoryListsWhatIsOnTheDevice()
        {
            // Written into the fresh data folder before the game starts, so the first run already
            // finds this receipt.
            File.WriteAllText(Path.Combine(DataDir, "receipts_ads.json"), "[{\"model\":\"10-003\"}]");
            StartToStore();
            Settled("cat_animals");
            Assert.Equal(new[] { "Puppy", "Kitty", "Owl" }, Names());

            Store.OnCategoryClick("cat_free");
            Settled("cat_free");
            Assert.Equal(new[] { "Kitty" }, Names());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AModelBoughtWithMoneyComesBeforeTheOthersAfterTheFeaturedOnes()
        {
            StartToStore();
            TapCategory("cat_fantasy");
            StandInBilling.Paid = true;
            OpenItem("Unicorn");
            Tap(ItemButton("btnBuy"));
            PassGate();
            // RunUntil stops after 3000 frames, so Play must come up within that many simulated
            // frames.
            Assert.True(RunUntil(() => Store.btnPlay.gameObject.activeSelf));
            Assert.Contains("10_005", Receipts());
            Tap(Store.itemScreen, "BtnClose");

            // Leaving the category and coming back shows the fantasy list again after the
            // purchase.
            TapCategory("cat_vehicles");
            TapCategory("cat_fantasy");
            Assert.Equal(new[] { "Dragon", "Unicorn", "Robot" }, Names());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void TheCategoryScrollAsksTheStoreBeforeChangingCategory()
        {
            StartToStore();
            Settled("cat_animals");
            Assert.True(RunUntil(() => IAPScreen.TopButtonsVisible));
            Tap(Store.topButtonGems);
            PassGate();
            Assert.True(RunUntil(() => PurchaseGemsPanel.Visible));
            Tap(CategoryButton("cat_fantasy"));
            // Assert.False over 60 frames means the category must stay cat_animals for two
            // simulated seconds (60 × 1/30 s) while the gems panel is open.
            Assert.False(RunUntil(() => (string)Store.Get("currentCategory") != "cat_animals", 60));

            Tap(Scene.GemsPanel, "BtnClose");
            Assert.True(RunUntil(() => !PurchaseGemsPanel.Visible));
            Tap(CategoryButton("cat_animals"));
            // Tapping the category already shown must not leave the store busy at any of the next
            // 60 frames.
            Assert.False(RunUntil(() => Store.IsBusy(), 60));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AFailedDownloadLeavesTheStoreAsItWas()
        {
            StartToStore();
            Settled("cat_animals");
            Server.Stop();
            OpenItem("Kitty");
            Tap(Store.btnPlay);
            // A fixed wait of 300 frames, ten simulated seconds, gives the failed download time to
            // run its course before the state is checked.
            Frames(300);
            Assert.False(FileUtils.HasBasicFiles("10-001"));
            Assert.Equal(UIManager.UIScreen.IAP, UIManager.Instance.CurrentScreen);
            Assert.Equal(new[] { "Puppy", "Kitty" }, Names());
            Assert.True(Store.Ready && !Store.IsBusy());
            Assert.False(Scene.PopupManager.IsBusy);
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
