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

        /// <summary>Steps until no request is queued, no loading popup is up and every item has its image.</summary>
        void Settle()
        {
            WebServices web = WebServices.Instance;
            int quiet = 0;
            Func<bool> idle = () => Gallery.Get("popupLoading") == null && !(bool)Gallery.pagingManager.Get("busy") && !(bool)web.Get("busy") && ((List<WebCommand>)web.Get("cmdQueue")).Count == 0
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
    }
}
