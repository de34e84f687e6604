using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Rallavio;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Sorting;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The game against the server stand-in: a model's download and a gallery upload.</summary>
    public class ServerTests : GameTest
    {
        const string Serial = "10-002";

        [Fact]
        public void ADownloadedModelUnpacksAndItsFirstFramesDecode()
        {
            StartToStore();
            ModelDownloader downloader = ModelDownloader.Instance;
            (Settings.IsPreview, Settings.IsHD, BuildConfig.UseLD) = (false, false, false);
            IAPItemData model = new IAPItemData { model = Serial };
            bool? downloaded = null;
            downloader.StartDownload(new StoreItem { modelSerial = Serial, iapItemData = model }, (ok, data) => downloaded = ok);
            Assert.True(RunUntilDone(() => downloaded != null));
            Assert.True(downloaded);
            Assert.True(FileUtils.HasBasicFilesOnPdFolder(Serial));
            Settings.IsPreview = true;
            Assert.True(FileUtils.HasBasicFilesOnPdFolder(Serial));
            Settings.IsPreview = false;

            // As App starts a model, with the head and the hat on their second and third tabs.
            App.itemData = model;
            App.CurrentSaveData = new SlotSaveData();
            App.CurrentSaveData.SetTabIndex("Head", 1);
            App.CurrentSaveData.SetTabIndex("Hat", 2);
            App.StartApp(File.ReadAllText(FileUtils.JSONFilePathFS(Serial)));
            App.rallavioPathFS = FileUtils.RallavioFilePathFS(Serial);
            GPUBuffer gpu = SceneKit.Add<GPUBuffer>("GPUBuffer").Fill();
            RamBufferRTC frames = gpu.gameObject.AddComponent<RamBufferRTC>().Set("gpuBuffer", gpu);
            frames.Init(App.gameData, App.gameData.numFrames, 1, 2048);
            int handed = 0;
            frames.ApplyFrame += textures => handed++;

            // The placeholder's tabs are greys 255, 195 and 135; its Body, Head and Hat 128, 96 and 64 square.
            frames.WriteFrame(0);
            frames.Play();
            for (int frame = 0; frame < 3; frame++)
            {
                Assert.True(RunUntil(() => frames.CanWrite()));
                Assert.Equal(frame + 1, handed);
                Assert.Equal(new[] { (128, 255), (96, 195), (64, 135) }, Enumerable.Range(0, 3).Select(i => Grey(gpu[i])));
                frames.WriteFrame(frame + 1);
            }
            frames.Unload();
            Assert.Empty(EngineHost.Exceptions);
        }

        /// <summary>The texture's width and its one opaque grey, or -1 when its pixels are not that.</summary>
        static (int, int) Grey(Texture2D texture)
        {
            Color32[] pixels = texture.GetPixels32();
            byte grey = pixels[0].r;
            return (texture.width, pixels.All(p => p.r == grey && p.g == grey && p.b == grey && p.a == 255) ? grey : -1);
        }

        [Fact]
        public void AnUploadIsListedForItsCategoryAndModelAndItsLikeCountsOnce()
        {
            EngineHost.BuildScene(() =>
            {
                SceneKit.Add<BuildConfig>("BuildConfig").Fill();
                SceneKit.Add<GallerySortingPanel>("Sorting").Fill();
                SceneKit.Add<WebServices>("WebServices").Fill();
            });
            WebServices web = WebServices.Instance;
            string image = Path.Combine(DataDir, "shot.jpg");
            File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            string saveData = JsonHelper.Serialize(new SlotSaveData());
            var answers = new List<(bool ok, IWebResponse response)>();
            Action<bool, IWebResponse> done = (ok, response) => answers.Add((ok, response));

            WebCommand.PhoneID = "artist";
            web.UploadImage(new PortifolioData("p1", image, "", Serial, "cat_animals", saveData), done);
            web.UploadImage(new PortifolioData("p2", image, "", "10-005", "cat_animals", saveData), done);
            web.UploadImage(new PortifolioData("p3", image, "", Serial, "cat_fantasy", saveData), done);
            Assert.True(RunUntilDone(() => answers.Count == 3));
            string id = ((UploadToGalleryResponse)answers[0].response).Data.UploadId;

            WebCommand.PhoneID = "fan";
            web.LikeModel(new UploadData { UploadId = id }, done);
            web.LikeModel(new UploadData { UploadId = id }, done);
            web.GetModelList("cat_animals", Serial, 1, done);
            Assert.True(RunUntilDone(() => answers.Count == 6));
            Assert.Equal(new[] { true, true, true, true, false, true }, answers.Select(a => a.ok));
            UploadData listed = Assert.Single(((GalleryDataResponse)answers[5].response).Data);
            Assert.Equal((id, "cat_animals", Serial, "artist", saveData, 1), (listed.UploadId, listed.Category, listed.ModelId, listed.PhoneId, listed.ModelData, listed.Likes));
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
