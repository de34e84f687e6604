/*
 * Fills a Text with the string-table entry keyed by its GameObject's name. It refreshes on Awake,
 * Start and every OnEnable, and falls back to the Text on the same object when none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class LocalTranslator : MonoBehaviour
{
    public Text textComponent;

    internal void Start()
    {
        this.UpdateText();
    }

    internal void Awake()
    {
        this.UpdateText();
    }

    internal void OnEnable()
    {
        this.UpdateText();
    }

    private void UpdateText()
    {
        if (this.textComponent == null)
        {
            this.textComponent = base.GetComponent<Text>();
        }
        string key = gameObject.name;
        
        this.textComponent.text = StringTable.GetText(key);
    }
}
