/*
 * Tells a tap on a shelf slot apart from a drag of the scrolling container that holds it. Pointer
 * down records the container's x position; LateUpdate waits until no mouse button or touch is
 * held, then fires the slot's click only if the pointer is still over the button and the container
 * has moved less than DRAG_THRESHOLD.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

public class ShelfSlotButton : MonoBehaviour,
    IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private UIShelfSlot shelfSlot;
    [SerializeField]
    private RectTransform containerTransform;

    private const float DRAG_THRESHOLD = 10f;

    private float containerPositionX;
    private bool mouseOver;
    private bool pressed;

    /// <summary>
    /// Called from UIShelfSlot.Init so a reused slot carries no press from before.
    /// </summary>
    public void Reset()
    {
        this.containerPositionX = 0;
        this.mouseOver = false;
        this.pressed = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        this.pressed = true;
        this.mouseOver = true;
        this.containerPositionX = this.containerTransform.anchoredPosition.x;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        this.mouseOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        this.StartCoroutine(this.OnPointerExitCoroutine());
    }

    private IEnumerator OnPointerExitCoroutine()
    {
        /*
         * We need to wait at least 2 frames before determining
         * if we are leaving the button because:
         * - EventTrigger always calls OnPointerEnter/OnPointerUp 1 frame later
         * - Touch input always triggers Enter-Down-Exit sequence.
         */
        
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        this.mouseOver = false;
    }

    public void LateUpdate()
    {
        // Release is detected by polling, not by an up event. Example: if the container scrolled
        // 12 units between press and release, deltaX is 12, which is not under 10, so no click
        // fires.
        if (this.pressed && !Input.GetMouseButton(0) && Input.touchCount == 0)
        {
            this.pressed = false;

            var deltaX = this.containerTransform.anchoredPosition.x - this.containerPositionX;
            if (this.mouseOver && Mathf.Abs(deltaX) < DRAG_THRESHOLD)
            {
                this.shelfSlot.OnShelfClick();
            }
        }
    }
}
