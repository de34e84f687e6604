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

        /// <summary>
        /// Captured when the instance is built so that Dispose can put back the static name, which
        /// the Facebook fact overwrites.
        /// </summary>
        readonly string fbUser = Facebook.Unity.FB.LocalUserName;

        /// <summary>
        /// xUnit builds a fresh instance for each fact, so every fact gets this data path and its
        /// folder before the game starts.
        /// </summary>
        public GalleryJobTests()
        {
            // As on a phone: the data folder is <storage>/Android/data/<app>/files, the pictures <storage>/Pictures.
            EngineHost.DataPath = Path.Combine(DataDir, "storage", "Android", "data", "app", "files");
            // Created up front so that code writing under the data path finds the folder in place.
            Directory.CreateDirectory(EngineHost.DataPath);
        }

        /// <summary>
        /// The reachability and the Facebook name are static, so without this reset an offline or
        /// logged-in state would carry over into the next fact.
        /// </summary>
        public override void Dispose()
        {
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Facebook.Unity.FB.LocalUserName = fbUser;
            base.Dispose();
        }

        /// <summary>Taps the button of that name under the object once it is up.</summary>
        static void Tap(Component under, string name)
        {
            // The lambda searches again on each call, so the click goes to the button as it is
            // when the poll succeeds. Only interactable buttons match, so a disabled button with
            // the same name is waited past.
            Func<Button> find = () => under.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == name && b.interactable);
            // Fails with the button's name if none turns up within the limit of 150 passed to
            // RunUntil.
            Assert.True(RunUntil(() => find() != null, 150), "no active button " + name);
            // The click is sent with null event data straight to the button's handler, not through
            // input.
            find().OnPointerClick(null);
        }

        /// <summary>Another user with a profile, on the server.</summary>
        User PutUser(string phone, string adjective)
        {
            // The id is built from the phone, so phone "star" gives user id "u-star". The account
            // is dated a day back.
            User user = new User { UserId = "u-" + phone, PhoneId = phone, Created = DateTime.Now.AddDays(-1) };
            // Noun and number are fixed, so adjective "Brave" gives the display name "BraveFox7"
            // that the facts assert.
            user.Data = "{\"name_adjective\":\"" + adjective + "\",\"name_noun\":\"Fox\",\"name_number\":7,\"icon\":\"icon_02\",\"date_modified\":1,\"ads_receipts\":[]}";
            // Every access to the server's lists in these tests takes this lock.
            lock (Server) Server.Users.Add(user);
            return user;
        }

        /// <summary>
        /// A per-instance counter that numbers the uploads "up1", "up2" and so on, and spaces their
        /// creation times by a minute each.
        /// </summary>
        int uploads;

        /// <summary>Another user's public upload on the server, with a real JPG and a colouring.</summary>
        Upload PutUpload(string phone, string serial, string category, int likes = 0, int downloads = 0)
        {
            // A small texture encoded to a real JPG, so the game has image bytes it can decode.
            Texture2D tex = new Texture2D(8, 8);
            // Pre-increment: the first call in a fact gives "up1".
            string id = "up" + ++uploads;
            // Created lies further ahead for each later upload, so uploads placed later count as
            // newer. ModelData is a default save, so a copy has valid data to read.
            Upload up = new Upload
            {
                UploadId = id, PhoneId = phone, Category = category, ModelId = serial, ImageName = id + ".jpg",
                Image = tex.EncodeToJPG(), Created = DateTime.Now.AddMinutes(uploads), ModelData = JsonHelper.Serialize(new SlotSaveData()),
            };
            // One distinct liker key per like, so likes: 2 leaves two entries in LikedBy. The
            // downloads loop works the same way.
            for (int i = 0; i < likes; i++) up.LikedBy["liker" + i] = DateTime.Now;
            for (int i = 0; i < downloads; i++) up.DownloadedBy.Add("getter" + i);
            lock (Server) Server.Uploads.Add(up);
            return up;
        }

        /// <summary>
        /// The gallery's live item list, read through Get and cast.
        /// </summary>
        List<GalleryViewItem> Items { get { return (List<GalleryViewItem>)Gallery.Get("items"); } }

        /// <summary>Steps until no request is queued, no loading popup is up or queued and every item has its image.</summary>
        void Settle()
        {
            // A quiet state here means all of these hold: no loading popup is held or shown,
            // paging and web services are not busy, the command queue is empty, and every item
            // other than an empty slot has a sprite.
            WebServices web = WebServices.Instance;
            int quiet = 0;
            Func<bool> idle = () => Gallery.Get("popupLoading") == null && Scene.PopupManager.GetComponentsInChildren<PopupLoading>().Length == 0
                && !(bool)Gallery.pagingManager.Get("busy") && !(bool)web.Get("busy") && ((List<WebCommand>)web.Get("cmdQueue")).Count == 0
                && Items.All(i => i is GalleryEmptyItem || (Sprite)i.Get("sprite") != null);
            // The counter goes back to zero on any busy step and must pass 5, so six idle checks
            // in a row are needed. A request that starts just after another ends then resets the
            // wait instead of slipping through.
            Assert.True(RunUntilDone(() => (quiet = idle() ? quiet + 1 : 0) > 5));
        }

        /// <summary>The upload ids the gallery shows, in order ("-" for an item without one).</summary>
        string[] Shown()
        {
            Settle();
            // Items without upload data, such as empty portfolio places, show "-". That is why a
            // fresh portfolio reads as five dashes.
            return Items.Select(i => ((UploadData)i.Get("uploadData"))?.UploadId ?? "-").ToArray();
        }

        void OpenGallery(bool online = true)
        {
            // Waits for the store's top buttons to be visible, then clicks the gallery button.
            Button button = Scene.Store.topButtonGallery.GetComponent<Button>();
            Assert.True(RunUntil(() => button.IsActive() && IAPScreen.TopButtonsVisible));
            button.OnPointerClick(null);
            // The flag is what the gallery's opening is compared to. Offline, the fact expects it
            // never to become active within the limit of 30.
            Assert.Equal(online, RunUntil(() => Gallery.gameObject.activeInHierarchy, 30));
        }

        [Fact]
        public void J23_BrowseTheGallery()
        {
            // Two items a page, so paging shows on only five models' worth of uploads.
            StartToStore();
            Scene.BuildConfig.Set("galleryItemsPerPage", 2);
            // kittyA, kittyB and kittyC share model 10-001. kittyA has the most likes, and kittyC
            // is the newest of the three.
            Upload kittyA = PutUpload("artist", "10-001", "cat_animals", likes: 2);
            Upload kittyB = PutUpload("artist", "10-001", "cat_animals");
            Upload kittyC = PutUpload("artist", "10-001", "cat_animals");
            Upload puppy = PutUpload("artist", "10-002", "cat_animals", downloads: 3);
            Upload bunny = PutUpload("artist", "10-003", "cat_animals", likes: 1, downloads: 1);
            PutUpload("artist", "10-005", "cat_fantasy");
            // A 16x8 image so that the sprite's size can be checked against the picture's own
            // size.
            puppy.Image = new Texture2D(16, 8).EncodeToJPG();
            // No picture on the server for kittyC, which tests the blank fallback below.
            kittyC.Image = null;
            OpenGallery();
            // Before any category is chosen the gallery shows the local portfolio: five places,
            // none with an upload.
            Assert.Equal(new[] { "-", "-", "-", "-", "-" }, Shown());
            Assert.Equal(GalleryView.ItemViewMode.MY_PORTIFOLIO, Gallery.Get("CurrentMode"));

            // A category: one upload a model, by likes, two a page.
            Tap(Gallery, "CAT_ANIMALS");
            // Only the cat_animals models are listed, each by one upload. Page one holds kittyA
            // for 10-001 (2 likes) and bunny for 10-003 (1 like), and puppy for 10-002 (0 likes)
            // falls to page two.
            Assert.Equal(new[] { kittyA.UploadId, bunny.UploadId }, Shown());
            Tap(Scene.Store.topSortingPanel, "btnShow");
            Tap(Scene.Store.topSortingPanel, "Sort_downloads");
            // By downloads, puppy (3) leads bunny (1), with kittyA left for the next page.
            Assert.Equal(new[] { puppy.UploadId, bunny.UploadId }, Shown());
            // The sprite takes the size of the downloaded JPG, 16 by 8.
            Assert.Equal(new Rect(0, 0, 16, 8), ((Sprite)Items[0].Get("sprite")).rect);
            // This page step leaves only the remaining model, kittyA, on show.
            Tap(Gallery, "Center0");
            Assert.Equal(new[] { kittyA.UploadId }, Shown());

            // A model's uploads start on their first page.
            Tap(Gallery, "ONLINE_CATEGORY - " + kittyA.UploadId);
            // kittyA leads on likes; kittyC, the newer of the two uploads without likes, comes
            // before kittyB.
            Assert.Equal(new[] { kittyA.UploadId, kittyC.UploadId }, Shown());
            // A picture the server does not have shows blank, not the picture loaded before it.
            Assert.Equal(0, ((Sprite)Items[1].Get("sprite")).texture.width);
            Tap(Gallery, "Center0");
            Assert.Equal(new[] { kittyB.UploadId }, Shown());

            // Offline: the message, and back to the studio.
            Scene.Store.topButtonStudio.GetComponent<Button>().OnPointerClick(null);
            // Dispose puts this back for later facts.
            Application.internetReachability = NetworkReachability.NotReachable;
            OpenGallery(false);
            PopupMessage message = (PopupMessage)Popup<PopupMessage>();
            Assert.Equal("No connection", message.txtTitle.text);
            Tap(message, "BtnConfirm");
            // The popup counts as null once it has been destroyed.
            Assert.True(RunUntil(() => message == null));
            Assert.False(Gallery.gameObject.activeSelf);
            // After the message, the store's item grid is the screen left showing.
            Assert.True(((Component)Scene.Store.Get("screenItemsContainer")).gameObject.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>
        /// The gallery's full-screen viewer, read through Get.
        /// </summary>
        GalleryViewFullScreen FullScreen { get { return (GalleryViewFullScreen)Gallery.Get("viewFullScreen"); } }

        /// <summary>Opens the gallery on a category and that model's uploads, as a user taps them.</summary>
        void OpenModel(string category, Upload first)
        {
            // Shown between the taps settles each step, so the next button exists and its items
            // have loaded before it is tapped.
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
            // The newer upload has the only like, so it heads the model's list.
            Upload newer = PutUpload("artist", "10-001", "cat_animals", likes: 1);
            PutUpload("artist", "10-002", "cat_animals");
            OpenModel("CAT_ANIMALS", newer);
            Assert.Equal(GalleryView.ItemViewMode.ONLINE_MODEL, Gallery.Get("CurrentMode"));
            Assert.Equal("Kitty", ((Text)Gallery.Get("txtTitle")).text);
            Assert.Equal(new[] { newer.UploadId, older.UploadId }, Shown());

            // Opening an upload full screen loads its author's profile from the server.
            Tap(Gallery, "ONLINE_MODEL - " + newer.UploadId);
            UserInfoView author = (UserInfoView)FullScreen.Get("profileView");
            Assert.True(RunUntilDone(() => author.gameObject.activeSelf));
            // The name comes from the server user added for "artist".
            Assert.Equal("BraveFox7", ((Text)author.Get("txtName")).text);
            Assert.Equal("1", ((Text)FullScreen.Get("txtLikes")).text);
            // The date shown is the upload's day, in the current culture's short date form.
            Assert.Equal(DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern), ((Text)FullScreen.Get("txtDate")).text);
            // The item scroll is hidden while the full-screen view is up, and it comes back on
            // close.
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
            // Uploaded under this device's phone id, so the gallery treats it as the local user's
            // own upload.
            Upload mine = PutUpload(WebCommand.PhoneID, "10-001", "cat_animals");
            // Another user has already liked it, and that user's row should show in the list of
            // likers.
            mine.LikedBy["fan"] = DateTime.Now;
            OpenModel("CAT_ANIMALS", mine);

            // Another user's upload: liked once, a second tap sends nothing.
            Tap(Gallery, "ONLINE_MODEL - " + theirs.UploadId);
            Tap(FullScreen, "BtnLike");
            Settle();
            // A second tap after the first has settled must not add or remove a like.
            Tap(FullScreen, "BtnLike");
            Settle();
            // Only this phone's like is on record, once.
            lock (Server) Assert.Equal(new[] { WebCommand.PhoneID }, theirs.LikedBy.Keys);
            Assert.Equal("1", ((Text)FullScreen.Get("txtLikes")).text);
            Tap(FullScreen, "BtnClose");

            // Mine: the like button lists who liked it, and back.
            Tap(Gallery, "ONLINE_MODEL - " + mine.UploadId);
            // On the user's own upload the like button opens the list of likers instead of sending
            // a like.
            Tap(FullScreen, "BtnLike");
            Settle();
            Assert.False(FullScreen.gameObject.activeSelf);
            Component list = (Component)Gallery.Get("userRankingList");
            // One row, for the "fan" user, named from that user's profile.
            UserInfoView row = Assert.Single(list.GetComponentsInChildren<UserInfoView>());
            Assert.Equal("LuckyFox7", ((Text)row.Get("txtName")).text);
            Tap(list, "BtnBack");
            Assert.False(list.gameObject.activeSelf);
            // Back from the list returns to the full-screen view that opened it.
            Assert.True(FullScreen.gameObject.activeSelf);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>From the store as the user goes: the model's slot and Play, which downloads it the first time, then opens its shelf (writing its .sav).</summary>
        void OpenShelf(string serial)
        {
            // The first Play downloads the model if its basic files are missing; the second Play
            // then opens the shelf.
            if (!FileUtils.HasBasicFilesOnPdFolder(serial))
            {
                Play(serial);
                Assert.True(RunUntilDone(() => FileUtils.HasBasicFilesOnPdFolder(serial)));
            }
            Play(serial);
            Assert.True(RunUntilDone(() => Scene.UIManager.ShelfScreenReady));
        }

        void Play(string serial)
        {
            // Waits until the store can take a slot pick before selecting the slot for this
            // serial.
            Assert.True(RunUntilDone(() => Scene.Store.Ready && IAPScreen.TopButtonsVisible));
            ((List<IAPSlot>)Scene.Store.Get("iapSlots")).First(s => s.storeItem.modelSerial == serial).GetComponent<Button>().OnPointerClick(null);
            Tap(Scene.Store.btnPlay, "btnPlay");
        }

        /// <summary>A model downloaded and its shelf opened once, back in the store.</summary>
        void HaveModel(string serial)
        {
            // Opening the shelf once writes the model's save file, which copying into a slot
            // needs.
            OpenShelf(serial);
            Tap(Scene.UIManager.screenShelf[0], "BtnBack");
            // Waits to be back on the IAP screen so that later store taps land.
            Assert.True(RunUntilDone(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
        }

        [Fact]
        public void J26_CopyAColouringIntoMySlot()
        {
            StartToStore();
            // The model must be downloaded and its shelf opened before a colouring can be copied
            // into it.
            HaveModel("10-001");
            // A named colouring with a filter and a red body, so each of these fields can be
            // checked after the copy.
            SlotSaveData colouring = new SlotSaveData { slotName = "Stripes", filterName = "Sepia" };
            colouring.SetColor("Body", new Color(1f, 0f, 0f));
            Upload theirs = PutUpload("artist", "10-001", "cat_animals");
            theirs.ModelData = JsonHelper.Serialize(colouring);
            OpenModel("CAT_ANIMALS", theirs);
            Tap(Gallery, "ONLINE_MODEL - " + theirs.UploadId);
            Tap(FullScreen, "BtnDownload");
            Component selector = (Component)Gallery.Get("slotSelector");
            // Slot3 writes index 3 of the save list.
            Tap(selector, "Slot3");
            Assert.True(RunUntil(() => !selector.gameObject.activeSelf));
            Settle();

            List<SlotSaveData> saved = JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS("10-001")));
            // The save file holds the whole shelf: MAX_SHELF_PAGES pages of 16 slots each.
            Assert.Equal(FigurmoGlobalSettings.MAX_SHELF_PAGES * 16, saved.Count);
            // Filter and colour are copied, but the slot name comes back empty.
            Assert.Equal(("Sepia", new Color(1f, 0f, 0f), ""), (saved[3].filterName, saved[3].GetColor("Body"), saved[3].slotName));
            Assert.True(File.Exists(saved[3].image));
            // A neighbouring slot is left without an image.
            Assert.Null(saved[2].image);
            // The server records this phone as a downloader, and the count on screen follows.
            lock (Server) Assert.Equal(new[] { WebCommand.PhoneID }, theirs.DownloadedBy);
            Assert.Equal("1", ((Text)FullScreen.Get("txtDownloads")).text);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>Pro bought with money (the billing stand-in set to paid for it): the gallery offer after a save is Pro's.</summary>
        void BecomePro()
        {
            // Paid is set only for this purchase and cleared afterwards, so later billing answers
            // in the fact are unpaid unless it is set again.
            UnityEngine.Purchasing.StandInBilling.Paid = true;
            Scene.ProPanel.OpenPanel();
            Tap(Scene.ProPanel.myIAPPanel.transform, "BtnPurchase");
            // Done once the IAP preference reads 1 and the panel has closed.
            Assert.True(RunUntil(() => PlayerPrefs.GetInt("IAP") == 1 && !Scene.ProPanel.myIAPPanel.activeSelf));
            UnityEngine.Purchasing.StandInBilling.Paid = false;
        }

        /// <summary>The model's first slot opened and saved as it is (J16); the gallery's offer that follows, accepted.</summary>
        void SaveAndShare(string serial, string slotName)
        {
            OpenShelf(serial);
            // The true argument includes inactive slots when looking for slot 0.
            Scene.UIManager.shelfSlotParent.GetComponentsInChildren<UIShelfSlot>(true)[0].GetComponent<Button>().OnPointerClick(null);
            // The editor is ready when it is the current screen and App is running, with a long
            // limit of 600.
            Assert.True(RunUntil(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.EDIT && App.IsRunning, 600));
            // The fixed frames let the editor's intro begin before the help and popup managers'
            // busy flags are polled.
            Frames(75);
            Assert.True(RunUntil(() => !Scene.HelpPanel.IsBusy && !Scene.PopupManager.IsBusy, 900));
            Scene.App.GetComponent<PreviewPanel>().inputSlotName.text = slotName;
            Tap(Scene.App, "BtnSave");
            Tap(Scene.App.savePanel.transform, "BtnConfirm");
            // Accepting the share offer uploads the saved work to the gallery.
            Tap(Popup<PopupShareInGallery>(), "BtnConfirm");
            // The gems the game offers next, behind the parental gate: closed.
            Tap(Popup<PopupParentalGate>(), "BtnClose");
            Settle();
            // Saving returns to the shelf once App stops running.
            Assert.True(RunUntil(() => Scene.UIManager.ShelfScreenReady && !App.IsRunning, 900));
            Tap(Scene.UIManager.screenShelf[0], "BtnBack");
            Assert.True(RunUntilDone(() => UIManager.Instance.CurrentScreen == UIManager.UIScreen.IAP));
        }

        /// <summary>The popup up front (of that type), once it has come in and takes taps.</summary>
        PopupBase Popup<T>() where T : PopupBase
        {
            // Waits until the front popup is of type T and Ready, so taps on it are taken.
            Assert.True(RunUntil(() => Scene.PopupManager.currentPopup is T && Scene.PopupManager.currentPopup.Ready));
            return Scene.PopupManager.currentPopup;
        }

        PopupBase Popup()
        {
            // Any popup type, for confirmations whose class the fact does not care about.
            return Popup<PopupBase>();
        }

        PortifolioData Portfolio(int index = 0)
        {
            // Reads the portfolio straight from gallery.json. ElementAtOrDefault returns null when
            // there are fewer entries than the index, which lets J27 check a deletion.
            GallerySaveData database = JsonHelper.Deserialize<GallerySaveData>(File.ReadAllText(FileUtils.PersistentDataPathFS + "gallery.json"));
            return database.portifolioDataList.Values.ElementAtOrDefault(index);
        }

        [Fact]
        public void J27_Publish()
        {
            StartToStore();
            // As Pro, the offer that follows a save is Pro's share offer, which SaveAndShare
            // accepts.
            BecomePro();
            SaveAndShare("10-001", "Mine");

            PortifolioData entry = Portfolio();
            Assert.True(File.Exists(entry.imagePathFS));
            Upload up;
            lock (Server) up = Assert.Single(Server.Uploads);
            // Compared as one tuple: the local entry's upload id matches the server's, the upload
            // is this phone's, it has the right model and category, and it is public.
            Assert.Equal((entry.uploadData.UploadId, WebCommand.PhoneID, "10-001", "cat_animals", true), (up.UploadId, up.PhoneId, up.ModelId, up.Category, up.Public));
            Assert.Equal("Mine", JsonHelper.Deserialize<SlotSaveData>(up.ModelData).slotName);
            // The uploaded bytes are the portfolio image file's bytes.
            Assert.Equal(File.ReadAllBytes(entry.imagePathFS), up.Image);

            // Private (after a confirmation), public again, deleted online, deleted from the portfolio.
            OpenGallery();
            Shown();
            // Portfolio items are named by the entry's local id, not by an upload id.
            Tap(Gallery, "MY_PORTIFOLIO - " + entry.id);
            Tap(FullScreen, "BtnEnable");
            // Making the upload private asks for confirmation; making it public again below does
            // not.
            Tap(Popup(), "BtnConfirm");
            Settle();
            // The server's Public flag and the local GalleryStatus move together.
            lock (Server) Assert.Equal((false, UploadData.STATUS_PRIVATE), (up.Public, Portfolio().uploadData.GalleryStatus));
            Tap(FullScreen, "BtnEnable");
            Settle();
            lock (Server) Assert.Equal((true, UploadData.STATUS_PUBLIC), (up.Public, Portfolio().uploadData.GalleryStatus));
            // On a published entry this button removes it online and clears its uploadData, but
            // the local entry stays.
            Tap(FullScreen, "BtnUpload");
            Settle();
            lock (Server) Assert.Empty(Server.Uploads);
            Assert.Null(Portfolio().uploadData);
            Tap(FullScreen, "BtnDelete");
            // Deleting removes the entry and its image file and closes the viewer; the portfolio
            // is back to five empty places.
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
            // Uploads are placed under this device's id before the game starts, so the portfolio
            // has to be rebuilt from the server.
            Upload kitty = PutUpload(SystemInfo.deviceUniqueIdentifier, "10-001", "cat_animals", likes: 1);
            Upload puppy = PutUpload(SystemInfo.deviceUniqueIdentifier, "10-002", "cat_animals");
            PutUpload("artist", "10-003", "cat_animals");
            StartToStore();
            OpenGallery();
            // Sorted so that the check does not depend on the order in which items arrive.
            Assert.Equal(new[] { "-", "-", "-", kitty.UploadId, puppy.UploadId }, Shown().OrderBy(id => id));

            // Sorting by upload id puts kitty (up1) before puppy (up2).
            PortifolioData[] entries = new[] { Portfolio(0), Portfolio(1) }.OrderBy(e => e.uploadData.UploadId).ToArray();
            // Each entry carries the upload's model and save data as well as its id.
            Assert.Equal(new[] { kitty, puppy }.Select(u => (u.UploadId, u.ModelId, u.ModelData)), entries.Select(e => (e.uploadData.UploadId, e.model, e.saveData)));
            Assert.Equal(new[] { kitty.Image, puppy.Image }, entries.Select(e => File.ReadAllBytes(e.imagePathFS)));
            Assert.Equal(1, entries[0].uploadData.Likes);
            Assert.Empty(EngineHost.Exceptions);
        }

        User Me()
        {
            // Single throws unless exactly one user has this phone id, which also checks that no
            // duplicate account was made.
            lock (Server) return Server.Users.Single(u => u.PhoneId == WebCommand.PhoneID);
        }

        int SlotsOnServer()
        {
            // A user with no slot list counts as zero slots.
            lock (Server) return JsonHelper.Deserialize<UserDataExtra>(Me().Data).PortifolioSlots?.Count ?? 0;
        }

        /// <summary>The slot popup, as the share path opens it when the portfolio is full; its answers are collected.</summary>
        PopupBase BuySlotPopup(List<bool> answers)
        {
            // The list is cleared first; the callback appends each answer, so a count of one means
            // the popup answered once.
            answers.Clear();
            Gallery.ShowPopupBuySlot(answers.Add);
            return Popup<PopupBuyPortifolioSlot>();
        }

        [Fact]
        public void J29_BuyAPortfolioSlot()
        {
            StartToStore();
            // A new user starts with 10 coins on the server, matched by 10 gems locally.
            Assert.True(RunUntilDone(() => Me().Coins == 10 && Rallavio.UI.Gems.GemsManager.Gems == 10));
            OpenGallery();
            Assert.Equal(5, Shown().Length);

            // The portfolio's buy button: a slot for 5 gems.
            Tap(Gallery, "BtnBuySlot");
            // One slot for 5 gems adds a sixth portfolio place and takes 5 coins on the server.
            Assert.Equal(6, Shown().Length);
            Assert.True(RunUntilDone(() => SlotsOnServer() == 1 && Me().Coins == 5));

            // Money: the billing stand-in answers unpaid, no slot.
            List<bool> answers = new List<bool>();
            Tap(BuySlotPopup(answers), "BtnIAP");
            Assert.True(RunUntil(() => answers.Count == 1));
            // Unpaid billing answers false, and no slot is added.
            Assert.Equal(new[] { false }, answers);
            Assert.Equal(6, ProfileManager.LocalUser.NumPortifolioSlots);

            // Gems through the popup: the last 5.
            Tap(BuySlotPopup(answers), "BtnGems");
            Assert.True(RunUntilDone(() => answers.Count == 1));
            Assert.Equal(new[] { true }, answers);
            Assert.Equal(7, Shown().Length);
            Assert.True(RunUntilDone(() => SlotsOnServer() == 2 && Me().Coins == 0));
            Assert.Equal(0, Rallavio.UI.Gems.GemsManager.Gems);
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>The names on the ranking list's rows, in order.</summary>
        string[] RankingRows()
        {
            Settle();
            Component list = (Component)Gallery.Get("userRankingList");
            return list.GetComponentsInChildren<UserInfoView>().Select(row => ((Text)row.Get("txtName")).text).ToArray();
        }

        [Fact]
        public void J30_Rankings()
        {
            StartToStore();
            PutUser("star", "Sunny");
            PutUser("fan", "Gentle");
            Upload starred = PutUpload("star", "10-001", "cat_animals", likes: 2);
            Upload other = PutUpload("star", "10-002", "cat_fantasy");
            OpenGallery();
            Shown();
            Tap(Gallery, "CAT_RANKING");
            string[] rows = RankingRows();
            // The seeded users come first in this order, and the local user's own profile comes
            // last.
            Assert.Equal(new[] { "SunnyFox7", "GentleFox7", ProfileManager.LocalUser.Name }, rows);

            // A row opens that user's uploads, under a header with their name.
            Component list = (Component)Gallery.Get("userRankingList");
            list.GetComponentsInChildren<UserInfoView>()[0].GetComponent<Button>().OnPointerClick(null);
            // Tapping a row lists that user's uploads from both categories.
            Assert.Equal(new[] { starred.UploadId, other.UploadId }, Shown());
            Assert.Equal(GalleryView.ItemViewMode.ONLINE_USER_LIST, Gallery.Get("CurrentMode"));
            UsersListHeaderView header = Gallery.usersListHeader;
            Assert.Equal("SunnyFox7", ((Text)((UserInfoView)header.Get("userInfoView")).Get("txtName")).text);

            // Liked once.
            Tap(header, "imgBtnLike");
            Settle();
            // A second like tap changes nothing on the server, and the header shows the liked
            // sprite.
            Tap(header, "imgBtnLike");
            Settle();
            lock (Server) Assert.Equal(new[] { WebCommand.PhoneID }, Server.Users.Single(u => u.PhoneId == "star").LikedBy.Keys);
            Assert.Same(header.Get("sptLikeOn"), ((Image)header.Get("imgBtnLike")).sprite);

            // Back to the ranking.
            Tap(header, "BtnClose");
            // Closing the header returns to the same ranking.
            Assert.Equal(rows, RankingRows());
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>The profile as the server and user_data.json hold it: name and icon.</summary>
        (string, string, string, string) SavedProfile()
        {
            UserDataExtra online;
            // The server keeps the name in parts, and they are joined to compare with the local
            // name.
            lock (Server) online = JsonHelper.Deserialize<UserDataExtra>(Me().Data);
            // Read straight from user_data.json on disk, not from memory.
            UserData local = Newtonsoft.Json.JsonConvert.DeserializeObject<UserData>(File.ReadAllText(FileUtils.PersistentDataPathFS + "user_data.json"));
            return (online.NameAdjective + online.NameNoun + online.NameNumber, online.Icon, local.Name, local.Icon);
        }

        /// <summary>The name in the gallery's header of the local user.</summary>
        string HeaderName()
        {
            return ((Text)((UserInfoView)Gallery.Get("userInfo")).Get("txtName")).text;
        }

        [Fact]
        public void J31_Profile()
        {
            StartToStore();
            UserData user = ProfileManager.LocalUser;
            Assert.True(user.HasProfile);
            // The profile is made at start, then saved both on the server and locally.
            Assert.True(RunUntilDone(() => SavedProfile() == (user.Name, user.Icon, user.Name, user.Icon)));
            Restart();
            Assert.Equal((user.Name, user.Icon), (ProfileManager.LocalUser.Name, ProfileManager.LocalUser.Icon));
            // The restart reuses the same server user.
            lock (Server) Assert.Single(Server.Users);

            // Edit: another number and icon_03, saved on OK.
            OpenGallery();
            Shown();
            Tap(Gallery, "BtnEditProfile");
            Component profile = Scene.ProfileManager;
            string before = ProfileManager.LocalUser.Name;
            // Up to 20 taps until the number changes, since a tap can give the same name back.
            for (int i = 0; i < 20 && ProfileManager.LocalUser.Name == before; i++) Tap(profile, "BtnNumber");
            Tap(profile, "icon_03");
            string name = ProfileManager.LocalUser.Name;
            Assert.NotEqual(before, name);
            Assert.Equal(name, ((Text)((UserInfoView)profile.Get("userInfoView")).Get("txtName")).text);
            Tap(profile, "BtnOk");
            // OK saves the new name and icon to both places.
            Assert.True(RunUntilDone(() => SavedProfile() == (name, "icon_03", name, "icon_03")));
            Assert.True(RunUntil(() => !profile.gameObject.activeSelf));
            Assert.Equal(name, HeaderName());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void J32_FacebookLogIn()
        {
            Facebook.Unity.FB.LocalUserName = "Ana Lima";
            string fbId = (string)typeof(Facebook.Unity.FB).GetMethod("UserId", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { "Ana Lima" });
            // An account on another phone linked to that Facebook id, whose profile should win.
            User account = PutUser("old-phone", "Brave");
            account.FbId = fbId;
            StartToStore();
            string myName = ProfileManager.LocalUser.Name;
            Component profile = Scene.ProfileManager;

            // The account linked to Facebook on another phone, taken over.
            OpenGallery();
            Shown();
            Tap(Gallery, "BtnEditProfile");
            Tap(profile, "BtnFacebook");
            PopupBase popup = Popup<PopupOverrideUserData>();
            Assert.Equal("BraveFox7", ((Text)((UserInfoView)popup.Get("userInfoView")).Get("txtName")).text);
            Tap(popup, "BtnConfirm");
            // The takeover is done once this device appears among the account's linked devices.
            Assert.True(RunUntilDone(() => { lock (Server) return JsonHelper.Deserialize<UserDataExtra>(account.Data).LinkedDevices?.ContainsKey(SystemInfo.deviceUniqueIdentifier) == true; }));
            // The phone id switches to the account's phone and the button shows the connected
            // state.
            Assert.Equal(("BraveFox7", "old-phone", "Connected as Ana"), (ProfileManager.LocalUser.Name, WebCommand.PhoneID, ((Text)profile.Get("txtFacebookButton")).text));

            // Still that account after a restart.
            Restart();
            Settle();
            Assert.Equal(("BraveFox7", "old-phone"), (ProfileManager.LocalUser.Name, WebCommand.PhoneID));

            // Log out: this phone's own profile again.
            OpenGallery();
            Shown();
            Tap(Gallery, "BtnEditProfile");
            // The profile manager is read again after the restart; tapping Facebook while
            // connected logs out.
            Tap(profile = Scene.ProfileManager, "BtnFacebook");
            Assert.True(RunUntilDone(() => ProfileManager.LocalUser.Name == myName));
            // Logging out returns to this device's own phone id and clears the Facebook id.
            Assert.Equal((SystemInfo.deviceUniqueIdentifier, "", "Connect with Facebook"), (WebCommand.PhoneID, WebCommand.FacebookID, ((Text)profile.Get("txtFacebookButton")).text));
            Tap(profile, "BtnOk");
            Assert.True(RunUntil(() => !profile.gameObject.activeSelf));
            Assert.Equal(myName, HeaderName());

            // The account linked to three other phones within the day: refused, this phone keeps its profile.
            UserDataExtra linked = JsonHelper.Deserialize<UserDataExtra>(account.Data);
            // Three other devices linked within the day, so a new link is refused with a wait
            // message.
            linked.LinkedDevices = new[] { "phone-1", "phone-2", "phone-3" }.ToDictionary(p => p, p => DateTime.Now.Ticks);
            lock (Server) account.Data = JsonHelper.Serialize(linked);
            Tap(Gallery, "BtnEditProfile");
            Tap(profile, "BtnFacebook");
            Tap(Popup<PopupOverrideUserData>(), "BtnConfirm");
            Assert.Equal("This account was linked to another device. Try again in 1 days.", ((PopupMessage)Popup<PopupMessage>()).txtMessage.text);
            // The refusal leaves this phone's profile and phone id unchanged.
            Assert.Equal((myName, SystemInfo.deviceUniqueIdentifier), (ProfileManager.LocalUser.Name, WebCommand.PhoneID));
            Assert.Empty(EngineHost.Exceptions);
        }

        // Rules and error paths the jobs rest on.

        [Fact]
        public void ASlotPopupRefusesGemsShortOfThePriceAndAPaidSlotIsKept()
        {
            StartToStore();
            Assert.True(RunUntilDone(() => Me().Coins == 10));
            OpenGallery();
            Shown();
            Tap(Gallery, "BtnBuySlot");
            Shown();
            // Two slots at 5 gems each use all 10 gems.
            Tap(Gallery, "BtnBuySlot");
            Assert.Equal(7, Shown().Length);
            Assert.True(RunUntilDone(() => Rallavio.UI.Gems.GemsManager.Gems == 0 && SlotsOnServer() == 2));

            List<bool> answers = new List<bool>();
            PopupBase popup = BuySlotPopup(answers);
            // With 0 gems the gems button sends no answer, and neither gems nor slots change.
            Tap(popup, "BtnGems");
            Frames(60);
            Assert.Empty(answers);
            Assert.Equal((0, 7), (Rallavio.UI.Gems.GemsManager.Gems, ProfileManager.LocalUser.NumPortifolioSlots));

            // Paid billing buys the slot with money.
            UnityEngine.Purchasing.StandInBilling.Paid = true;
            Tap(popup, "BtnIAP");
            Assert.True(RunUntil(() => answers.Count == 1));
            Assert.Equal(new[] { true }, answers);
            Assert.Equal(8, Shown().Length);
            Assert.True(RunUntilDone(() => SlotsOnServer() == 3));
            // The third receipt records IAP as its currency.
            lock (Server) Assert.Equal(GallerySlotReceipt.Currency.IAP, JsonHelper.Deserialize<UserDataExtra>(Me().Data).PortifolioSlots[2].CurrencyUsed);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void ACopyNeedsTheModelAndAFailedUploadStaysInThePortfolio()
        {
            StartToStore();
            // Model 10-002 has not been downloaded, so copying it is refused.
            Upload theirs = PutUpload("artist", "10-002", "cat_animals");
            OpenModel("CAT_ANIMALS", theirs);
            Tap(Gallery, "ONLINE_MODEL - " + theirs.UploadId);
            Tap(FullScreen, "BtnDownload");
            PopupMessage message = (PopupMessage)Popup<PopupMessage>();
            Assert.Equal("Can't copy", message.txtTitle.text);
            Tap(message, "BtnConfirm");
            // The slot selector never opens after the refusal.
            Assert.False(((Component)Gallery.Get("slotSelector")).gameObject.activeSelf);
            Tap(FullScreen, "BtnClose");
            Scene.Store.topButtonStudio.GetComponent<Button>().OnPointerClick(null);

            BecomePro();
            HaveModel("10-001");
            // With the server stopped, the share that follows cannot upload.
            Server.Stop();
            SaveAndShare("10-001", "Mine");
            PortifolioData entry = Portfolio();
            Assert.True(File.Exists(entry.imagePathFS));
            // The failed upload leaves the entry and its image in place, without upload data, and
            // the gallery is not left busy.
            Assert.Null(entry.uploadData);
            Assert.False(Gallery.Busy);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AReinstallTakesItsProfileFromTheServer()
        {
            // A server user already exists for this device, as after a reinstall.
            User mine = PutUser(SystemInfo.deviceUniqueIdentifier, "Clever");
            StartToStore();
            Assert.Equal(("CleverFox7", "icon_02"), (ProfileManager.LocalUser.Name, ProfileManager.LocalUser.Icon));
            Assert.True(RunUntilDone(() => SavedProfile() == ("CleverFox7", "icon_02", "CleverFox7", "icon_02")));
            // The start takes that existing user instead of making a new one.
            lock (Server) Assert.Same(mine, Server.Users.Single());
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void CachedImagesUnusedForTheCachesDaysAreDeleted()
        {
            Upload kitty = PutUpload("artist", "10-001", "cat_animals");
            Upload unicorn = PutUpload("artist", "10-005", "cat_fantasy");
            StartToStore();
            OpenGallery();
            Shown();
            Tap(Gallery, "CAT_ANIMALS");
            Shown();
            string cacheFile = FileUtils.PersistentDataPathFS + "gallery_cache.json";
            Dictionary<string, ImageLoaderCacheData> cache = JsonHelper.Deserialize<Dictionary<string, ImageLoaderCacheData>>(File.ReadAllText(cacheFile));
            string kittyFile = FileUtils.PersistentDataPathFS + "cache/" + kitty.ImageName;
            Assert.True(File.Exists(kittyFile));
            // Every cache entry is dated four days back, old enough for the cache to drop it.
            foreach (ImageLoaderCacheData entry in cache.Values) entry.lastAccess = DateTime.Now.AddDays(-4).Ticks;
            File.WriteAllText(cacheFile, JsonHelper.Serialize(cache));

            // After the restart, opening another category loads only the unicorn.
            Restart();
            OpenGallery();
            Shown();
            Tap(Gallery, "CAT_FANTASY");
            Assert.Equal(new[] { unicorn.UploadId }, Shown());
            // The kitty's cached file is deleted, and the cache index keeps only the unicorn's
            // image.
            Assert.False(File.Exists(kittyFile));
            Assert.Equal(new[] { unicorn.ImageName }, JsonHelper.Deserialize<Dictionary<string, ImageLoaderCacheData>>(File.ReadAllText(cacheFile)).Keys.Select(Path.GetFileName));
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
