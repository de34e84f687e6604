/*
 * Drives a page-number bar with fixed first- and last-page buttons, two spacers and a sliding
 * window of center buttons, plus next/previous buttons and a highlight image that follows the
 * current page. Clicks funnel into SetPage, which updates the nav buttons and moves the highlight.
 * When the window must slide, SetPage also fades the items out and hands off to RearrangeItems,
 * which renumbers them and fades them back in. The busy flag drops clicks until that sequence
 * ends. Initialize must run first, because it fills pageButtons and imgSelection.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Paging
{
    public class PagingManager : MonoBehaviour
    {
        [SerializeField] private RectTransform rtButtonsContainer;
        [SerializeField] private RectTransform rtSelection;
        [SerializeField] private Image imgSelection;
        [SerializeField] private Text firstPageButton;
        [SerializeField] private Text firstPageSpacer;
        [SerializeField] private Text lastPageButton;
        [SerializeField] private Text lastPageSpacer;
        [SerializeField] private List<Text> centerPageButtons;
        /// <summary>
        /// Page shown on the first center button; SetPage keeps it at 2 or more because page 1 has
        /// its own button.
        /// </summary>
        [SerializeField] private int firstCenterButtonNumber = 2;
        [SerializeField] private Button btnNext;
        [SerializeField] private Button btnPrev;

        [SerializeField] private Color colorEnabled;
        [SerializeField] private Color colorDisabled;
        [SerializeField] private List<PageButton> pageButtons;

        [SerializeField] private int currentPage;
        [SerializeField] private GalleryView galleryView;

        [SerializeField] private int numPages;
        [SerializeField] private bool busy;

        const float animTime = 0.2f;
        const float fadeOutDelay = 0.5f;

        public int Page
        {
            get
            {
                return currentPage;
            }
        }

        public int CurrentPage
        {
            get
            {
                return currentPage;
            }
        }

        public void Initialize()
        {
            // Inactive buttons are included, and sorting by sibling index makes RealignSelection's
            // Find return the earliest matching button.
            pageButtons = new List<PageButton>(GetComponentsInChildren<PageButton>(true));
            pageButtons.Sort(SortButtons);
            pageButtons.ForEach(btn =>
            {
                btn.Setup(this);
            });

            imgSelection = rtSelection.GetComponent<Image>();

			SetNumPages(1);
        }

        int SortButtons(PageButton a, PageButton b)
        {
            return a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex());
        }

        public void OnClickPage(int page)
        {
			if(busy)
				return;
			
            SetPage(page, true);
        }

        public void OnClickNextPage()
        {
			if(busy)
				return;
			
			// At the last page the Min keeps currentPage at numPages, so the click re-selects the
			// same page.
			currentPage = Math.Min(numPages, currentPage + 1);
            SetPage(currentPage, true);
        }

        public void OnClickPrevPage()
        {
			if(busy)
				return;
			
			currentPage = Math.Max(1, currentPage - 1);
            SetPage(currentPage, true);
        }

        internal void SetNumPages(int pages, bool resetPages = true, bool animate = true)
        {
			numPages = Math.Max(1, pages);
			
			SetPageOnTextItem(firstPageButton, 1);
			SetPageOnTextItem(lastPageButton, numPages);

			gameObject.SetActive(true);
			
			RearrangeItems(firstCenterButtonNumber, animate);
			if(resetPages)
			{
				ResetPages(animate);
			}
			else
			{
                // Re-applies the current page animated, whatever the animate argument says,
                // without refreshing the gallery.
                SetPage(currentPage, false, true);
			}
        }

        internal void ResetPages(bool animate = true)
        {
            // Setting this to 2 first means SetPage for page 1 finds no window change and skips
            // the rearrange step.
            firstCenterButtonNumber = 2;
            currentPage = 1;
            SetPage(currentPage, false, animate);
        }

        internal void SetPage(int page, bool updateGallery, bool animate = true)
		{
			if(updateGallery)
				busy = true;
			
			EnableNavButton(btnNext, page < numPages);

			EnableNavButton(btnPrev, page > 1);
			
			// Centers the window on the page, caps it so it ends no later than numPages - 1, and
			// keeps it at 2 or more. With 5 center buttons and 20 pages, page 10 gives 10-2=8
			// (pages 8-12), page 20 gives 18, capped to 15 (pages 15-19), and page 1 gives -1,
			// raised to 2.
			int newFirstCenterButtonNumber = page - Mathf.FloorToInt(centerPageButtons.Count / 2f);
			newFirstCenterButtonNumber = Mathf.Min(newFirstCenterButtonNumber, numPages - centerPageButtons.Count);
			newFirstCenterButtonNumber = Mathf.Max(newFirstCenterButtonNumber, 2);
			bool rearrangeItems = firstCenterButtonNumber != newFirstCenterButtonNumber;
			
			currentPage = page;
			pageButtons.ForEach(btn =>
		    {
				// Only an active button already showing the page gets the highlight; with no match
				// the callback never runs.
				if(btn.pageNumber == page && btn.gameObject.activeSelf)
				{
					var anchor = btn.transform as RectTransform;
					var pos = anchor.anchoredPosition;
					
					var callback = new TweenCallback(() =>
					{
						if(updateGallery)
							galleryView.UpdateList(false);
							
						// When the window slides, RearrangeItems clears busy after its fade-in
						// instead.
						if(!rearrangeItems)
							busy = false;
					});
                    
					if(animate)
                        rtSelection.DOAnchorPos(pos, animTime).OnComplete(callback);
					else
					{
						rtSelection.anchoredPosition = pos;
						callback();
					}
				}
				
				if(rearrangeItems)
					SetTextItemActive(btn.textField, false, fadeOutDelay, animate);
		    });
			
			if(rearrangeItems)
			{
				if(animate)
				{
					// RearrangeItems runs only after the highlight has faded out, using the
					// clamped start computed above.
					imgSelection.DOFade(0, animTime).SetDelay(fadeOutDelay).OnComplete(()=> RearrangeItems(newFirstCenterButtonNumber, animate));
				}
				else
				{
					var c = imgSelection.color;
					c.a = 0;
					imgSelection.color = c;
					RearrangeItems(newFirstCenterButtonNumber, animate);
				}
			}
		}
		
		void RearrangeItems(int firstCenterPage, bool animate = true)
	    {
			firstCenterButtonNumber = firstCenterPage;
			
			bool showFirstPage = true;
			// The first spacer shows when the window starts above 2, and the last when the window
			// ends before numPages - 1. With 20 pages and 5 buttons, start 15 ends at 19, so the
			// last spacer hides because 15 < 15 fails.
			bool showFirstPageSpacer = firstCenterButtonNumber > 2;
			
			bool showLastPage = firstCenterButtonNumber < numPages - 2;
			bool showLastPageSpacer = firstCenterButtonNumber < (numPages - centerPageButtons.Count);

			SetTextItemActive(firstPageButton, showFirstPage, 0f, showFirstPage && animate);
			SetTextItemActive(lastPageButton, showLastPage, 0f, showLastPage && animate);

			SetTextItemActive(firstPageSpacer, showFirstPageSpacer, 0f, showFirstPageSpacer && animate);
			SetTextItemActive(lastPageSpacer, showLastPageSpacer, 0f, showLastPageSpacer && animate);
			
			centerPageButtons.ForEach(centerItem =>
		    {
				int buttonIndex = centerPageButtons.IndexOf(centerItem);
				int centerPageNumber = firstCenterButtonNumber + buttonIndex;

				SetPageOnTextItem(centerItem, centerPageNumber);
		
				// Buttons numbered past numPages are hidden, so with 3 pages and 5 buttons, start
				// 2 shows only 2 and 3.
				SetTextItemActive(centerItem, centerPageNumber <= numPages, 0f, true);
		    });
			
			if(animate)
			{
				// As the fade-in starts, the highlight snaps to whichever button reports Selected
				// after renumbering.
				imgSelection.DOFade(1, animTime).OnStart(RealignSelection).OnComplete(()=>
				{
					busy = false;
				});
			}
			else
			{
				var c = imgSelection.color;
				c.a = 1;
				imgSelection.color = c;
				RealignSelection();
				busy = false;
			}
		}
		
		void RealignSelection()
		{
			var selectedButton = pageButtons.Find(b => (b.gameObject.activeSelf && b.Selected));
			if(selectedButton != null)
			{
				var anchor = selectedButton.transform as RectTransform;
				var pos = anchor.anchoredPosition;
				
				rtSelection.anchoredPosition = pos;
			}
		}

		internal void SetPageOnTextItem(Text txt, int page)
		{
			var button = txt.GetComponent<PageButton>();
			if(button != null)
				button.SetPageNumber(page);
		}

		internal Tweener SetTextItemActive(Text txt, bool enable, float delay = 0f, bool animate = true)
		{
			if(enable)
				txt.gameObject.SetActive(true);
			
			// Completing running tweens lets an earlier fade's callback apply its active state
			// before this one starts.
			txt.DOKill(true);
            
            if(animate)
            {
                return txt.DOFade(enable ? 1 : 0, animTime).SetDelay(delay).OnComplete(() =>
                {
                    txt.gameObject.SetActive(enable);
                });
            }
            else
            {
                var c = txt.color;
                c.a = enable ? 1 : 0;
                txt.color = c;
                txt.gameObject.SetActive(enable);
            }

            return null;
        }

        void EnableNavButton(Button btn, bool enable)
        {
            btn.interactable = enable;
            // Tints every graphic under the button over 0.3 seconds.
            var graphics = new List<MaskableGraphic>(btn.GetComponentsInChildren<MaskableGraphic>());
            graphics.ForEach(mg =>
            {
                mg.DOColor(enable ? colorEnabled : colorDisabled, 0.3f);
            });
        }
    }
}
