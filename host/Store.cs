// Not Unity: the store screen: IAPScreen with its top buttons (gallery, studio, gems), category
// scroll, slot prefab, feature slots (a tap opens the Pro panel through FeaturesScript, their gems
// button buys the feature with gems) and the model's item screen with its buttons.
using Rallavio.UI.Gallery.Sorting;
using Rallavio.UI.IAP;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Assigned first in BuildStore, because TopButton reads Store.topButtonsContainer and the
        /// feature lambdas read Store when tapped.
        /// </summary>
        public IAPScreen Store { get; private set; }

        partial void BuildStore()
        {
            Store = Script<IAPScreen>("IAPScreen", Canvas);
            Store.topButtonGallery = TopButton("TopGallery", Store.OnClickGallery);
            Store.topButtonStudio = TopButton("TopStudio", Store.OnClickStudio);
            // GemsPanel must be non-null at this point, since the method group binds its instance
            // now, not at tap time.
            Store.topButtonGems = TopButton("TopGems", GemsPanel.OnClickShow);
            // topButtonsContainer is not assigned in this method, so it must already hold a
            // transform before BuildStore runs.
            Store.topSortingPanel = Script<GallerySortingPanel>("SortingPanel", Store.topButtonsContainer);
            // Both unlock fields are private and read by name; each gets its own child "Unlock"
            // running the same handler.
            Btn((Transform)Store.Get("btnUnlockShop"), "Unlock", Store.OnBtnUnlockStoreClick);
            Btn((Transform)Store.Get("btnIAPUnlockShop"), "Unlock", Store.OnBtnUnlockStoreClick);

            // The item screen is set before the loop, because the item buttons are parented under
            // it and then stored on it by name.
            Store.itemScreen = Script<IAPItemScreen>("ItemScreen", Store.transform);
            foreach (string b in new[] { "btnPreview", "btnBuy", "btnBuyGems" })
            {
                // Fills the private btnPreview, btnBuy and btnBuyGems fields that
                // IAPItemScreen.UpdateDisplay sets up and shows or hides.
                Store.itemScreen.Set(b, ItemButton(b, Store.itemScreen.transform));
            }
            // btnPlay belongs to IAPScreen but sits under the item screen, which
            // IAPItemScreen.UpdateDisplay reaches through IAPScreen.Instance.
            Store.btnPlay = ItemButton("btnPlay", Store.itemScreen.transform);
            Btn(Store.itemScreen, "BtnClose", Store.itemScreen.ClickClose);

            Store.Set("categoryScroll", CategoryScroll(Store.transform));
            // The slot prefab is created inactive; the cast assumes the scrollItems field holds a
            // ScrollRect whose content is set.
            IAPSlot slot = Script<IAPSlot>("IAPSlot", ((ScrollRect)Store.Get("scrollItems")).content, false);
            slot.gameObject.AddComponent<Button>().onClick.AddPersistentListener(slot.OnClick);
            Store.Set("iapSlotPrefab", slot);
            foreach (string f in new[] { "iapFeatureDesignerMode", "iapFeatureExtraShelf16", "iapFeatureExtraShelf32" })
            {
                IAPFeatureSlot feature = Script<IAPFeatureSlot>(f, Store.transform);
                feature.storeItem.modelSerial = "";
                Button button = feature.gameObject.AddComponent<Button>();
                button.onClick.AddPersistentListener(feature.OnClick);
                // Listeners run in the order added, so the slot's own OnClick runs before
                // Features.ClickFeatures, which must also be non-null now.
                button.onClick.AddPersistentListener(Features.ClickFeatures);
                // Each foreach pass has its own feature variable, so every lambda reads its own
                // slot's ItemID at tap time.
                Btn(feature, "BtnGems", () => Store.OnIAPFeatureClick(feature.ItemID));
                Store.Set(f, feature);
            }
        }

        /// <summary>
        /// The cast to RectTransform assumes the button made by Btn sits on a RectTransform.
        /// </summary>
        RectTransform TopButton(string name, UnityEngine.Events.UnityAction click)
        {
            Button button = Btn(Store.topButtonsContainer, name, click);
            SceneKit.Add<Text>("Text", button.transform);
            return (RectTransform)button.transform;
        }

        static IAPItemButton ItemButton(string name, Transform parent)
        {
            // The Button calls myClick, which does nothing until IAPItemButton.Setup gives it a
            // callback.
            IAPItemButton button = Script<IAPItemButton>(name, parent);
            button.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.myClick);
            return button;
        }

        static IAPCategoryScroll CategoryScroll(Transform parent)
        {
            IAPCategoryScroll scroll = Script<IAPCategoryScroll>("Categories", parent);
            // imgSelction must already be non-null here, since an Image is added to its object.
            scroll.imgSelction.gameObject.AddComponent<Image>();
            Transform content = ((ScrollRect)scroll.Get("scrollCategories")).content;
            content.gameObject.AddComponent<HorizontalLayoutGroup>();
            // The category button prefab is an inactive Text object carrying IAPCategoryButton and
            // a Button that calls its OnClick.
            IAPCategoryButton button = SceneKit.Add<Text>("Category", content, false).gameObject.AddComponent<IAPCategoryButton>();
            button.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.OnClick);
            // Set returns the scroll, so one call both stores the prefab and gives the result.
            return scroll.Set("categoryBtnPrefab", button);
        }
    }
}
