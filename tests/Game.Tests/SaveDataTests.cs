/*
 * Tests slot save data, file naming and the shelf file. SlotSaveData keeps colours, slider values,
 * tabs and button indexes in maps that hold only the entries that differ from their defaults.
 * FileUtils builds local paths, remote addresses and a reserved memory size from the preview, HD
 * and LD switches, and App.SaveSlotsData writes a model's slot list to its .sav file as JSON. The
 * tests change these static switches and App's static fields, so the values are captured at
 * construction and put back in Dispose.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Rallavio;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>A slot's save data, the model file names and the .sav file the shelf keeps.</summary>
    public class SaveDataTests : TestScene
    {
        const string Serial = "10-002";

        /// <summary>
        /// The switch values from before any test runs, which Dispose puts back.
        /// </summary>
        readonly bool preview, hd, ld;
        /// <summary>
        /// Field initialisers run before the constructor body, so these hold App's static state as
        /// it was before any test touches it.
        /// </summary>
        readonly IAPItemData item = App.itemData;
        readonly List<SlotSaveData> slots = App.saveDataList;
        readonly SlotSaveData current = App.CurrentSaveData;
        readonly int slotIndex = App.currentSaveSlotIndex;

        public SaveDataTests()
        {
            // Settings reads the build's config when first used.
            EngineHost.BuildScene(() => SceneKit.Add<BuildConfig>("BuildConfig").Fill());
            (preview, hd, ld) = (Settings.IsPreview, Settings.IsHD, BuildConfig.UseLD);
        }

        [Fact]
        public void TheMapsKeepOnlyWhatDiffersFromTheirDefaults()
        {
            // A new slot holds only the Background tab at 0, and for any part it reads white,
            // slider 4, tab 0 and button 0.
            SlotSaveData data = new SlotSaveData();
            Assert.Equal(new Dictionary<string, int> { ["Background"] = 0 }, data.activeTabs);
            Assert.Equal(Color.white, data.GetColor("Body"));
            Assert.Equal(4f, data.GetSliderValue("Body"));
            Assert.Equal(0, data.GetTabID("Body"));
            Assert.Equal(0, data.GetButtonIndex("Body"));

            // The alpha of 0.5 is not kept: the colour reads back with alpha 1.
            data.SetColor("Body", new Color(0.2f, 0.4f, 0.6f, 0.5f));
            data.SetSliderValue("Body", 2.5f);
            data.SetTabIndex("Hair", 2);
            data.SetButtonIndex("Body", 3);
            // SetButtonIndex ignores a negative index, so Body keeps 3.
            data.SetButtonIndex("Body", -1);
            Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 1f), data.GetColor("Body"));
            Assert.Equal(2.5f, data.GetSliderValue("Body"));
            Assert.Equal(2, data.GetTabID("Hair"));
            Assert.Equal(3, data.GetButtonIndex("Body"));

            // Setting each value back to its default removes the entry, except that the Background
            // tab stays even at 0.
            data.SetColor("Body", Color.white);
            data.SetSliderValue("Body", 4f);
            data.SetTabIndex("Hair", 0);
            data.SetButtonIndex("Body", 0);
            Assert.Empty(data.partColors);
            Assert.Empty(data.sliderValues);
            Assert.Empty(data.buttonsIndex);
            Assert.Equal(new[] { "Background" }, data.activeTabs.Keys);

            // A negative index read from a file reads as 0 and is written back.
            data.buttonsIndex["Hat"] = -2;
            Assert.Equal(0, data.GetButtonIndex("Hat"));
            Assert.Equal(0, data.buttonsIndex["Hat"]);

            data.SetTabIndex("Background", 2);
            data.backgroundIndex = 2;
            // SetupDefaultBackground puts both the Background tab and backgroundIndex back to 0.
            data.SetupDefaultBackground();
            Assert.Equal(0, data.activeTabs["Background"]);
            Assert.Equal(0, data.backgroundIndex);
        }

        [Fact]
        public void ResetDropsTheColouringButKeepsTabsAndAnEditedCloneLeavesTheSlotAlone()
        {
            SlotSaveData data = new SlotSaveData { image = "a.jpg", slotName = "mine", bgImg = "bg.jpg", palletIndex = 5, filterName = "sepia" };
            data.SetColor("Body", new Color(1f, 0f, 0f));
            data.SetSliderValue("Body", 1f);
            data.SetButtonIndex("Body", 7);
            data.SetTabIndex("Hair", 1);

            // Clone copies the maps themselves, so edits to the copy leave data's colour, slider,
            // tab and button as they were.
            SlotSaveData copy = data.Clone();
            copy.SetColor("Body", new Color(0f, 0f, 1f));
            copy.SetSliderValue("Body", 3f);
            copy.SetTabIndex("Hair", 2);
            copy.SetButtonIndex("Body", 1);
            Assert.Equal(new Color(1f, 0f, 0f), data.GetColor("Body"));
            Assert.Equal(1f, data.GetSliderValue("Body"));
            Assert.Equal(1, data.GetTabID("Hair"));
            Assert.Equal(7, data.GetButtonIndex("Body"));
            Assert.Equal(new[] { "a.jpg", "mine", "bg.jpg", "sepia" }, new[] { copy.image, copy.slotName, copy.bgImg, copy.filterName });
            Assert.Equal(5, copy.palletIndex);

            // Reset empties image and name, sets palletIndex to 0 and backgroundIndex to 1 and
            // clears the three value maps, but it keeps bgImg, the filter and the tabs.
            data.Reset();
            Assert.Equal(new[] { "", "", "bg.jpg", "sepia" }, new[] { data.image, data.slotName, data.bgImg, data.filterName });
            Assert.Equal((0, 1), (data.palletIndex, data.backgroundIndex));
            Assert.Empty(data.partColors);
            Assert.Empty(data.sliderValues);
            Assert.Empty(data.buttonsIndex);
            Assert.Equal(1, data.GetTabID("Hair"));
        }

        [Fact]
        public void ModelFilesAreNamedByPreviewAndFetchedFromTheQualityFolder()
        {
            // With all three switches off, remote files come from the base folder and 75 << 20
            // bytes are reserved, that is 75 MiB or 78,643,200 bytes.
            Settings.IsPreview = false;
            Settings.IsHD = false;
            BuildConfig.UseLD = false;
            string data = FileUtils.PersistentDataPathFS;
            Assert.Equal("https://models.example//10-002.json", FileUtils.JSONFileURL(Serial));
            Assert.Equal(data + "10-002.rallavio", FileUtils.RallavioFileSavePath(Serial));
            Assert.Equal(data + "10-002-ui.unity3d", FileUtils.UIFileSavePath(Serial));
            Assert.Equal(75 << 20, FileUtils.GetReservedMemorySize());

            // HD alone selects the HD folder and raises the reservation to 230 MiB.
            Settings.IsHD = true;
            Assert.Equal("https://models.example/00HD/10-002.rallavio", FileUtils.RallavioFileURL(Serial));
            Assert.Equal(230 << 20, FileUtils.GetReservedMemorySize());
            // LD set alongside HD takes precedence: the LD folder is used and the reservation
            // drops to 45 MiB.
            BuildConfig.UseLD = true;
            Assert.Equal("https://models.example/00LD/10-002-ui.unity3d", FileUtils.UIFileURL(Serial));
            Assert.Equal(45 << 20, FileUtils.GetReservedMemorySize());

            // The preview set carries "-2d"; the save file and the song do not.
            Settings.IsPreview = true;
            Assert.Equal(data + "10-002-2d.json", FileUtils.JSONFileSavePath(Serial));
            Assert.Equal(data + "10-002-2d.rallavio", FileUtils.RallavioFileSavePath(Serial));
            Assert.Equal(data + "10-002-2d-ui.unity3d", FileUtils.UIFileSavePath(Serial));
            Assert.Equal(data + "10-002.sav", FileUtils.SaveFileSavePath(Serial));
            // Remote files still come from the LD folder here, since UseLD is still on.
            Assert.Equal("https://models.example/00LD/10-002_Song.mp3", FileUtils.BGMFileURL(Serial + "-2d"));
            Assert.Equal(data + "10-002_Song.mp3", FileUtils.BGMSavePath(Serial + "-2d"));

            // A model counts as there only with all three files of the current set; a copy in the
            // data folder wins over the bundled one.
            Settings.IsPreview = false;
            // With no downloaded JSON, the path falls back to the bundled streaming assets folder.
            Assert.Equal(FileUtils.StreamingAssetsPathFS + "10-002.json", FileUtils.JSONFilePathFS(Serial));
            File.WriteAllText(FileUtils.JSONFileSavePath(Serial), "{}");
            File.WriteAllText(FileUtils.RallavioFileSavePath(Serial), "");
            // Two of the three files are not enough.
            Assert.False(FileUtils.HasBasicFiles(Serial));
            File.WriteAllText(FileUtils.UIFileSavePath(Serial), "");
            Assert.True(FileUtils.HasBasicFilesOnPdFolder(Serial));
            // Once the data folder holds the JSON, JSONFilePathFS points there instead.
            Assert.Equal(FileUtils.JSONFileSavePath(Serial), FileUtils.JSONFilePathFS(Serial));
            Settings.IsPreview = true;
            // The preview set's files carry -2d and none of those were written, so the model
            // counts as absent again.
            Assert.False(FileUtils.HasBasicFiles(Serial));
        }

        [Fact]
        public void TheShelfFileAndAnUploadedSlotReadBackAsSaved()
        {
            SlotSaveData edited = new SlotSaveData { slotName = "mine", image = "0.jpg", bgImg = "bg.jpg", palletIndex = 4, filterName = "sepia", filterIntensity = 0.5f, showMaster = false };
            edited.palletMode = 1;
            edited.SetColor("Body", new Color(0.25f, 0.5f, 0.75f));
            edited.SetSliderValue("Body", 1.5f);
            edited.SetTabIndex("Hair", 2);
            edited.SetButtonIndex("Body", 6);
            edited.bloomData.bloomIntensity = 0.8f;

            // App's statics describe model 10-002 with three empty slots, with slot 1 current and
            // holding the edited data.
            App.itemData = new IAPItemData { model = Serial };
            App.saveDataList = Enumerable.Range(0, 3).Select(i => new SlotSaveData()).ToList();
            App.currentSaveSlotIndex = 1;
            App.CurrentSaveData = edited;
            // SaveSlotsData puts the current data into the current slot of the list and writes the
            // whole list, as the read below shows: slot 1 comes back edited and slot 0 as
            // defaults.
            new GameObject("App").AddComponent<App>().SaveSlotsData();

            // As the shelf (UIManager.LoadSavedSlots) and the gallery's slot picker read it.
            List<SlotSaveData> read = JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(FileUtils.SaveFilePathFS(Serial)));
            Assert.Equal(3, read.Count);
            // An untouched slot still reads the default Background tab after the round trip.
            Assert.Equal(new Dictionary<string, int> { ["Background"] = 0 }, read[0].activeTabs);
            Assert.Equal(new Dictionary<string, int> { ["Background"] = 0, ["Hair"] = 2 }, read[1].activeTabs);
            SlotSaveData slot = read[1];
            Assert.Equal(new[] { "mine", "0.jpg", "bg.jpg", "sepia" }, new[] { slot.slotName, slot.image, slot.bgImg, slot.filterName });
            Assert.Equal((1, 4, 0.5f, false), (slot.palletMode, slot.palletIndex, slot.filterIntensity, slot.showMaster));
            Assert.Equal(new Color(0.25f, 0.5f, 0.75f), slot.GetColor("Body"));
            Assert.Equal(1.5f, slot.GetSliderValue("Body"));
            Assert.Equal(6, slot.GetButtonIndex("Body"));
            Assert.Equal(0.8f, slot.bloomData.bloomIntensity);
            Assert.Empty(read[0].partColors);

            // An upload carries the slot as its model data; taking it into a slot keeps the colouring
            // and drops the uploader's images and name.
            SlotSaveData taken = JsonHelper.Deserialize<SlotSaveData>(JsonHelper.Serialize(App.CurrentSaveData));
            taken.ClearUploadData();
            Assert.Equal(new[] { "", "", "" }, new[] { taken.slotName, taken.image, taken.bgImg });
            Assert.Equal(new Color(0.25f, 0.5f, 0.75f), taken.GetColor("Body"));
            Assert.Equal((1, 2), (taken.palletMode, taken.GetTabID("Hair")));
        }

        /// <summary>
        /// Puts back every switch and App field captured at construction before the base class
        /// disposes, so later tests see the original state.
        /// </summary>
        public override void Dispose()
        {
            Settings.IsPreview = preview;
            Settings.IsHD = hd;
            BuildConfig.UseLD = ld;
            App.itemData = item;
            App.saveDataList = slots;
            App.CurrentSaveData = current;
            App.currentSaveSlotIndex = slotIndex;
            base.Dispose();
        }
    }
}
