using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.IAP
{
    /// <summary>
    /// Category label in the IAP category bar: clicks go to the IAPCategoryScroll. Selection
    /// scrolls the bar to keep the label visible, slides and stretches the shared selection image
    /// under it, and recolours the text.
    /// </summary>
    public class IAPCategoryButton : MonoBehaviour
    {
        [SerializeField] Color colorUnselected;
        [SerializeField] Color colorSelected;

        public string Category { get; private set; }
        IAPCategoryScroll categoryScroll;
        Text textComponent;
        bool selected = false;
        /// <summary>
        /// Live tweens for this button, killed before a new selection animation starts so old and
        /// new animations do not fight.
        /// </summary>
        List<Tweener> tweens;

        /// <summary>
        /// Must run before any other member; it creates the tween list and stores the scroll and
        /// its listener.
        /// </summary>
        internal void Setup(IAPCategoryScroll scroll, string cat)
        {
            tweens = new List<Tweener>();
            categoryScroll = scroll;
            textComponent = GetComponent<Text>();
            textComponent.text = StringTable.GetText(cat);
            gameObject.name = cat.ToUpper();
            Category = cat;
        }

        /// <summary>
        /// Ignored while the listener is busy; clicking the already selected category only goes
        /// through when the listener allows a reload.
        /// </summary>
        public void OnClick()
        {
            if (categoryScroll.listener.IsBusy())
                return;

            if (selected && !categoryScroll.listener.CanReloadCategory())
                return;

            categoryScroll.OnCategoryClick(this, true);           
        }

        /// <summary>
        /// Skips when the state is unchanged or the object is inactive, since an inactive object
        /// cannot start a coroutine.
        /// </summary>
        public void SetSelection(bool visible)
        {
            if (this.selected == visible || !gameObject.activeSelf)
                return;

            selected = visible;
            StartCoroutine(SetSelectionCoroutine(visible));
            
        }

        /// <summary>
        /// Waits for the end of the frame before and after killing old tweens, so sizes and
        /// positions are read after that frame's layout. The bar's X is clamped so the label fits
        /// in the viewport. Example: label at x 500, width 100, viewport 300 gives range -500 to
        /// -300; a bar at 0 moves to -300, putting the label's right edge on the view's right edge.
        /// </summary>
        private IEnumerator SetSelectionCoroutine(bool sel)
        {
            yield return new WaitForEndOfFrame();
            while (tweens.Count > 0)
            {
                tweens[0].Kill();
                tweens.RemoveAt(0);
            }
            selected = sel;            
            float animTime = .15f;
            yield return new WaitForEndOfFrame();

            if (selected)
            {
                RectTransform transf = transform as RectTransform;
                RectTransform scrollRT = transform.parent as RectTransform;
                Vector2 viewRect = (transform.parent.parent as RectTransform).GetSize();
                float min = -transf.anchoredPosition.x;
                float max = -transf.anchoredPosition.x - transf.GetSize().x + viewRect.x;
                float posClamped = Mathf.Clamp(scrollRT.anchoredPosition.x, min, max);
                tweens.Add(scrollRT.DOLocalMoveX(posClamped, animTime).SetEase(Ease.OutQuad));
                RectTransform imgSel = categoryScroll.imgSelction;
                tweens.Add(
                    imgSel.DOLocalMoveX(
                            transf.anchoredPosition.x + transf.GetSize().x / 2,
                            animTime
                        )
                        .SetEase(Ease.InOutQuad)
                        .OnComplete(() => CheckSelctionPosition())
                );
                // The indicator first shrinks to a square of its own height, then, after animTime,
                // widens to the label width plus 60 with an overshoot.
                tweens.Add(imgSel.DOSizeDelta(Vector2.one * imgSel.sizeDelta.y, animTime).SetEase(Ease.OutQuad));
                float extendTime = .4f;
                tweens.Add(
                    imgSel.DOSizeDelta(
                        new Vector2(transf.GetSize().x + 60f, imgSel.GetSize().y),
                        extendTime
                    ).SetEase(Ease.OutBack).SetDelay(animTime)
                );
                tweens.Add(
                    textComponent.DOColor(colorSelected, extendTime).SetDelay(animTime)
                );
            }
            else
            {                
                tweens.Add(textComponent.DOColor(colorUnselected, animTime));
            }
        }

        /// <summary>
        /// Moves the indicator again to the label's center in anchored coordinates once the local
        /// move has finished.
        /// </summary>
        internal void CheckSelctionPosition()
        {
            if(selected)
            {
                RectTransform transf = transform as RectTransform;
                categoryScroll.imgSelction.DOAnchorPosX(
                    transf.anchoredPosition.x + transf.GetSize().x / 2,
                    .15f
                );
            }
        }

        /// <summary>
        /// The button is active only if asked to be and its category has items; returns whether the
        /// active state changed.
        /// </summary>
        internal bool SetActive(bool visible)
        {
            bool oldActive = gameObject.activeSelf;
            bool newActive = visible && categoryScroll.listener.GetCategoryItemsCount(Category) > 0;
            gameObject.SetActive(newActive);
            return oldActive != newActive;
        }
    }
}
