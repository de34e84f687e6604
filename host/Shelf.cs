// Not Unity: the shelf screen and UIManager: the screens it moves, and the shelf's slots, 16 a
// page for every page the shelf can hold, each with its image, tag and button.
using Rallavio;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        public UIManager UIManager { get; private set; }

        partial void BuildShelf()
        {
            UIManager = Script<UIManager>("UIManager", Canvas);
            UIManager.iapScreen = Store;
            UIManager.Set("profileManager", ProfileManager);
            UIManager.modelDownloader = Object.FindObjectOfType<ModelDownloader>();
            UIManager.Set("helpPanel", HelpPanel);
            UIManager.screenIAP.Add((RectTransform)Store.transform);
            ((Image)UIManager.Get("buttonSettings")).gameObject.AddComponent<Button>().onClick.AddPersistentListener(UIManager.ToggleSettings);

            RectTransform shelf = SceneKit.Obj("ShelfScreen", Canvas).GetComponent<RectTransform>();
            UIManager.screenShelf.Add(shelf);
            // The slots' panel comes and goes on its own; their prefabs wait outside the screen until CreateShelfSlot moves them in.
            UIManager.shelfSlotParent = SceneKit.Obj("ShelfSlots", SceneKit.Obj("ShelfPanel", shelf).transform).GetComponent<RectTransform>();
            GameObject slots = SceneKit.Obj("ShelfSlotsPrefabs", Canvas);
            UIManager.Set("shelfSlotsPrefabParent", slots);
            for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES * 16; i++)
            {
                UIShelfSlot slot = Script<UIShelfSlot>("ShelfSlot" + i, slots.transform);
                slot.ssButon = Script<ShelfSlotButton>("Button", slot.transform).Set("shelfSlot", slot).Set("containerTransform", UIManager.shelfSlotParent);
                slot.gameObject.AddComponent<Button>().onClick.AddPersistentListener(slot.OnShelfClick);
            }
            Btn(shelf, "BtnBack", UIManager.BackToIapScreenClick);
        }
    }
}
