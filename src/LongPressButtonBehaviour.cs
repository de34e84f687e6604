/*
 * Fires callback once on a click, or repeatedly while the pointer stays pressed on the element, in
 * which case the release fires no click.
 * Pointer down sets the pressed and over flags, and enter and exit toggle the over flag only while
 * pressed. Update counts both timers while both flags hold, and polls raw input to clear the flags
 * on release, which also zeroes the timers.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class LongPressButtonBehaviour : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler
{
	[SerializeField] private float FIRST_CLICK_INTERVAL = 1.00f;
	[SerializeField] private float REPEAT_INTERVAL = 0.2f;

	[SerializeField] private float firstClickTimer;
	[SerializeField] private float repeatClickTimer;

	bool IsMouseDown {
		get { return _pressed; }
		set {
			_pressed = value;
			// Zeroing on release makes each new press wait the full first interval again.
			if (!_pressed) {
				firstClickTimer = 0;
				repeatClickTimer = 0;
			}
		}
	}
	bool IsMouseOver {
		get { return _over; }
		set {
			_over = value;
		}
	}

	[SerializeField] private bool _pressed;
	[SerializeField] private bool _over;
	private bool repeated;
	public UnityEvent callback;

	// Use this for initialization
	void Start ()
	{
		IsMouseDown = false;
		IsMouseOver = false;
	}
	
	// Update is called once per frame
	void Update ()
	{
		if (IsMouseDown && IsMouseOver)
		{
			// Update timers
			firstClickTimer += Time.deltaTime;
			repeatClickTimer += Time.deltaTime;

			// With the defaults, both timers start together, so the first repeat comes at about
			// 1.0 s and later ones every 0.2 s after that.
			if (firstClickTimer >= FIRST_CLICK_INTERVAL && repeatClickTimer >= REPEAT_INTERVAL)
			{
				repeatClickTimer = 0f;
				repeated = true;
				callback.Invoke();
			}
		}

		// Additional Check for mouse/fingertip up // works even when faster than Time.deltaTime
		if (!Input.GetMouseButton (0) && Input.touchCount == 0) {
			if(IsMouseDown || IsMouseOver ) {
				IsMouseDown = IsMouseOver = false;
			}
		}
	}

	public void OnPointerClick(PointerEventData ped)
	{
		if (!repeated)
		{
			callback.Invoke();
		}
	}

	public void OnPointerEnter(PointerEventData ped)
	{
		// The over flag is tracked only during a press, so hovering alone never starts repeats.
		if (IsMouseDown)
		{
			IsMouseOver = true;
		}
	}

	public void OnPointerExit(PointerEventData ped)
	{
		if (IsMouseDown)
		{
			IsMouseOver = false;
		}
	}

	public void OnPointerDown(PointerEventData ped)
	{
		IsMouseDown = true;
		IsMouseOver = true;
		repeated = false;
	}
}
