/*
 * Swaps the image between sprites[0] and sprites[1] every second in a coroutine started in Start.
 * OnDestroy clears alive to end the loop. The sprites array needs at least two entries.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class BlinkButton : MonoBehaviour {

    [SerializeField]
    private Sprite[] sprites;

    [SerializeField]
    private Image image;

    bool alive = true;

    internal void OnDestroy()
    {
        alive = false;
    }

    IEnumerator Blink()
    {
        while (alive)
        {
            image.sprite = sprites[0];

            yield return new WaitForSeconds(1f);

            image.sprite = sprites[1];

            yield return new WaitForSeconds(1f);
        }
    }

    void Start()
    {
        StartCoroutine(Blink());
    }

    void Update () 
    {
	
	}
}
