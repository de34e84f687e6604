/*
 * Store journeys run from the host's scene. StoreTest gathers the steps: reading the store's
 * fields through Get, waiting with Settled until a category is listed, tapping and swiping,
 * answering the parental gate, seeding server gems and restarting, and downloading then opening a
 * model's shelf. StoreJobTests runs one journey per test, each from StartToStore. Coins reads the
 * server's first user and Receipts reads the device's receipts.json. Until StandInBilling.Paid is
 * set, the money purchases tried here leave buttons, receipts, balances and flags unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Rallavio;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The store as a user reaches it from the host's scene, and what a user does there.</summary>
    public abstract class StoreTest : GameTest
    {
        protected IAPScreen Store { get { return Scene.Store; } }

        /// <summary>
        /// Read afresh on every use, since slot objects are destroyed when the store lists a
        /// category again (see OpenShelf).
        /// </summary>
        protected List<IAPSlot> Slots { get { return (List<IAPSlot>)Store.Get("iapSlots"); } }

        protected string[] Names() { return Slots.Select(s => s.storeItem.iapItemData.name).ToArray(); }

        /// <summary>
        /// Server is locked for each read or write of its users, as every test here does.
        /// </summary>
        protected int Coins() { lock (Server) return Server.Users[0].Coins; }

        protected string Receipts() { return File.ReadAllText(Path.Combine(DataDir, "receipts.json")); }

        /// <summary>The price the billing stand-in's product carries.</summary>
        protected static string Price(string productId) { return IAPManager.Instance.controller.products.WithID(productId).metadata.localizedPriceString; }

        /// <summary>Waits until the store lists the category (features have no model slots).</summary>
        protected void Settled(string category)
        {
            Assert.True(RunUntil(() => (string)Store.Get("currentCategory") == category && !Store.IsBusy() && (Slots.Count > 0 || category == "cat_features")));
        }

        protected static void Tap(Component c)
        {
            // c must carry a Button; the click is sent with no event data.
            c.GetComponent<Button>().OnPointerClick(null);
        }

        protected static void Tap(Component parent, string button)
        {
            // Unlike PopupTests.Click, this search skips inactive buttons, so the button must be
            // showing.
            Tap(parent.GetComponentsInChildren<Button>().First(b => b.name == button));
        }

        /// <summary>A finger drawn across the store's items: to the left shows the next category, to the right the previous.</summary>
        protected static void Swipe(float dx)
        {
            // Presses at (700, 900), lets a frame pass, releases dx pixels away and lets another
            // frame pass; in J02, -300 moves from cat_fantasy to cat_vehicles and +300 moves back.
            Input.SetMouse(new Vector3(700, 900), true);
            Frames(1);
            Input.SetMouse(new Vector3(700 + dx, 900), false);
            Frames(1);
        }

        protected IAPCategoryButton CategoryButton(string category)
        {
            // Single fails if the category has no button or more than one.
            return ((List<IAPCategoryButton>)Store.Get("categoryScroll").Get("catButtons")).Single(b => b.Category == category);
        }

        protected void TapCategory(string category)
        {
            Tap(CategoryButton(category));
            Settled(category);
        }

        protected IAPSlot Slot(string name) { return Slots.Single(s => s.storeItem.iapItemData.name == name); }

        /// <summary>Taps the model's slot; the item screen comes up with its details.</summary>
        protected IAPItemScreen OpenItem(string name)
        {
            Tap(Slot(name));
            // The item screen must be Ready right after the tap, since no frames are run.
            Assert.True(Store.itemScreen.Ready);
            return Store.itemScreen;
        }

        protected IAPItemButton ItemButton(string name) { return (IAPItemButton)Store.itemScreen.Get(name); }

        protected T Shown<T>() where T : PopupBase
        {
            // A popup of another type never satisfies the wait, so the assertion fails once
            // RunUntil gives up.
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is T && Scene.PopupManager.currentPopup.Ready));
            return (T)Scene.PopupManager.currentPopup;
        }

        protected void Closed()
        {
            Assert.True(RunUntil(() => !Scene.PopupManager.IsBusy));
        }

        /// <summary>Answers the parental gate's question as an adult does.</summary>
        protected void PassGate()
        {
            PopupParentalGate gate = Shown<PopupParentalGate>();
            // The answer is the product of the question's first two numbers; with 3 and 4 in the
            // question, 12 is typed.
            int[] n = Regex.Matches(((Text)gate.Get("txtQuestion")).text, @"\d+").Select(m => int.Parse(m.Value)).ToArray();
            ((InputField)gate.Get("inputAnswer")).text = (n[0] * n[1]).ToString();
            Tap(gate, "BtnConfirm");
            Closed();
        }

        /// <summary>The account holds these gems on the server (earned on another device); the next start reads them.</summary>
        protected void GemsOnServer(int gems)
        {
            // The client learns the new balance only through the restart, which the assertion
            // checks.
            lock (Server) Server.Users[0].Coins = gems;
            Restart();
            Assert.Equal(gems, GemsManager.Gems);
        }

        /// <summary>
        /// The model's slot, Play on its screen: a model not on the device downloads, and the store
        /// lists its category again; the slot and Play once more open the model's shelf.
        /// </summary>
        protected void OpenShelf(string name)
        {
            // The slot is kept from before Play so the wait can see it destroyed after the
            // download, which Unity's equality reports as null, when the store lists the category
            // again; a second Play then opens the shelf.
            IAPSlot slot = Slot(name);
            OpenItem(name);
            Tap(Store.btnPlay);
            Assert.True(RunUntilDone(() => slot == null && !Store.IsBusy() && Slots.Count > 0));
            OpenItem(name);
            Tap(Store.btnPlay);
            Assert.True(RunUntilDone(() => UIManager.Instance.ShelfScreenReady));
            Assert.Equal(UIManager.UIScreen.SHELF, UIManager.Instance.CurrentScreen);
        }
    }

    public class StoreJobTests : StoreTest
    {
        [Fact]
        public void J02_BrowseStoreCategories()
        {
            StartToStore();
            Settled("cat_animals");
            // cat_animals is listed first, with Puppy before Kitty.
            Assert.Equal(new[] { "Puppy", "Kitty" }, Names());

            TapCategory("cat_fantasy");
            Assert.Equal("Dragon", Names()[0]);
            // Only Dragon's place is fixed; the rest are compared sorted.
            Assert.Equal(new[] { "Robot", "Unicorn" }, Names().Skip(1).OrderBy(n => n));
            Swipe(-300);
            Settled("cat_vehicles");
            Assert.Equal(new[] { "Car" }, Names());
            Swipe(300);
            Settled("cat_fantasy");
            // A category asked for while another is coming in follows it.
            Tap(CategoryButton("cat_animals"));
            Store.OnCategoryClick("cat_vehicles");
            Settled("cat_vehicles");
            Assert.Equal(new[] { "Car" }, Names());

            Assert.True(RunUntil(() => IAPScreen.TopButtonsVisible));
            Tap(Store.topButtonGallery);
            // The gallery and studio buttons swap which of the two views is active.
            Assert.True(RunUntil(() => Store.galleryView.gameObject.activeSelf && !Store.screenItemsContainer.gameObject.activeSelf));
            Tap(Store.topButtonStudio);
            Assert.True(RunUntil(() => !Store.galleryView.gameObject.activeSelf && Store.screenItemsContainer.gameObject.activeSelf));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J03_SeeAModelsDetails()
        {
            StartToStore();
            Settled("cat_animals");
            IAPItemScreen item = OpenItem("Puppy");
            Assert.Equal("Puppy", ((Text)item.Get("txtName")).text);
            Assert.NotNull(((Image)item.Get("imgIcon")).sprite);
            // The price shown matches billing's price for Puppy's product.
            Assert.Equal(Price(Slot("Puppy").storeItem.productID), ((Text)ItemButton("btnBuy").Get("txtPrice")).text);
            Assert.True(ItemButton("btnBuy").gameObject.activeSelf);
            // Puppy's screen offers only the money button: neither Play nor the gems button shows.
            Assert.False(Store.btnPlay.gameObject.activeSelf || ItemButton("btnBuyGems").gameObject.activeSelf);
            Tap(item, "BtnClose");
            // Closing hides the screen and clears Ready.
            Assert.False(item.gameObject.activeSelf || item.Ready);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J04_DownloadAndOpenModel()
        {
            StartToStore();
            Settled("cat_animals");
            // Kitty is model 10-001, which is not on the device before the journey.
            Assert.False(FileUtils.HasBasicFiles("10-001"));
            OpenShelf("Kitty");
            Assert.True(FileUtils.HasBasicFilesOnPdFolder("10-001"));
            Assert.True(File.Exists(Path.Combine(DataDir, "10-001.sav")));
            Assert.Equal("10-001", UIManager.Instance.itemData.model);
            Assert.Empty(EngineHost.Exceptions);

            // Two downloads at once, the first a corrupt archive: each caller hears of its own
            // model once, the corrupt one as failed, and the loading popups close.
            Dictionary<string, byte[]> archives = (Dictionary<string, byte[]>)Server.Get("archives").Get("cache");
            // Three bytes replace each image archive of 10-007 on the server, so that download
            // fails when the archive is read.
            lock (Server) foreach (string ext in new[] { ".SDimage", ".HDimage", ".LDimage" }) archives["000/10-007" + ext] = new byte[] { 1, 2, 3 };
            List<string> heard = new List<string>();
            foreach (string serial in new[] { "10-007", "10-005" })
            {
                // Both downloads start before any frame runs. Each callback records the serial it
                // was started for and the model it reports, so a callback meant for the other
                // download would show up.
                ModelDownloader.Instance.StartDownload(IAPManager.Instance.GetStoreItemByModelSerial(serial), (ok, item) => heard.Add(serial + " " + item.model + " " + ok));
            }
            Assert.True(RunUntilDone(() => heard.Count == 2 && !Scene.PopupManager.IsBusy));
            // Thirty more frames let any late second callback arrive before the list is checked.
            Frames(30);
            Assert.Equal(new[] { "10-005 10-005 True", "10-007 10-007 False" }, heard.OrderBy(h => h));
            Assert.True(FileUtils.HasBasicFilesOnPdFolder("10-005"));
            // The one exception logged is the InvalidDataException from the corrupt archive.
            Assert.IsType<InvalidDataException>(Assert.Single(EngineHost.Exceptions));
        }

        [Fact]
        public void J05_BuyAModelWithMoney()
        {
            StartToStore();
            // 15 gems are enough for the Car, as the gems purchase below succeeds.
            GemsOnServer(15);
            TapCategory("cat_vehicles");
            OpenItem("Car");
            Tap(ItemButton("btnBuy"));
            PassGate();
            Frames(10);
            Assert.True(ItemButton("btnBuy").gameObject.activeSelf);
            // Billing has not been told to pay, so the money purchase leaves the buy button
            // showing and writes no receipt; product ids use underscores and model serials use
            // hyphens.
            Assert.DoesNotContain("10_007", Receipts());

            Tap(ItemButton("btnBuyGems"));
            Assert.True(RunUntilDone(() => Store.btnPlay.gameObject.activeSelf));
            Tap(Store.itemScreen, "BtnClose");
            OpenShelf("Car");
            Tap(Scene.UIManager.shelfSlotParent.GetComponentsInChildren<UIShelfSlot>()[0]);
            Assert.True(RunUntil(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.EDIT));
            StandInBilling.Paid = true;
            // With payment on, the locked feature in the editor offers the model at its billing
            // price; confirming shows the bought popup, writes the receipt and counts one
            // purchase.
            Scene.App.OnClickLockedFeature();
            PopupBuyModel buy = Shown<PopupBuyModel>();
            Assert.Contains(Price("10_007"), buy.txtTitle.text);
            Tap(buy, "BtnConfirm");
            Assert.Equal("Car", Shown<PopupModelBought>().txtName.text);
            Assert.Contains("10_007", Receipts());
            Assert.Equal(1, Settings.PurchaseCount);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J06_UnlockWithGems()
        {
            StartToStore();
            GemsOnServer(50);
            TapCategory("cat_fantasy");
            OpenItem("Dragon");
            Tap(ItemButton("btnBuyGems"));
            Assert.True(RunUntilDone(() => Store.btnPlay.gameObject.activeSelf));
            // Dragon costs 30 gems: 50 less 30 leaves 20 on the server.
            Assert.Equal(20, Coins());
            // A gems unlock is recorded in receipts_ads.json rather than receipts.json.
            Assert.Contains("10-004_SM", File.ReadAllText(Path.Combine(DataDir, "receipts_ads.json")));
            Tap(Store.itemScreen, "BtnClose");

            TapCategory("cat_features");
            IAPFeatureSlot designer = (IAPFeatureSlot)Store.Get("iapFeatureDesignerMode");
            Tap(designer, "BtnGems");
            PopupBuyFeatures feature = Shown<PopupBuyFeatures>();
            // Designer mode costs the remaining 20, leaving 0.
            Assert.Equal("20", ((Text)feature.Get("txtPrice")).text);
            Tap(feature, "BtnConfirm");
            Assert.True(RunUntilDone(() => designer.Unlocked));
            Assert.Equal(0, Coins());
            Assert.True(Settings.HasDesignerMode);
            Closed();

            TapCategory("cat_vehicles");
            OpenItem("Car");
            Tap(ItemButton("btnBuyGems"));
            Frames(30);
            // With 0 gems the Car stays locked and the balance stays unchanged.
            Assert.False(Store.btnPlay.gameObject.activeSelf);
            Assert.True(ItemButton("btnBuyGems").gameObject.activeSelf);
            Assert.Equal(0, Coins());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J07_ProPanel()
        {
            StartToStore();
            TapCategory("cat_features");
            IAPFeatureSlot feature = (IAPFeatureSlot)Store.Get("iapFeatureExtraShelf16");
            Tap(feature);
            GameObject panel = Scene.ProPanel.myIAPPanel;
            Assert.True(panel.activeSelf);
            Assert.Equal(Price("08_010_giving"), Scene.ProPanel.priceTxt.text);
            Tap(panel.transform, "BtnPurchase");
            Tap(panel.transform, "BtnRestore");
            Frames(30);
            // The unpaid purchase and restore leave the IAP preference at 0 and the feature
            // material shared with One.
            Assert.Equal(0, PlayerPrefs.GetInt("IAP"));
            Assert.Same(Scene.Features.material, Scene.Features.One.material);
            Tap(panel.transform, "BtnClose");
            Assert.False(panel.activeSelf);
            // Closing the panel leaves no popup busy.
            Assert.False(Scene.PopupManager.IsBusy);

            StandInBilling.Paid = true;
            Tap(feature);
            Tap(panel.transform, "BtnPurchase");
            Assert.True(RunUntil(() => !panel.activeSelf));
            Assert.Equal(1, PlayerPrefs.GetInt("IAP"));
            // Once paid, the panel closes itself, IAP becomes 1 and the two materials differ.
            Assert.NotSame(Scene.Features.material, Scene.Features.One.material);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J08_BuyGems()
        {
            StartToStore();
            Assert.True(RunUntil(() => IAPScreen.TopButtonsVisible));
            Tap(Store.topButtonGems);
            // The gems panel is reached only through the parental gate.
            PassGate();
            PurchaseGemsPanel panel = Scene.GemsPanel;
            Assert.True(RunUntil(() => PurchaseGemsPanel.Visible));
            IAPItemButton[] packs = new[] { "btnOne", "btnTwo", "btnThree" }.Select(b => (IAPItemButton)panel.Get(b)).ToArray();
            Assert.Equal(new[] { IAPManager.GEM_PACK1_PID, IAPManager.GEM_PACK2_PID, IAPManager.GEM_PACK3_PID }.Select(Price), packs.Select(b => ((Text)b.Get("txtPrice")).text));
            // Each pack shows its product's billing price and a label of 25, 60 or 200 gems.
            Assert.Equal(new[] { "25 Gems", "60 Gems", "200 Gems" }, packs.Select(b => ((Text)b.Get("txtLabel")).text));

            Tap(packs[0]);
            Frames(30);
            // Unpaid, the 25-gem pack leaves the balance at 10 on both the server and the client.
            Assert.Equal(10, Coins());
            Assert.Equal(10, GemsManager.Gems);

            StandInBilling.Paid = true;
            Tap(packs[1]);
            // Paid, the 60-gem pack takes the balance from 10 to 70.
            Assert.True(RunUntilDone(() => GemsManager.Gems == 70));
            Assert.Equal(70, Coins());
            Tap(panel, "BtnClose");
            Assert.True(RunUntil(() => !PurchaseGemsPanel.Visible));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J09_ParentalGate()
        {
            StartToStore();
            Settled("cat_animals");
            OpenItem("Puppy");
            Tap(ItemButton("btnBuy"));
            Tap(Shown<PopupParentalGate>(), "BtnClose");
            Closed();

            Store.OnBtnUnlockStoreClick();
            PassGate();
            Assert.True(Settings.ParentalGateValidated);
            Tap(ItemButton("btnBuy"));
            Frames(10);
            // Once the gate is validated, buying shows no popup at all within ten frames.
            Assert.Null(Scene.PopupManager.currentPopup);

            Tap(Scene.UIManager, "buttonSettings");
            Assert.True(RunUntil(() => Rallavio.UI.SettingsPanel.SettingsPanel.Visible));
            Tap(Scene.SettingsPanel, "imgToggleParentalGate");
            PassGate();
            // Passing the gate from the settings toggle turns the gate off.
            Assert.False(Settings.ParentalGateEnabled);
            Tap(Scene.SettingsPanel, "imgToggleParentalGate");
            // The second toggle clears the validation, so the next buy shows the gate again.
            Assert.False(Settings.ParentalGateValidated);
            Tap(Scene.SettingsPanel, "BtnClose");
            Assert.True(RunUntil(() => !Scene.SettingsPanel.gameObject.activeSelf));
            Tap(ItemButton("btnBuy"));
            Shown<PopupParentalGate>();
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
