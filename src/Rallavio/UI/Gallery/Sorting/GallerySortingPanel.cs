/*
 * Drives the gallery's sort menu, a panel that grows from a collapsed bar to show the sorting
 * buttons, records the chosen sorting and asks the gallery to reload its list. Choosing a button
 * moves the highlight and reloads the list at once, then collapses the panel when the highlight
 * tween ends. SortingPostData and CurrentSortingStr turn the current choice into strings for
 * requests. The static Instance is set by Initialize or found in the scene on first use.
 */
using DG.Tweening;
using Rallavio.Communication.Model;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Sorting
{
    public class GallerySortingPanel : MonoBehaviour
    {
        private const float WIDTH = 613;
        private const float HIDDEN_HEIGHT = 136;
        private const float VISIBLE_HEIGHT = 1120;

        private static GallerySortingPanel _instance;
        /// <summary>
        /// Found with FindObjectOfType if Initialize has not set it yet; it stays null if no panel
        /// exists.
        /// </summary>
        public static GallerySortingPanel Instance
        {
            get
            {
                if (_instance == null)
                    _instance = FindObjectOfType<GallerySortingPanel>();
                return _instance;
            }
        }

        [SerializeField] private GalleryView galleryView;

        [SerializeField] private GalleryView.Sorting currentSorting;
        public GalleryView.Sorting CurrentSorting { get { return currentSorting; } }

        [SerializeField] private List<GallerySortingButton> sortingButtons;

        [SerializeField] private Image btnShow;

        [SerializeField] public RectTransform container;
        [SerializeField] public RectTransform containerButtons;

        [SerializeField] private bool visible;

        public bool Visible { get { return visible; } }

        public void Initialize()
        {
            _instance = this;

            // Refills sortingButtons with every child button, inactive ones included.
            GetComponentsInChildren<GallerySortingButton>(true, sortingButtons);

            // Starts collapsed without animation.
            Show(false, false);
        }

        public void OnClickShow()
        {
            Show(!visible, true);
        }

        internal void Show(bool show, bool animate)
        {
            visible = show;

            var trans = transform as RectTransform;
            // Completes any running resize before a new one starts.
            trans.DOKill(true);

            // Buttons stay active during the resize and take their final visibility only when it
            // ends, so they remain visible while the panel collapses.
            containerButtons.gameObject.SetActive(true);

            // Opening only moves the highlight to the current sorting; autoHide false keeps it
            // from reloading the list or closing again.
            if (visible) OnClickSort(currentSorting, false);

            // Height is 1120 when open and 136 when collapsed, and the width stays at 613.
            var target = new Vector2(WIDTH, visible ? VISIBLE_HEIGHT : HIDDEN_HEIGHT);

            if (animate)
            {
                trans.DOSizeDelta(target, visible? 0.5f : 0.3f).SetEase(Ease.InOutQuad).OnComplete(
                    () => { containerButtons.gameObject.SetActive(visible); });
            }
            else
            {
                trans.sizeDelta = target;

                containerButtons.gameObject.SetActive(visible);
            }

            // The show button turns upside down while the panel is open.
            btnShow.rectTransform.DORotate(Vector3.forward * (show ? -180 : 0), 0.1f);
        }

        private void OnShow()
        {

        }

        internal void OnClickSort(GalleryView.Sorting sorting, bool autoHide = true)
        {
            currentSorting = sorting;
           
            sortingButtons.ForEach(btn => {
                Action callback = OnShow;
                // With autoHide, the selected button's highlight tween ends by collapsing the
                // panel; otherwise the empty OnShow runs.
                if (autoHide) callback = OnItemSelected;

                btn.SetSelection(btn.sorting == sorting, callback); 
            });

            if (autoHide)
            {
                // The reload starts right away, not after the highlight finishes.
                galleryView.UpdateList(true); 
            }
        }

        private void OnItemSelected()
        {
            Show(false, true);
        }

        public string SortingPostData
        {
            // JSON array of four sort keys with the chosen one first and the other three after it;
            // downloads gives [downloads, likes, date_created, highlight]. A value outside these
            // four yields an empty array.
            get
            {
                var list = new List<string>();
                switch (currentSorting)
                {
                    case GalleryView.Sorting.likes:
                        list.Add("likes"); list.Add("downloads"); list.Add("date_created"); list.Add("highlight");
                        break;
                    case GalleryView.Sorting.downloads:
                        list.Add("downloads"); list.Add("likes"); list.Add("date_created"); list.Add("highlight");
                        break;
                    case GalleryView.Sorting.date:
                        list.Add("date_created"); list.Add("likes"); list.Add("downloads"); list.Add("highlight");
                        break;
                    case GalleryView.Sorting.highlight:
                        list.Add("highlight"); list.Add("likes"); list.Add("downloads"); list.Add("date_created");
                        break;
                }

                return JsonHelper.Serialize(list);
            }
        }

        public string CurrentSortingStr
        {
            // Only likes and downloads have their own names; date, highlight and any other value
            // fall back to likes.
            get {
                switch (currentSorting) {
                    case GalleryView.Sorting.likes: return "likes";
                    case GalleryView.Sorting.downloads: return "downloads";
                    default: return "likes";
                }
            }
        }
    }
}
