/*
 * Holds one slot button of the slot selector, keeping the selector and slot index from Initialize
 * and forwarding clicks as OnClickItem(index).
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery
{
    public class SlotSelectorItem : MonoBehaviour
    {
        public Image image;

        [SerializeField] private SlotSelector slotSelector;
        private int index;

        public void Initialize(SlotSelector slotSelector, int index)
        {
            this.slotSelector = slotSelector;
            this.index = index;

            this.image = GetComponent<Image>();
        }

        public void OnClick()
        {
            slotSelector.OnClickItem(index);
        }
    }
}
