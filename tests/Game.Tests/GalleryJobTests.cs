using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Rallavio;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using StubServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The online gallery and profile jobs, from the store screen against the server stand-in.</summary>
    public class GalleryJobTests : GameTest
    {
        GalleryView Gallery { get { return Scene.Gallery; } }

        public override void Dispose()
        {
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            base.Dispose();
        }

        /// <summary>Taps the button of that name under the object once it is up.</summary>
        static void Tap(Component under, string name)
        {
            Func<Button> find = () => under.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == name && b.interactable);
            Assert.True(RunUntil(() => find() != null, 60), "no active button " + name);
            find().OnPointerClick(null);
        }

        /// <summary>Another user with a profile, on the server.</summary>
        User PutUser(string phone, string adjective)
        {
            User user = new User { UserId = "u-" + phone, PhoneId = phone, Created = DateTime.Now.AddDays(-1) };
            user.Data = "{\"name_adjective\":\"" + adjective + "\",\"name_noun\":\"Fox\",\"name_number\":7,\"icon\":\"icon_02\",\"date_modified\":1,\"ads_receipts\":[]}";
            lock (Server) Server.Users.Add(user);
            return user;
        }

        int uploads;

        /// <summary>Another user's public upload on the server, with a real JPG and a colouring.</summary>
        Upload PutUpload(string phone, string serial, string category, int likes = 0, int downloads = 0)
        {
            Texture2D tex = new Texture2D(8, 8);
            string id = "up" + ++uploads;
            Upload up = new Upload
            {
                UploadId = id, PhoneId = phone, Category = category, ModelId = serial, ImageName = id + ".jpg",
                Image = tex.EncodeToJPG(), Created = DateTime.Now.AddMinutes(uploads), ModelData = JsonHelper.Serialize(new SlotSaveData()),
            };
            for (int i = 0; i < likes; i++) up.LikedBy["liker" + i] = DateTime.Now;
            for (int i = 0; i < downloads; i++) up.DownloadedBy.Add("getter" + i);
            lock (Server) Server.Uploads.Add(up);
            return up;
        }

        List<GalleryViewItem> Items { get { return (List<GalleryViewItem>)Gallery.Get("items"); } }

        /// <summary>Steps until no request is queued, no loading popup is up or queued and every item has its image.</summary>
        void Settle()
        {
            WebServices web = WebServices.Instance;
            int quiet = 0;
            Func<bool> idle = () => Gallery.Get("popupLoading") == null && Scene.PopupManager.GetComponentsInChildren<PopupLoading>().Length == 0 && !(bool)Gallery.pagingManager.Get("busy") && !(bool)web.Get("busy") && ((List<WebCommand>)web.Get("cmdQueue")).Count == 0
                && Items.All(i => i is GalleryEmptyItem || (Sprite)i.Get("sprite") != null);
            Assert.True(RunUntilDone(() => (quiet = idle() ? quiet + 1 : 0) > 5));
        }

        /// <summary>The upload ids the gallery shows, in order ("-" for an item without one).</summary>
        string[] Shown()
        {
            Settle();
            return Items.Select(i => ((UploadData)i.Get("uploadData"))?.UploadId ?? "-").ToArray();
        }

        void OpenGallery(bool online = true)
        {
            Button button = Scene.Store.topButtonGallery.GetComponent<Button>();
            Assert.True(RunUntil(() => button.IsActive() && IAPScreen.TopButtonsVisible));
            button.OnPointerClick(null);
            Assert.Equal(online, RunUntil(() => Gallery.gameObject.activeInHierarchy, 30));
        }

        [Fact]
        public void J23_BrowseTheGallery()
        {
            StartToStore();
            Scene.BuildConfig.Set("galleryItemsPerPage", 2);
            Upload kittyA = PutUpload("artist", "10-001", "cat_animals", likes: 2);
            Upload kittyB = PutUpload("artist", "10-001", "cat_animals");
            Upload kittyC = PutUpload("artist", "10-001", "cat_animals");
            Upload puppy = PutUpload("artist", "10-002", "cat_animals", downloads: 3);
            Upload bunny = PutUpload("artist", "10-003", "cat_animals", likes: 1, downloads: 1);
            PutUpload("artist", "10-005", "cat_fantasy");
            OpenGallery();
            Assert.Equal(new[] { "-", "-", "-", "-", "-" }, Shown());
            Assert.Equal(GalleryView.ItemViewMode.MY_PORTIFOLIO, Gallery.Get("CurrentMode"));

            // A category: one upload a model, by likes, two a page.
            Tap(Gallery, "CAT_ANIMALS");
            Assert.Equal(new[] { kittyA.UploadId, bunny.UploadId }, Shown());
            Tap(Scene.Store.topSortingPanel, "btnShow");
            Tap(Scene.Store.topSortingPanel, "Sort_downloads");
            Assert.Equal(new[] { puppy.UploadId, bunny.UploadId }, Shown());
            Tap(Gallery, "Center0");
            Assert.Equal(new[] { kittyA.UploadId }, Shown());

            // A model's uploads start on their first page.
            Tap(Gallery, "ONLINE_CATEGORY - " + kittyA.UploadId);
            Assert.Equal(new[] { kittyA.UploadId, kittyC.UploadId }, Shown());
            Tap(Gallery, "Center0");
            Assert.Equal(new[] { kittyB.UploadId }, Shown());

            // Offline: the message, and back to the studio.
            Scene.Store.topButtonStudio.GetComponent<Button>().OnPointerClick(null);
            Application.internetReachability = NetworkReachability.NotReachable;
            OpenGallery(false);
            PopupMessage message = Assert.IsType<PopupMessage>(Scene.PopupManager.currentPopup);
            Assert.Equal("No connection", message.txtTitle.text);
            Assert.True(RunUntil(() => message.Ready));
            Tap(message, "BtnConfirm");
            Assert.True(RunUntil(() => message == null));
            Assert.False(Gallery.gameObject.activeSelf);
            Assert.True(((Component)Scene.Store.Get("screenItemsContainer")).gameObject.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        GalleryViewFullScreen FullScreen { get { return (GalleryViewFullScreen)Gallery.Get("viewFullScreen"); } }

        /// <summary>Opens the gallery on a category and that model's uploads, as a user taps them.</summary>
        void OpenModel(string category, Upload first)
        {
            OpenGallery();
            Shown();
            Tap(Gallery, category);
            Shown();
            Tap(Gallery, "ONLINE_CATEGORY - " + first.UploadId);
            Shown();
        }

        [Fact]
        public void J24_AModelsUploadsFullScreen()
        {
            StartToStore();
            PutUser("artist", "Brave");
            Upload older = PutUpload("artist", "10-001", "cat_animals");
            Upload newer = PutUpload("artist", "10-001", "cat_animals", likes: 1);
            PutUpload("artist", "10-002", "cat_animals");
            OpenModel("CAT_ANIMALS", newer);
            Assert.Equal(GalleryView.ItemViewMode.ONLINE_MODEL, Gallery.Get("CurrentMode"));
            Assert.Equal("Kitty", ((Text)Gallery.Get("txtTitle")).text);
            Assert.Equal(new[] { newer.UploadId, older.UploadId }, Shown());

            Tap(Gallery, "ONLINE_MODEL - " + newer.UploadId);
            UserInfoView author = (UserInfoView)FullScreen.Get("profileView");
            Assert.True(RunUntilDone(() => author.gameObject.activeSelf));
            Assert.Equal("BraveFox7", ((Text)author.Get("txtName")).text);
            Assert.Equal("1", ((Text)FullScreen.Get("txtLikes")).text);
            Assert.Equal(DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern), ((Text)FullScreen.Get("txtDate")).text);
            Assert.False(((Component)Gallery.Get("itemsScroll")).gameObject.activeSelf);

            Tap(FullScreen, "BtnClose");
            Assert.False(FullScreen.gameObject.activeSelf);
            Assert.True(((Component)Gallery.Get("itemsScroll")).gameObject.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J25_LikeAnUpload()
        {
            StartToStore();
            PutUser("fan", "Lucky");
            Upload theirs = PutUpload("artist", "10-001", "cat_animals");
            Upload mine = PutUpload(WebCommand.PhoneID, "10-001", "cat_animals");
            mine.LikedBy["fan"] = DateTime.Now;
            OpenModel("CAT_ANIMALS", mine);

            // Another user's upload: liked once, a second tap sends nothing.
            Tap(Gallery, "ONLINE_MODEL - " + theirs.UploadId);
            Tap(FullScreen, "BtnLike");
            Settle();
            Tap(FullScreen, "BtnLike");
            Settle();
            lock (Server) Assert.Equal(new[] { WebCommand.PhoneID }, theirs.LikedBy.Keys);
            Assert.Equal("1", ((Text)FullScreen.Get("txtLikes")).text);
            Tap(FullScreen, "BtnClose");

            // Mine: the like button lists who liked it, and back.
            Tap(Gallery, "ONLINE_MODEL - " + mine.UploadId);
            Tap(FullScreen, "BtnLike");
            Settle();
            Assert.False(FullScreen.gameObject.activeSelf);
            Component list = (Component)Gallery.Get("userRankingList");
            UserInfoView row = Assert.Single(list.GetComponentsInChildren<UserInfoView>());
            Assert.Equal("LuckyFox7", ((Text)row.Get("txtName")).text);
            Tap(list, "BtnBack");
            Assert.False(list.gameObject.activeSelf);
            Assert.True(FullScreen.gameObject.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>
        /// A model downloaded, opened and a slot saved once, as the store, the shelf and the editor
        /// leave it: its files, its .sav and the gallery folder (only a slot save creates that one
        /// where the device's picture folder is out of reach, as it is for a data folder here).
        /// </summary>
        void HaveModel(string serial)
        {
            bool? done = null;
            ModelDownloader.Instance.StartDownload(IAPManager.Instance.GetStoreItemByModelSerial(serial), (ok, data) => done = ok);
            Assert.True(RunUntilDone(() => done != null) && done == true);
            List<SlotSaveData> slots = Enumerable.Range(0, FigurmoGlobalSettings.MAX_SHELF_PAGES * 16).Select(i => new SlotSaveData()).ToList();
            slots.ForEach(slot => slot.SetupDefaultBackground());
            File.WriteAllText(FileUtils.SaveFileSavePath(serial), JsonHelper.Serialize(slots));
            FileUtils.CheckGalleryDirectory();
            Directory.CreateDirectory(FileUtils.GalleryPathFS);
        }

        [Fact]
        public void J26_CopyAColouringIntoMySlot()
        {
            StartToStore();
            HaveModel("10-001");
            SlotSaveData colouring = new SlotSaveData { slotName = "Stripes", filterName = "Sepia" };
            colouring.SetColor("Body", new Color(1f, 0f, 0f));
            Upload theirs = PutUpload("artist", "10-001", "cat_animals");
            theirs.ModelData = JsonHelper.Serialize(colouring);
            OpenModel("CAT_ANIMALS", theirs);
            Tap(Gallery, "ONLINE_MODEL - " + theirs.UploadId);
            Tap(FullScreen, "BtnDownload");
            Component selector = (Component)Gallery.Get("slotSelector");
            Tap(selector, "Slot3");
            Assert.True(RunUntil(() => !selector.gameObject.activeSelf));
            Settle();

            List<SlotSaveData> saved = JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS("10-001")));
            Assert.Equal(FigurmoGlobalSettings.MAX_SHELF_PAGES * 16, saved.Count);
            Assert.Equal(("Sepia", new Color(1f, 0f, 0f), ""), (saved[3].filterName, saved[3].GetColor("Body"), saved[3].slotName));
            Assert.True(File.Exists(saved[3].image));
            Assert.Null(saved[2].image);
            lock (Server) Assert.Equal(new[] { WebCommand.PhoneID }, theirs.DownloadedBy);
            Assert.Equal("1", ((Text)FullScreen.Get("txtDownloads")).text);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>
        /// What saving slot 0 of the model leaves (J16): the colouring in App and in the .sav, its
        /// thumbnail, and the screenshot the share popup is given. Returns the screenshot's path.
        /// </summary>
        string SavedSlot(string serial, SlotSaveData colouring)
        {
            HaveModel(serial);
            App.itemData = IAPManager.Instance.GetStoreItemByModelSerial(serial).iapItemData;
            App.currentSaveSlotIndex = 0;
            App.CurrentSaveData = colouring;
            Directory.CreateDirectory(FileUtils.PersistentDataPathFS + serial);
            colouring.image = FileUtils.PersistentDataPathFS + serial + "/0.jpg";
            File.WriteAllBytes(colouring.image, new Texture2D(8, 8).EncodeToJPG());
            List<SlotSaveData> slots = JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS(serial)));
            slots[0] = colouring;
            File.WriteAllText(FileUtils.SaveFileSavePath(serial), JsonHelper.Serialize(slots));
            string shot = FileUtils.GalleryPathFS + "slot_save.png";
            File.WriteAllBytes(shot, new Texture2D(64, 48).EncodeToPNG());
            return shot;
        }

        /// <summary>After a save the editor offers the gallery: the share popup, as AppScreenshotControl shows it.</summary>
        PopupShareInGallery OfferToShare(string shot)
        {
            System.Collections.IEnumerator offer = (System.Collections.IEnumerator)typeof(AppScreenshotControl)
                .GetMethod("ShowShareInGalleryPopup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(Scene.App.screenshotControl, new object[] { shot });
            Scene.App.screenshotControl.StartCoroutine(offer);
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is PopupShareInGallery));
            return (PopupShareInGallery)Popup();
        }

        /// <summary>The popup up front, once it has come in and takes taps.</summary>
        PopupBase Popup()
        {
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup != null && Scene.PopupManager.currentPopup.Ready));
            return Scene.PopupManager.currentPopup;
        }

        PortifolioData Portfolio(int index = 0)
        {
            GSD database = JsonHelper.Deserialize<GSD>(File.ReadAllText(Path.Combine(DataDir, "gallery.json")));
            return database.portifolioDataList.Values.ElementAtOrDefault(index);
        }

        [Fact]
        public void J27_Publish()
        {
            StartToStore();
            PlayerPrefs.SetInt("IAP", 1);
            SlotSaveData colouring = new SlotSaveData { filterName = "Sepia" };
            string shot = SavedSlot("10-001", colouring);
            Tap(OfferToShare(shot), "BtnConfirm");
            Tap(Popup(), "BtnClose");
            Settle();

            PortifolioData entry = Portfolio();
            Assert.True(File.Exists(entry.imagePathFS));
            Upload up;
            lock (Server) up = Assert.Single(Server.Uploads);
            Assert.Equal((entry.uploadData.UploadId, WebCommand.PhoneID, "10-001", "cat_animals", true), (up.UploadId, up.PhoneId, up.ModelId, up.Category, up.Public));
            Assert.Equal("Sepia", JsonHelper.Deserialize<SlotSaveData>(up.ModelData).filterName);
            Assert.Equal(File.ReadAllBytes(entry.imagePathFS), up.Image);

            // Private (after a confirmation), public again, deleted online, deleted from the portfolio.
            OpenGallery();
            Shown();
            Tap(Gallery, "MY_PORTIFOLIO - " + entry.id);
            Tap(FullScreen, "BtnEnable");
            Tap(Popup(), "BtnConfirm");
            Settle();
            Assert.Equal((false, UploadData.STATUS_PRIVATE), (up.Public, Portfolio().uploadData.GalleryStatus));
            Tap(FullScreen, "BtnEnable");
            Settle();
            Assert.Equal((true, UploadData.STATUS_PUBLIC), (up.Public, Portfolio().uploadData.GalleryStatus));
            Tap(FullScreen, "BtnUpload");
            Settle();
            lock (Server) Assert.Empty(Server.Uploads);
            Assert.Null(Portfolio().uploadData);
            Tap(FullScreen, "BtnDelete");
            Tap(Popup(), "BtnConfirm");
            Settle();
            Assert.Null(Portfolio());
            Assert.False(File.Exists(entry.imagePathFS));
            Assert.False(FullScreen.gameObject.activeSelf);
            Assert.Equal(new[] { "-", "-", "-", "-", "-" }, Shown());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J28_MyPortfolio()
        {
            Upload kitty = PutUpload(SystemInfo.deviceUniqueIdentifier, "10-001", "cat_animals", likes: 1);
            Upload puppy = PutUpload(SystemInfo.deviceUniqueIdentifier, "10-002", "cat_animals");
            PutUpload("artist", "10-003", "cat_animals");
            StartToStore();
            OpenGallery();
            Assert.Equal(new[] { "-", "-", "-", kitty.UploadId, puppy.UploadId }, Shown().OrderBy(id => id));

            PortifolioData[] entries = new[] { Portfolio(0), Portfolio(1) }.OrderBy(e => e.uploadData.UploadId).ToArray();
            Assert.Equal(new[] { kitty, puppy }.Select(u => (u.UploadId, u.ModelId, u.ModelData)), entries.Select(e => (e.uploadData.UploadId, e.model, e.saveData)));
            Assert.Equal(new[] { kitty.Image, puppy.Image }, entries.Select(e => File.ReadAllBytes(e.imagePathFS)));
            Assert.Equal(1, entries[0].uploadData.Likes);
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
