/*
 * Shows which model was bought: Setup looks up the store item by the model's serial and fills the
 * popup's name text and icon image from that item's data.
 */
using Rallavio.UI.IAP;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
    public class PopupModelBought : PopupBase
    {
        public Image img;

        public Text txtName;

        public void Setup(string modelSerial)
        {
            StoreItem storeItem = IAPManager.Instance.GetStoreItemByModelSerial(modelSerial);
            txtName.text = storeItem.iapItemData.name;
            img.sprite = IAPScreen.Instance.GetIAPSprite(storeItem.iapItemData.iconImage);
        }
    }
}
