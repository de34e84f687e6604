/*
 * Puts the StringTable text for this GameObject's name into a Text, and refreshes it on Awake,
 * OnEnable and Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class AutoTranslate : MonoBehaviour
{

    public Text textComponent;

    // Use this for initialization
    void Start()
    {
        UpdateText();
    }

    void Awake()
    {
        UpdateText();
    }

    void OnEnable()
    {
        UpdateText();
    }

    private void UpdateText()
    {
        if (textComponent == null)
        {
            textComponent = GetComponent<Text>();
        }
        // The marker is removed anywhere in the name, so an object named "_dyn_Title" looks up the
        // key "Title".
        var key = this.gameObject.name.Replace("_dyn_", string.Empty);
        textComponent.text = StringTable.GetText(key);
    }
}
