using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using Rallavio;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class StoreTests : TestScene
    {
        IAPScreen store;

        static T Script<T>(string name, Transform parent = null, bool active = true) where T : Component
        {
            return SceneKit.Add<T>(name, parent, active).Fill();
        }

        /// <summary>
        /// The store's part of the main scene, only the objects its start touches (the gallery only as
        /// far as GalleryView.Initialize reaches, inactive as studio mode keeps it), started as
        /// UIManager starts it.
        /// </summary>
        public StoreTests()
        {
            File.WriteAllText(Path.Combine(DataDir, "user_data.json"), "{\"user_data\":\"{\\\"ads_receipts\\\":[]}\"}");
            EngineHost.BuildScene(() =>
            {
                Script<Rallavio.UI.SettingsPanel.SettingsPanel>("Settings");
                Script<BuildConfig>("BuildConfig").Set("adsEnabled", true).Set("storeEnabled", true)
                    .Set("config", new BuildConfig.Config("Store", "com.example.store", "iap_items.json", "categories.json", 1, "1.0"));
                SceneKit.Add<IAPManager>("IAPManager");
                GemsManager gems = Script<GemsManager>("Gems");
                gems.Set("gemsTutorial", Script<GemsTutorial>("Tutorial", gems.transform)).Set("flashAnimation", Script<GemFlashAnimation>("Flash", gems.transform));
                PurchaseGemsPanel gemsPanel = Script<PurchaseGemsPanel>("GemsPanel");
                foreach (string b in new[] { "btnOne", "btnTwo", "btnThree" }) gemsPanel.Set(b, Script<IAPItemButton>(b, gemsPanel.transform));
                SceneKit.Add<Rallavio.Ads.AdsManager>("Ads");
                Rallavio.UI.DataConsent.DataConsentPanel consent = Script<Rallavio.UI.DataConsent.DataConsentPanel>("Consent");
                foreach (string b in new[] { "btnAge", "btnAdsYes", "btnAdsNo", "btnUnityReview", "btnUnityEnabled", "btnUnityDisabled", "btnContinue" })
                    consent.Set(b, Script<Rallavio.UI.DataConsent.DataConsentButton>(b, consent.transform));
                LoadingLogo logo = Script<LoadingLogo>("LoadingLogo");
                SoundManager sound = Script<SoundManager>("Sound");
                sound.mixer = new UnityEngine.Audio.AudioMixer();
                foreach (AudioSource source in sound.GetComponentsInChildren<AudioSource>(true)) source.clip = new AudioClip();
                logo.consentPanel = consent;
                logo.purchaseGemsPanel = gemsPanel;
                logo.fillStages = new[] { 0f, 0.5f, 1f };
                PopupManager popups = Script<PopupManager>("Popups");
                foreach (FieldInfo f in typeof(PopupManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => typeof(PopupBase).IsAssignableFrom(f.FieldType)))
                    f.SetValue(popups, SceneKit.Obj(f.Name, popups.transform, false).AddComponent(f.FieldType).Fill());

                store = Script<IAPScreen>("IAPScreen");
                store.itemScreen = Script<IAPItemScreen>("ItemScreen", store.transform);
                foreach (string b in new[] { "btnPreview", "btnBuy", "btnBuyGems" }) store.itemScreen.Set(b, Script<IAPItemButton>(b, store.itemScreen.transform));
                store.btnPlay = Script<IAPItemButton>("btnPlay", store.itemScreen.transform);
                store.topButtonGallery = (RectTransform)SceneKit.Add<Text>("Text", SceneKit.Obj("TopGallery", store.transform).transform).transform.parent;
                store.topButtonStudio = (RectTransform)SceneKit.Add<Text>("Text", SceneKit.Obj("TopStudio", store.transform).transform).transform.parent;
                store.topSortingPanel = Script<Rallavio.UI.Gallery.Sorting.GallerySortingPanel>("Sorting", store.transform);
                IAPCategoryScroll scroll = CategoryScroll(store.transform);
                store.Set("categoryScroll", scroll);
                IAPSlot slot = Script<IAPSlot>("Slot", ((ScrollRect)store.Get("scrollItems")).content, false);
                store.Set("iapSlotPrefab", slot);
                foreach (string f in new[] { "iapFeatureDesignerMode", "iapFeatureExtraShelf16", "iapFeatureExtraShelf32" })
                {
                    IAPFeatureSlot feature = Script<IAPFeatureSlot>(f, store.transform);
                    feature.storeItem.modelSerial = "";
                    store.Set(f, feature);
                }

                GalleryView gallery = Script<GalleryView>("Gallery", store.transform, false);
                store.galleryView = gallery;
                gallery.Set("itemPrefab", Script<GalleryViewItem>("Item", gallery.transform)).Set("emptySlotPrefab", Script<GalleryEmptyItem>("Empty", gallery.transform))
                    .Set("categoryScroll", CategoryScroll(gallery.transform));
                SlotSelector selector = SceneKit.Add<ScrollRect>("Slots", gallery.transform).gameObject.AddComponent<SlotSelector>().Fill();
                ((ScrollRect)selector.GetComponent<ScrollRect>()).content = SceneKit.Add<GridLayoutGroup>("Content", selector.transform).GetComponent<RectTransform>();
                gallery.Set("slotSelector", selector).Set("viewFullScreen", Script<GalleryViewFullScreen>("Full", gallery.transform))
                    .Set("sotringPanel", store.topSortingPanel).Set("pagingManager", Paging(gallery.transform))
                    .Set("usersListHeader", Script<Rallavio.UI.Gallery.Profile.UsersListHeaderView>("Header", gallery.transform))
                    .Set("userRankingList", Script<Rallavio.UI.Gallery.Users.UserRankingList>("Ranking", gallery.transform));
                UIManager ui = SceneKit.Add<UIManager>("UIManager");
                ui.enabled = false;
                ui.Set("iapScreen", store);
            });
            Frames(2);
            store.Initialize();
        }

        static Rallavio.UI.Gallery.Paging.PagingManager Paging(Transform parent)
        {
            var paging = Script<Rallavio.UI.Gallery.Paging.PagingManager>("Paging", parent);
            ((RectTransform)paging.Get("rtSelection")).gameObject.AddComponent<Image>();
            return paging;
        }

        static IAPCategoryScroll CategoryScroll(Transform parent)
        {
            IAPCategoryScroll scroll = Script<IAPCategoryScroll>("Categories", parent);
            scroll.imgSelction.gameObject.AddComponent<Image>();
            IAPCategoryButton button = SceneKit.Add<Text>("Category", ((ScrollRect)scroll.Get("scrollCategories")).content, false).gameObject.AddComponent<IAPCategoryButton>();
            return scroll.Set("categoryBtnPrefab", button);
        }

        List<IAPSlot> Slots { get { return (List<IAPSlot>)store.Get("iapSlots"); } }

        IAPCategoryScroll Categories { get { return (IAPCategoryScroll)store.Get("categoryScroll"); } }

        string Category { get { return (string)store.Get("currentCategory"); } }

        bool Shown(string button) { return ((Component)store.itemScreen.Get(button)).gameObject.activeSelf; }

        /// <summary>Clicks the model's slot in the current category and returns which item buttons show.</summary>
        string Open(string name)
        {
            Slots.Single(s => s.storeItem.iapItemData.name == name).OnClick();
            Assert.True(store.itemScreen.Ready);
            return string.Join(",", new[] { "btnPreview", "btnBuy", "btnBuyGems" }.Where(Shown).Prepend(store.btnPlay.gameObject.activeSelf ? "play" : null).Where(b => b != null));
        }

        void ClickCategory(string category)
        {
            ((List<IAPCategoryButton>)Categories.Get("catButtons")).Single(b => b.Category == category).OnClick();
            Frames(1);
        }

        bool Settled(string category)
        {
            return RunUntilDone(() => store.Ready && Category == category && !store.IsBusy() && Slots.Count > 0);
        }

        [Fact]
        public void TheItemScreenShowsPlayForAnOwnedModelAndPurchasesForOthers()
        {
            Assert.True(Settled("cat_animals"));
            Assert.Equal("play", Open("Kitty"));
            Assert.Equal("Kitty", ((Text)store.itemScreen.Get("txtName")).text);
            store.itemScreen.ClickClose();
            Assert.False(store.itemScreen.gameObject.activeSelf);
            Assert.Equal("btnBuy", Open("Puppy"));
            store.itemScreen.ClickClose();

            ClickCategory("cat_fantasy");
            Assert.True(Settled("cat_fantasy"));
            Assert.Equal("btnBuy,btnBuyGems", Open("Dragon"));
            Assert.Equal("30", ((Text)((IAPItemButton)store.itemScreen.Get("btnBuyGems")).Get("txtLabel")).text);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AMoneyPurchaseWaitsForTheParentalGateAndUnpaidLeavesTheModelLocked()
        {
            Assert.True(Settled("cat_animals"));
            PlayerPrefs.SetInt("FORCE_PG", 1);
            Settings.ParentalGateValidated = false;
            Open("Puppy");
            ((IAPItemButton)store.itemScreen.Get("btnBuy")).myClick();
            Frames(5);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<PopupParentalGate>());

            Settings.ParentalGateValidated = true;
            ((IAPItemButton)store.itemScreen.Get("btnBuy")).myClick();
            Frames(5);
            StoreItem puppy = IAPManager.Instance.GetStoreItemByModelSerial("10-002");
            Assert.False(puppy.HasReceipt);
            Assert.Equal("btnBuy", Open("Puppy"));
            Assert.DoesNotContain("10_002", File.ReadAllText(Path.Combine(DataDir, "receipts.json")));
            Assert.Empty(EngineHost.Exceptions);
            Settings.ParentalGateValidated = false;
        }

        [Fact]
        public void TheCategoryScrollAsksTheStoreBeforeChangingCategory()
        {
            Assert.True(Settled("cat_animals"));
            PurchaseGemsPanel.Instance.Show(true, false);
            ClickCategory("cat_fantasy");
            Assert.False(RunUntil(() => Category != "cat_animals", 60));

            PurchaseGemsPanel.Instance.Show(false, false);
            ClickCategory("cat_animals");
            Assert.False(RunUntil(() => store.IsBusy(), 60));

            ClickCategory("cat_fantasy");
            Assert.True(Settled("cat_fantasy"));
            Assert.Contains(Slots, s => s.storeItem.iapItemData.name == "Dragon");
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
