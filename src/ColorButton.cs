/*
 * Handles one palette swatch in a Unity UI scroll list. OnPointerDown only records that a press
 * began and where the scroll content sat. Update then polls every frame: it treats content
 * movement past SCROLL_MOVEMENT_THRESHOLD as a scroll, opens ColorButtonSlider once the hold
 * reaches the configured time, and calls OnClickButton when the press ends without a scroll.
 * OnClickButton plays the tap animation and, when a listener is attached, a sound and
 * OnClickCallback. Colors gathered by AddMarkerColor are painted onto up to three rings by
 * UpdateMarker.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ColorButton : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    // Variables
    [SerializeField] private ScrollRect scrollRect;
    private float scrollPosY;
    private bool mouseOver;
    /// <summary>
    /// Stays true if the pointer leaves the swatch during a press, since OnPointerExit only clears
    /// mouseOver; the two are combined when the press ends.
    /// </summary>
    private bool lateMouseOver;
    private bool pressed;
    private float pressTime;
    [SerializeField] private Image image;
    [SerializeField] private Image gloss;
    [SerializeField] private Image hoop;
    [SerializeField] private Image hoop75;
    [SerializeField] private Image hoop50;
    [SerializeField] private Image hoop25;
    [SerializeField] private Animator animator;
    private Color defaultColor;
    /// <summary>
    /// Static, so every swatch shares one value and each Init call overwrites it.
    /// </summary>
    public static float SCROLL_MOVEMENT_THRESHOLD = 15f;
    private bool hasDragged;

    public event System.Action<ColorButton> OnClickCallback;

    public int currentPalletNum = 4;
    public System.Collections.Generic.List<Color> colorMarkersList = new System.Collections.Generic.List<Color>();

    public void Init(Sprite spr, Sprite sprGloss)
    {
        this.image.sprite = spr;
        this.gloss.sprite = sprGloss;
        this.image.mainTexture.filterMode = Rallavio.FileUtils.GetUiSpriteFilterMode();
        this.gloss.mainTexture.filterMode = Rallavio.FileUtils.GetUiSpriteFilterMode();
        // A fifth of an inch in pixels, e.g. 320 dpi gives 64 units of scroll movement.
        SCROLL_MOVEMENT_THRESHOLD = Screen.dpi / 5.0f;
    }

    public void SetColor(Color color, bool updateMarker = true)
    {
        image.color = color;
        if (updateMarker)
        {
            // Multiplying a Color doubles all four channels, alpha included, e.g. (0.3, 0.2, 0.1,
            // 1) becomes (0.6, 0.4, 0.2, 2).
            hoop25.color = color * 2;
            hoop50.color = color * 2;
            hoop75.color = color * 2;
            hoop.color = color * 2;
        }
    }

    public void SetDefaultColor(Color c)
    {
        this.defaultColor = c;
    }

    public Color GetColor()
    {
        return image.color;
    }

    public Color GetDefaultColor()
    {
        return defaultColor;
    }

    public Color GetColorUngraded()
    {
        return image.color;
    }


    private void DebugText(string text)
    {
    }
    public void ClickButtonColor(bool isActivePart)
    {
        DebugText($"$$$ ColorButton :: ClickButtonColor( isActivePart: {isActivePart} )");
        if (isActivePart)
        {
            animator.Play("ButtonColor");
        }
    }

    public void OnClickButton()
    {
        DebugText($"$$$ ColorButton :: OnClickButton()");
        Debug.Log("SetSelection ==> " + this.name);
        if (Rallavio.App.instance.currentTMenu != null)
        {
            Rallavio.App.instance.currentTMenu.myTagTrue();
        }
        animator.Play("ButtonColor");
        // The animation always plays, but the sound and callback run only when something has
        // subscribed.
        if(OnClickCallback != null)
        {
            SoundManager.EditColorButtonClick();
            this.OnClickCallback(this);
        }
    }

    public void AddMarkerColor(Color color)
    {
        // Duplicate colors are skipped; the list is never trimmed, and only its first three
        // entries are ever drawn.
        if (!colorMarkersList.Contains(color))
        {
            colorMarkersList.Add(color);
        }
    }

    public void UpdateMarker(bool isCurrentButton)
    {
        DebugText($"$$$ ColorButton :: UpdateMarker( isCurrentButton: {isCurrentButton} )");
        if (isCurrentButton == false)
        {
            if (colorMarkersList.Count > 0)
            {
                // Caps at three rings: five markers fill all three and play "ButtonColorMarkers3",
                // while one marker fills only hoop75 and plays "ButtonColorMarkers1".
                int n = Mathf.Min(3, colorMarkersList.Count);
                for (int i = 0; i < n; i++)
                {
                    SetMarkerColor(i, colorMarkersList[i]);
                }
                animator.Play("ButtonColorMarkers" + n);
            }
            else
            {
                animator.Play("ButtonUnselected");
            }
        }
    }

    private void SetMarkerColor(int index, Color c)
    {
        if (index == 0)
        {
            hoop75.color = c * 2;
        }
        if (index == 1)
        {
            hoop50.color = c * 2;
        }
        if (index == 2)
        {
            hoop25.color = c * 2;
        }
    }

    // Implements
    public void OnPointerDown(PointerEventData eventData)
    {
        pressed = true;
        hasDragged = false;
        mouseOver = true;
        lateMouseOver = true;

        // Baseline for Update, which compares the content's current y against it to tell a scroll
        // from a tap.
        scrollPosY = scrollRect.content.anchoredPosition.y;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (pressed)
        {
            mouseOver = true;
            lateMouseOver = true;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (this.pressed)
        {
            mouseOver = false;
        }
    }

    private bool IsPressed
    {
        get
        {
            // Polls raw input rather than pointer events, so holding mouse button 0 or any touch
            // anywhere on screen keeps the press alive.
            return Input.GetMouseButton(0) || Input.touchCount > 0;
        }
    }

    // Update
    void Update()
    {
        if (this.pressed)
        {
            bool sliderShown = false;

            float scrollDeltaY = scrollRect.content.anchoredPosition.y - scrollPosY;

            // Once set, the flag stays true until the next pointer down, so scrolling back to the
            // start does not revive the tap.
            hasDragged = (Mathf.Abs(scrollDeltaY) > SCROLL_MOVEMENT_THRESHOLD) || hasDragged;

            if (this.pressTime >= Rallavio.BuildConfig.Instance.timeToShowFS && !hasDragged)
            {
                ColorButtonSlider.Instance.ShowOn(this);
                sliderShown = true;
            }


            // Reaching the hold time takes the same path as a release and ends press tracking.
            if (!this.IsPressed || sliderShown)
            {
                this.pressTime = 0.0f;
                this.pressed = false;

                if (this.lateMouseOver && !hasDragged)
                {
                    this.OnClickButton();
                    this.lateMouseOver = false;
                    ColorButtonSlider.Instance.HideFrom(this);
                }

                this.lateMouseOver = (this.lateMouseOver && this.mouseOver);
            }
            else
            {
                this.pressTime += Time.deltaTime;
            }
        }
        this.pressed = this.pressed && this.IsPressed;
    }
}
