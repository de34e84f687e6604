// Not Unity: the editor screen: App with its controls on one object (the frame buffers, the
// preview panel, filter, bloom, share, screenshot and picture background controls), the part
// images, and the TMenu, tab, colour button, filter button and poof prefabs it instantiates.
using Rallavio;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        public App App { get; private set; }

        /// <summary>PartImage children under the parts' parent: one for each drawable part a model may have.</summary>
        const int PartImageCount = 8;

        partial void BuildEditor()
        {
            GameObject go = SceneKit.Obj("App", Canvas);
            GPUBuffer gpu = go.AddComponent<GPUBuffer>().Fill();
            go.AddComponent<RamBufferRTC>().Fill().Set("gpuBuffer", gpu);
            App = go.AddComponent<App>();
            UIManager.app = App;
            UIManager.screenEdit.Add((RectTransform)go.transform);
            App.filterControl = go.AddComponent<AppFilterControl>();
            App.bloomControl = go.AddComponent<AppBloomControl>();
            App.shareControl = go.AddComponent<AppShareControl>().Fill().Set("app", App);
            App.screenshotControl = go.AddComponent<AppScreenshotControl>();
            App.picBackgroundControl = go.AddComponent<AppPictureBackgroundControl>().Fill();
            go.AddComponent<PreviewPanel>().Fill().Set("app", App).Set("helpPanel", HelpPanel)
                .Set("gestureValidator", Script<GestureValidator>("GestureValidator", go.transform));
            App.Fill();

            App.filterControl.Set("app", App).Fill();
            UIFilterButton filterButton = SceneKit.Add<Image>("FilterButton", App.filterControl.transform, false).gameObject.AddComponent<UIFilterButton>().Fill();
            App.filterControl.Set("filterButtonPrefab", filterButton).Set("amplifyColor", go.AddComponent<AmplifyColorEffect>());

            App.bloomControl.Set("app", App).Set("amplifyBloom", go.AddComponent<AmplifyBloom.AmplifyBloomEffect>());
            App.bloomControl.Set("sliderOFF", Script<SliderBloomOFF>("sliderOFF", go.transform));
            foreach (string s in new[] { "sliderBloom", "sliderLensDirt", "sliderLensStarburst", "sliderLensFlare", "sliderLensGlare" })
            {
                App.bloomControl.Set(s, Script<SliderBloom>(s, go.transform));
            }
            App.bloomControl.Fill();

            App.screenshotControl.Set("app", App).Fill();

            for (int i = 0; i < PartImageCount; i++)
            {
                PartImage part = SceneKit.Add<Image>("PartImage" + i, App.partsParent.transform).gameObject.AddComponent<PartImage>().Fill();
                part.mat = new Material(Shader.Find("Rallavio/Part"));
            }

            TMenu tMenu = SceneKit.Add<Button>("TMenu", App.tMenusParent.transform, false).gameObject.AddComponent<TMenu>().Fill();
            tMenu.GetComponent<Button>().onClick.AddPersistentListener(tMenu.ButtonClicked);
            App.tMenuPrefab = tMenu;

            TabItem tab = SceneKit.Add<Button>("TabItem", App.tabsParent.transform, false).gameObject.AddComponent<TabItem>().Fill();
            tab.GetComponent<Button>().onClick.AddPersistentListener(tab.ButtonClicked);
            App.tabPrefab = tab;

            ColorButton color = SceneKit.Add<Image>("ColorButton", App.colorButtonsParent.transform, false).gameObject.AddComponent<ColorButton>().Fill();
            color.Set("scrollRect", App.scrollViewColors);
            App.colorButtonPrefab = color;

            App.poofAnimPrefab = SceneKit.Add<Animator>("Poof", go.transform, false);
            App.poofAnimPrefab.gameObject.AddComponent<PoofAnimation>().Set("anim", App.poofAnimPrefab);
            ((Component)App.Get("palletContent")).gameObject.AddComponent<GridLayoutGroup>();
            App.Set("scrollButtonsMask", Script<SpriteTransformMimicker>("ScrollButtonsMask", go.transform));
            ((Component)App.Get("scrollButtonsMask")).gameObject.AddComponent<RawImage>();
            App.backgroundSprites = new[] { Blank("bg_0"), Blank("bg_1"), Blank("bg_2") };
            App.Set("uiPalletModeButtons", new[] { Blank("pallet_mode_0"), Blank("pallet_mode_1") });
        }
    }
}
