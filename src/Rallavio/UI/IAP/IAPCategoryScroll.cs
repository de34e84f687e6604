/*
 * Manages a row of IAP category buttons for a listener screen and lets the user change category by
 * tapping a button or by swiping horizontally. SetupItems builds the buttons. OnCategoryClick,
 * swipes and SelectFirstCategory all pass through UpdateCategorySelection, which marks one button
 * selected and reports its category to the listener. currentIndex is the shared cursor into
 * catButtons. UpdateParentalGate shows or hides buttons from build and settings flags, and Update
 * disables both scroll views while any lock condition holds.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Rallavio.UI.Gallery;
using Rallavio.UI.Popups;
using Rallavio.UI.SettingsPanel;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.IAP
{
    public class IAPCategoryScroll : MonoBehaviour
    {
        [SerializeField]
        private ScrollRect scrollItems;

        [SerializeField]
        private ScrollRect scrollCategories;

        [SerializeField]
        private IAPCategoryButton categoryBtnPrefab;

        /// <summary>
        /// Buttons in creation order; currentIndex and every index in this class refer to this
        /// list, not to the category list passed to SetupItems.
        /// </summary>
        private List<IAPCategoryButton> catButtons = new List<IAPCategoryButton>();

        [SerializeField]
        private List<Text> listTxtButtons;

        [SerializeField]
        internal RectTransform imgSelction;

        internal ICategoryScrollListener listener;

        /// <summary>
        /// -1 means no selection; SelectFirstCategory resets it so the first selection is not
        /// skipped as unchanged.
        /// </summary>
        public int currentIndex = -1;

        /// <summary>
        /// Screen position where the current press began; an x of zero means no press is being
        /// tracked, which Update relies on.
        /// </summary>
        private Vector2 firstTouch;

        /// <summary>
        /// Content positions of both scroll views at press start, used to tell a swipe from a
        /// scroll drag.
        /// </summary>
        private Vector2 posCat;

        private Vector2 posItems;

        internal void SetupItems(ICategoryScrollListener listener, List<string> categories)
        {
            this.listener = listener;
            for (int i = 0; i < categories.Count; i++)
            {
                // cat_bundles gets no button, so for categories [cat_bundles, a, b] the buttons
                // for a and b sit at indices 0 and 1.
                if (categories[i] != "cat_bundles")
                {
                    catButtons.Add(CreateCatButton(categories[i]));
                }
            }
            // Visibility is applied right after creation, so gated categories are hidden from the
            // start.
            UpdateParentalGate();
        }

        internal void SelectItem(string cat)
        {
            IAPCategoryButton catBtn = catButtons.Find((IAPCategoryButton btn) => btn.Category == cat);
            // An unknown category does nothing.
            if (catBtn != null)
            {
                catBtn.OnClick();
            }
        }

        private IAPCategoryButton CreateCatButton(string cat)
        {
            IAPCategoryButton catBtn = Instantiate(categoryBtnPrefab);
            // The clone goes under the template's own parent, and its scale is reset because
            // reparenting can leave it changed.
            catBtn.transform.SetParent(categoryBtnPrefab.transform.parent);
            catBtn.transform.localScale = Vector3.one;
            catBtn.Setup(this, cat);
            catBtn.gameObject.SetActive(true);
            return catBtn;
        }

        internal void SelectFirstCategory()
        {
            if (catButtons.Count > 0)
            {
                UpdateParentalGate();
                currentIndex = -1;
                // Button 0 may be hidden by the parental gate; index 1 is then used with direction
                // 0, so no further skipping happens.
                if (catButtons[0].gameObject.activeSelf)
                {
                    UpdateCategorySelection(0, 0);
                }
                else
                {
                    UpdateCategorySelection(1, 0);
                }
            }
        }

        public void OnCategoryClick(IAPCategoryButton catBtn, bool buttonClicked = false)
        {
            // Ignored while the listener is busy or refuses a change; the click sound plays only
            // when buttonClicked is true.
            if (!listener.IsBusy() && listener.CanChangeCategory())
            {
                if (buttonClicked)
                {
                    SoundManager.SfxButton();
                }
                UpdateCategorySelection(catBtn);
            }
        }

        private void UpdateCategorySelection(IAPCategoryButton catBtn)
        {
            UpdateParentalGate();
            // IndexOf yields -1 for a button that is not in the list.
            currentIndex = catButtons.IndexOf(catBtn);
            // Only the matching button is shown as selected, and only its category is reported to
            // the listener.
            catButtons.ForEach(delegate(IAPCategoryButton btn)
            {
                if (btn.Equals(catBtn))
                {
                    btn.SetSelection(visible: true);
                    listener.OnCategoryClick(btn.Category);
                }
                else
                {
                    btn.SetSelection(visible: false);
                }
            });
        }

        internal void NextCategory()
        {
            if (listener.CanChangeCategory())
            {
                SoundManager.SfxSwoosh();
                // An index past either end is wrapped inside UpdateCategorySelection.
                UpdateCategorySelection(currentIndex + 1, 1);
            }
        }

        private void PrevCategory()
        {
            if (listener.CanChangeCategory())
            {
                SoundManager.SfxSwoosh();
                UpdateCategorySelection(currentIndex - 1, -1);
            }
        }

        private void UpdateCategorySelection(int idx, int direction = 0)
        {
            if (listener.IsBusy())
            {
                return;
            }
            // Hidden buttons are left out, so wrapping only lands on visible ones.
            List<int> activeIndices = new List<int>();
            for (int i = 0; i < catButtons.Count; i++)
            {
                if (catButtons[i].gameObject.activeSelf)
                {
                    activeIndices.Add(i);
                }
            }
            // Wrapping example: with active indices 1 to 4, idx 0 becomes 4 and idx 5 becomes 1.
            if (idx < activeIndices[0])
            {
                idx = activeIndices[activeIndices.Count - 1];
            }
            else if (idx > activeIndices[activeIndices.Count - 1])
            {
                idx = activeIndices[0];
            }
            // A GalleryView listener is notified even when the same index is picked again; other
            // listeners skip a reselection that changes nothing.
            if (listener is GalleryView || idx != currentIndex)
            {
                currentIndex = idx;
                IAPCategoryButton catBtn = catButtons[currentIndex];
                // Hidden or empty categories are not selected. When stepping, the search continues
                // in the same direction, but only while some active category has items, which
                // stops the recursion when none do. With direction 0 an empty target stays
                // unselected even though currentIndex has moved.
                if (catBtn.gameObject.activeSelf && listener.GetCategoryItemsCount(catBtn.Category) > 0)
                {
                    OnCategoryClick(catBtn);
                }
                else if (direction != 0 && activeIndices.Exists((int i) => listener.GetCategoryItemsCount(catButtons[i].Category) > 0))
                {
                    UpdateCategorySelection(idx + direction, direction);
                }
            }
        }

        internal void OnEnable()
        {
            firstTouch = Vector2.zero;
        }

        internal void Update()
        {
            // While locked, both scroll views stop responding and any press in progress is
            // dropped, so a swipe cannot complete across a lock.
            if (CheckScrollLock())
            {
                if (scrollItems.enabled)
                {
                    scrollItems.enabled = false;
                }
                if (scrollCategories.enabled)
                {
                    scrollCategories.enabled = false;
                }
                firstTouch = Vector2.zero;
            }
            else
            {
                if (!scrollItems.enabled)
                {
                    scrollItems.enabled = true;
                }
                if (!scrollCategories.enabled)
                {
                    scrollCategories.enabled = true;
                }
                Vector2 itemsContentPos = scrollItems.content.anchoredPosition;
                Vector2 catContentPos = scrollCategories.content.anchoredPosition;
                // A new press records the pointer and both content positions.
                if (Input.GetMouseButtonDown(0))
                {
                    firstTouch = Input.mousePosition;
                    posItems = itemsContentPos;
                    posCat = catContentPos;
                }
                else if (firstTouch.x > 0f)
                {
                    // The swipe is judged on the first frame after the button is released.
                    if (!Input.GetMouseButton(0))
                    {
                        float swipeY = Mathf.Abs(firstTouch.y - Input.mousePosition.y);
                        float swipeX = firstTouch.x - Input.mousePosition.x;
                        float itemsScrolled = Vector2.Distance(posItems, itemsContentPos);
                        float catScrolled = Vector2.Distance(posCat, catContentPos);
                        // A swipe needs mostly horizontal travel of at least 100 and neither
                        // content moved more than 100. Press at (500,300) and release at (350,320)
                        // give swipeX 150 and swipeY 20, so it counts, and a positive swipeX (a
                        // leftward move) selects the next category.
                        if (Mathf.Abs(swipeX) > Mathf.Abs(swipeY) && Mathf.Abs(swipeX) >= 100f && itemsScrolled <= 100f && catScrolled <= 100f)
                        {
                            if (swipeX > 0f)
                            {
                                NextCategory();
                            }
                            else
                            {
                                PrevCategory();
                            }
                        }
                        firstTouch = Vector2.zero;
                    }
                }
                else
                {
                    firstTouch = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Checks run in order and return at the first one that holds; a null listener also locks,
        /// so Update never calls into it.
        /// </summary>
        private bool CheckScrollLock()
        {
            if (SettingsPanel.SettingsPanel.Visible)
            {
                DebugLock("SettingsPanel.SettingsPanel.Visible");
                return true;
            }
            if (PopupManager.Instance.IsBusy)
            {
                DebugLock("PopupManager.Instance.IsBusy");
                return true;
            }
            if (listener == null || !listener.CanChangeCategory())
            {
                DebugLock("listener == null || !listener.CanChangeCategory()");
                return true;
            }
            if (App.IsRunning)
            {
                DebugLock("App.IsRunning");
                return true;
            }
            if (UIManager.Instance.ShelfScreenReady)
            {
                DebugLock("UIManager.Instance.ShelfScreenReady");
                return true;
            }
            return false;
        }

        private void DebugLock(string str)
        {
            if (listener is IAPScreen)
            {
            }
        }

        internal void UpdateParentalGate()
        {
            // Only the IAP screen applies the gate; other listeners keep buttons as they were
            // created.
            if (!(listener is IAPScreen))
            {
                return;
            }
            bool changed = false;
            catButtons.ForEach(delegate(IAPCategoryButton btn)
            {
                // The free category follows the build's free mode when the gate hides models, and
                // in ON_PARENTAL_GATE mode it shows only until the gate is validated; otherwise it
                // is hidden.
                if (btn.Category == "cat_free")
                {
                    if (BuildConfig.PGHidesModels)
                    {
                        switch (BuildConfig.CurrentFreeCatMode)
                        {
                            case BuildConfig.FreeCategoryMode.ALWAYS_ON:
                                // changed collects SetActive's results across all buttons.
                                changed = btn.SetActive(visible: true) || changed;
                                break;
                            case BuildConfig.FreeCategoryMode.ALWAYS_OFF:
                                changed = btn.SetActive(visible: false) || changed;
                                break;
                            case BuildConfig.FreeCategoryMode.ON_PARENTAL_GATE:
                                changed = btn.SetActive(!Settings.ParentalGateValidated) || changed;
                                break;
                        }
                    }
                    else
                    {
                        btn.SetActive(visible: false);
                    }
                }
                else if (BuildConfig.PGHidesModels)
                {
                    if (BuildConfig.CurrentFreeCatMode == BuildConfig.FreeCategoryMode.ALWAYS_ON)
                    {
                        changed = btn.SetActive(visible: true) || changed;
                    }
                    else
                    {
                        changed = btn.SetActive(Settings.ParentalGateValidated) || changed;
                    }
                }
                else
                {
                    changed = btn.SetActive(visible: true) || changed;
                }
            });
            if (changed)
            {
                // Invoke finds the method by its name string, so CheckSelection must keep this
                // name; it runs 0.05 s later, not within this call.
                Invoke("CheckSelection", 0.05f);
            }
        }

        internal void CheckSelection()
        {
            Debug.LogFormat("### CheckSelection()");
            catButtons.ForEach(delegate(IAPCategoryButton catBtn)
            {
                catBtn.CheckSelctionPosition();
            });
        }

        internal void Fade(bool visible, float delay)
        {
            // Fades the selection image, every category button's Text, and only the extra text
            // buttons that are active.
            FadeObject(imgSelction.GetComponent<Image>(), visible, delay);
            catButtons.ForEach(delegate(IAPCategoryButton catBtn)
            {
                FadeObject(catBtn.GetComponent<Text>(), visible, delay);
            });
            listTxtButtons.ForEach(delegate(Text txtBtn)
            {
                if (txtBtn.gameObject.activeSelf)
                {
                    FadeObject(txtBtn, visible, delay);
                }
            });
        }

        private void FadeObject(MaskableGraphic obj, bool visible, float delay)
        {
            float duration = 0.2f;
            // Fades to full or zero alpha over 0.2 s, starting after the delay.
            obj.DOFade(visible ? 1f : 0f, duration).SetDelay(delay);
        }

        internal void UpdateButtons()
        {
            UpdateParentalGate();
        }

        internal float GetItemWidth(string cat)
        {
            IAPCategoryButton catBtn = catButtons.Find((IAPCategoryButton btn) => btn.Category == cat);
            if (catBtn != null)
            {
                // Returns 0 when no button has this category.
                return (catBtn.transform as RectTransform).GetWidth();
            }
            return 0f;
        }

        internal float GetItemsSpacing()
        {
            // Returns 0 when the category content has no HorizontalLayoutGroup.
            HorizontalLayoutGroup layoutGroup = scrollCategories.content.GetComponent<HorizontalLayoutGroup>();
            if (layoutGroup != null)
            {
                return layoutGroup.spacing;
            }
            return 0f;
        }
    }
}
