using System;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.IAP {
    /// <summary>
    /// A store button: its Button calls myClick, which runs the action given in Setup. It shows
    /// its product's price once the store knows it.
    /// </summary>
    public class IAPItemButton : MonoBehaviour {
        [SerializeField]
        Text txtLabel;

        [SerializeField]
        Text txtPrice;

        Action callback;

        public void Setup(string productId, Action callback) {
            this.callback = callback;
            if (txtPrice != null && !string.IsNullOrEmpty(productId) && IAPManager.Initialized) {
                txtPrice.text = IAPManager.Instance.GetProductPrice(productId);
            }
        }

        public void SetLabel(string label) {
            txtLabel.text = label;
        }

        public void myClick() {
            if (callback != null) {
                callback();
            }
        }
    }
}
