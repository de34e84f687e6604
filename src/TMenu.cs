/*
 * A menu entry bound to a Part, showing its sprite and color. Select raises OnClick, restores the
 * previously highlighted entry's material color, then starts HighLightPart. HighLightPart pulses
 * the active part's material between a lighter and a darker shade of currentColor for three
 * seconds. The myTag flag stops the pulse and restores currentColor, whether set by the
 * three-second timeout or by another entry's selection.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Rallavio;

public class TMenu : MonoBehaviour
{
    public event System.Action<TMenu> OnClick;

    public Part part;

    [SerializeField] private Image image;
    [SerializeField] private Image selection;

    public ColorButton colorButton;
    public bool myTag = false;

    /// <summary>
    /// Taken from the active part in HighLightPart; myTagTrue and the blink code write its _Color.
    /// </summary>
    private Material material;
    private float progress;
    public Color currentColor = Color.white;
    /// <summary>
    /// Initial value of this public field; nothing in this class reads it.
    /// </summary>
    public float currentSliderValue = 4;
    private Color startColor = Color.white;
    private Color reqColor = Color.black;
    private float increment = 0.14f;
    private IEnumerator highLight;

    public void Init(Part p)
    {
        part = p;
        // Looks the sprite up by the part's name under Resources/TMenu; a missing asset leaves
        // image.sprite null.
        Sprite spr = Resources.Load<Sprite>("TMenu/TMenu_" + part.name);

        image.sprite = spr;
    }

    public void Init(Part p, Sprite spr)
    {
        part = p;
        // A null sprite keeps whatever sprite the image already has.
        if (spr != null)
        {
            image.sprite = spr;
        }
    }

    public void SetColor(Color color, ColorButton clrButton = null)
    {
        // Passing no button keeps the earlier link, so UpdateColor still follows it.
        if (clrButton != null)
        {
            colorButton = clrButton;
        }

        image.color = color;
        currentColor = color;
    }

    public void UpdateColor()
    {
        if (colorButton != null)
        {
            image.color = colorButton.GetColor();
        }
    }

    public void ResetColor()
    {
        image.color = Color.white;
        colorButton = null;
    }

    public void Select()
    {
        if( OnClick != null)
        {
            OnClick(this);
        }

        // Stops the previous entry's highlight and restores its color before this entry takes
        // over; in this class, currentTMenu is only assigned after its material is set.
        if(App.instance.currentTMenu != null)
        {
            App.instance.currentTMenu.myTagTrue();
            App.instance.PartSelection();
        }

        if (highLight != null)
        {
            StopCoroutine(highLight);
        }
        highLight = HighLightPart();
        StartCoroutine(highLight);
        RetrieveSelection(false);
    }

    public void RetrieveSelection(bool placeOnParent)
    {
        // Moves the selection frame under this entry or under the entry's parent, centering it
        // there.
        selection.transform.SetParent(placeOnParent ? transform.parent : transform);
        ((RectTransform)selection.transform).anchoredPosition = Vector2.zero;
    }

    public void myTagTrue()
    {
        myTag = true;
        material.SetColor("_Color", currentColor);
    }

    private void Blinking()
    {
        StartCoroutine(BlinkingRepeating());
    }

    private IEnumerator BlinkingRepeating()
    {
        // Each pulse lerps from startColor to reqColor, advancing progress by increment each
        // frame; at 0.04 that is about 25 frames.
        while (progress < 1f)
        {
            if(myTag)
            {
                Debug.Log("Khtam");
                StopCoroutine(HighLightPart());
                CancelInvoke("Blinking");
                StopCoroutine(BlinkingRepeating());
                material.SetColor("_Color", currentColor);
                yield break;
            }
            material.SetColor("_Color", Color.Lerp(startColor, reqColor, progress));
            progress += increment;
            yield return new WaitForEndOfFrame();
        }

        // Swaps the endpoints so the next pulse runs back the other way. It also restarts one step
        // in, because progress becomes increment rather than 0.
        Color temp = startColor;
        startColor = reqColor;
        reqColor = temp;
        progress = increment;
    }

    private IEnumerator HighLightPart()
    {
        Debug.Log(currentColor);
        // Each channel gets a band of about ±0.25 around the current value, held inside 0 to 1.
        // For example, r = 0.9 gives 1 to 0.5, r = 0.1 gives 0.5 to 0, and r = 0.5 gives 0.75 to
        // 0.25.
        if (currentColor.r + 0.25f > 1)
        {
            startColor.r = 1f;
            reqColor.r = 0.5f;
        }
        else if (currentColor.r - 0.25f < 0)
        {
            startColor.r = 0.5f;
            reqColor.r = 0.0f;
        }
        else
        {
            startColor.r = currentColor.r + 0.25f;
            reqColor.r = currentColor.r - 0.25f;
        }

        if (currentColor.b + 0.25f > 1)
        {
            startColor.b = 1f;
            reqColor.b = 0.5f;
        }
        else if (currentColor.b - 0.25f < 0)
        {
            startColor.b = 0.5f;
            reqColor.b = 0.0f;
        }
        else
        {
            startColor.b = currentColor.b + 0.25f;
            reqColor.b = currentColor.b - 0.25f;
        }

        if (currentColor.g + 0.25f > 1)
        {
            startColor.g = 1f;
            reqColor.g = 0.5f;
        }
        else if (currentColor.g - 0.25f < 0)
        {
            startColor.g = 0.5f;
            reqColor.g = 0.0f;
        }
        else
        {
            startColor.g = currentColor.g + 0.25f;
            reqColor.g = currentColor.g - 0.25f;
        }
        progress = 0f;
        increment = 0.04f;
        material = App.instance.GetActivePart().mat;
        yield return new WaitForEndOfFrame();
        // myTag is cleared only after a frame, then Blinking starts a new pulse every 0.3 seconds.
        myTag = false;
        App.instance.currentTMenu = this;
        InvokeRepeating("Blinking", 0f, 0.3f);
        // After three seconds the pulses stop and the material goes back to currentColor.
        yield return new WaitForSeconds(3);
        CancelInvoke("Blinking");
        StopCoroutine(BlinkingRepeating());
        myTag = true;
        material.SetColor("_Color", currentColor);
    }
    public void ButtonClicked()
    {
        SoundManager.EditTMenuClick();
        Select();
    }

    void Start()
    {
    }

    void Update()
    {
    }
}
