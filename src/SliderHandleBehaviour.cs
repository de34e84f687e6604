/*
 * Any pointer press on this handle calls the app's AutoToggleOff.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SliderHandleBehaviour : MonoBehaviour, IPointerDownHandler {
	public Rallavio.App app;

    public void OnPointerDown(PointerEventData eventData) {
        app.AutoToggleOff ();
    }
}
