/*
 * Marks a touch valid when a pointer press lands on this object, and clears it once no mouse
 * button or finger is down.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class GestureValidator : MonoBehaviour, IPointerDownHandler
{
	[SerializeField]
	private bool _validTouch;

	public bool ValidTouch {
		get {
			return _validTouch;
		}
	}

	private void Update(){
		if (!Input.GetMouseButton(0) && Input.touchCount == 0)
		{
			_validTouch = false;
		}
	}

	public void OnPointerDown(PointerEventData eventData){
		_validTouch = true;
	}
}
