/*
 * A tab entry showing a sprite, with a lock icon when that sprite's name ends in "_LOCK". A click
 * plays a sound and reports itself through OnClick, and SetSelection toggles its highlight.
 */
using Rallavio;
using UnityEngine;
using UnityEngine.UI;

public class TabItem : MonoBehaviour
{
    public System.Action<TabItem, bool, bool> OnClick;

    [SerializeField] private Image image;
    [SerializeField] private Image selection;
    [SerializeField] private Image imgLock;

    public void Init(Sprite spr)
    {
        image.sprite = spr;
        imgLock.gameObject.SetActive(spr.name.EndsWith("_LOCK"));
    }

    public string GetName()
    {
        // Returns the full sprite name, including any "_LOCK" suffix.
        return image.sprite.name;
    }

    public void ClickButton()
    {
        
    }
    
    public void ButtonClicked()
    {
        // With no listener attached, a click plays no sound and does nothing.
        if (OnClick != null)
        {
            SoundManager.EditTabItemClick();
            OnClick(this, true, true);
        }
            
    }

    public void SetSelection(bool selected)
    {
        selection.gameObject.SetActive(selected);
    }
}
