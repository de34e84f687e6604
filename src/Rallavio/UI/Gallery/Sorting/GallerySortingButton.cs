/*
 * Represents one sorting choice: a click passes its sorting value to the panel, and when that
 * choice is selected the shared highlight slides onto this button.
 */
using DG.Tweening;
using UnityEngine;

namespace Rallavio.UI.Gallery.Sorting
{
    public class GallerySortingButton : MonoBehaviour
    {
        [SerializeField] internal GalleryView.Sorting sorting;
        [SerializeField] internal GallerySortingPanel panel;

        [SerializeField] internal RectTransform rtSelection;

        public void OnClick()
        {
            panel.OnClickSort(sorting);
        }

        /// <summary>
        /// Only the selected button animates. Unselected buttons do nothing and never call the
        /// callback, so the panel's callback runs once for each matching button.
        /// </summary>
        internal void SetSelection(bool selected, System.Action callback)
        {
            if (selected)
            {
                var parent = transform as RectTransform;
                rtSelection.DOKill();
                rtSelection.DOLocalMove(parent.anchoredPosition, 0.15f).SetEase(DG.Tweening.Ease.InOutQuad).OnComplete(()=> { if (callback != null) callback(); }); 
            }
        }
    }
}
