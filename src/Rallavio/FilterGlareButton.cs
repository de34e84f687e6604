/*
 * Ties a button to one glare type on a SliderGlare and shows its selection marker only while it is
 * both selected and active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio
{
    public class FilterGlareButton : MonoBehaviour
    {
        private SliderGlare glare;
        public Button btn;

        public AmplifyBloom.GlareLibType glareType;
        public RectTransform selection;

        private bool active = false;
        private bool selected;

        /// <summary>
        /// Must run before any click, since OnClick uses the glare passed here; calling it twice
        /// adds a second listener.
        /// </summary>
        internal void Setup(SliderGlare glare)
        {
            this.glare = glare;

            this.btn = GetComponent<Button>();
            this.btn.onClick.AddListener(OnClick);
        }

        void OnClick()
        {
            glare.SetType(glareType);
        }

        internal void SetSelection(bool selected)
        {
            this.selected = selected;
            UpdateSelection();
        }

        public void UpdateSelection()
        {
            if (selected && this.active)
            {
                selection.gameObject.SetActive(true);
            }
            else
            {
                selection.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Deactivating hides the marker at once, but reactivating shows it again only on the next
        /// SetSelection or UpdateSelection call.
        /// </summary>
        internal void SetActive(bool active)
        {
            this.active = active;
            if (!active)
            {
                selection.gameObject.SetActive(false);
            }
        }
    }

}
