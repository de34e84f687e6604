/*
 * A filter choice button in a scroll list. Setup binds it to the AppFilterControl, its Texture and
 * the ScrollRect. Pointer events and Update together decide whether a release counts as a tap, and
 * a tap sends the filter's name, or an empty name for no filter, to SetFilter. Two SetSelection
 * overloads toggle two different selection objects.
 */
using Rallavio;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIFilterButton : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] GameObject selection;
    [SerializeField] Text label;
    [SerializeField] Image imgBtn;
    [SerializeField] Image imgSelection;

    public Sprite spriteBtnFX, spriteBtnOFF;

    AppFilterControl filterControl;
    Texture filter;
    ScrollRect scrollRect;

    float scrollPosY;
    bool mouseOver, lateMouseOver, pressed;

    public void SetSelection(bool selected)
    {
        imgSelection.gameObject.SetActive(selected);
    }

    public void Setup(AppFilterControl filterControl, ScrollRect scroll, Texture filter, int index)
    {
        imgBtn = GetComponent<Image>();
        this.filterControl = filterControl;
        this.filter = filter;
        scrollRect = scroll;

        name = string.Format("FilterBTN: {0}", filter);

        if (index > 0)
        {
            // Buttons with a positive index get a two-digit label ("07" for 7) and the FX sprite.
            // Index 0 or lower gets a blank label and the OFF sprite.
            label.text = index.ToString("00");
            imgBtn.sprite = spriteBtnFX;
        }
        else
        {
            label.text = string.Empty;
            imgBtn.sprite = spriteBtnOFF;
        }
    }

    public void OnClickButton()
    {
        // A missing texture stands for "no filter" and is sent as an empty name.
        if (filter)
            filterControl.SetFilter(filter.name, true, true);
        else
            filterControl.SetFilter(string.Empty, true, true);
    }
    
    public void SetSelection(string filterName)
    {
        // The no-filter button counts as selected when the given name is null or empty.
        if (filter != null)
            selection.SetActive(filterName == filter.name);
        else
            selection.SetActive(string.IsNullOrEmpty(filterName));
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        pressed = true;
        mouseOver = true;
        lateMouseOver = true;         
        // Records the content's scroll position at press, so Update can tell a tap from a scroll.
        scrollPosY = scrollRect.content.anchoredPosition.y;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if(pressed)
        {
            mouseOver = true;
            lateMouseOver = true;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if(pressed)
        {
            mouseOver = false;
        }
    }

    internal void Update()
    {
        // Runs on the first frame with no mouse button and no touch after a press.
        if (pressed && (!Input.GetMouseButton(0) && Input.touchCount == 0))
        {
            float delta = scrollRect.content.anchoredPosition.y - scrollPosY;
            // Movement beyond ColorButton.SCROLL_MOVEMENT_THRESHOLD means the list was scrolled,
            // so no filter is applied.
            bool scrolled = Mathf.Abs(delta) > ColorButton.SCROLL_MOVEMENT_THRESHOLD;

            if (lateMouseOver && !scrolled)
            {
                OnClickButton();
                lateMouseOver = false;
            }
                

            lateMouseOver = lateMouseOver && mouseOver;
        }
        // pressed stays true only while some input remains held.
        pressed = pressed && (Input.GetMouseButton(0) || Input.touchCount > 0);
    }
}
