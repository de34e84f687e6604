/*
 * Shows or hides this button's selection image.
 */
using Rallavio;
using UnityEngine;
using UnityEngine.UI;

public class TMenuEffectButton : MonoBehaviour
{
    [SerializeField] private Image selection;

    public void SetSelection(bool selected)
    {
        selection.gameObject.SetActive(selected);
    }
}
