/*
 * Drives a floating slider that appears over a ColorButton and mirrors a separate color slider.
 * ShowOn anchors it on the button, records where the touch started and the color slider's value,
 * and fades it in. Update then turns horizontal finger movement into whole-step slider changes.
 * OnUpdateValue copies changes back to the color slider. A countdown hides it after a period with
 * no interaction, and every show or hide runs as an alpha tween over all child graphics.
 */
using UnityEngine;
using UnityEngine.UI;
using Rallavio;
using DG.Tweening;
using System.Collections.Generic;

public class ColorButtonSlider : MonoBehaviour
{
	/// <summary>
	/// Cached child graphics that the fade tween recolors; filled lazily through ListGraphics.
	/// </summary>
	List<MaskableGraphic> listGraphics;

	/// <summary>
	/// Negative means not computed yet; Thresshold fills it on first read.
	/// </summary>
	private float thresshold = -1;
	private static ColorButtonSlider instance;
	ColorButton currentButton;

	bool startedPressed;
	float startedPosX, startValue;

	Tweener anim;

	[SerializeField] bool visible;
	[SerializeField] float alpha;
	[SerializeField] float hideTime;
	[SerializeField] Slider colorSlider;
	[SerializeField] Slider thisSlider;
	[SerializeField] Image[] imgBackgroundList;

	bool updateColorSlider = true;

	/// <summary>
	/// In the editor this reads the left mouse button; on a device, any active touch counts as a
	/// press.
	/// </summary>
	bool IsPressed
	{
		get
		{
			return Application.isEditor ? Input.GetMouseButton(0) : Input.touchCount > 0;
		}
	}

	/// <summary>
	/// While nothing is pressed this returns startedPosX, so the drag delta in Update comes out as
	/// zero.
	/// </summary>
	float InputPosX
	{
		get
		{
			if (IsPressed)
				return Application.isEditor ? Input.mousePosition.x : Input.GetTouch(0).position.x;
			else
				return startedPosX;
		}
	}

	/// <summary>
	/// Pixels of horizontal drag per slider step, scaled by screen width and cached. For example,
	/// at Screen.width 1536 it is 373 / 9 ≈ 41.4.
	/// </summary>
	float Thresshold
	{
		get
		{
			if (thresshold < 0)
			{
				float size = 373;
				float aspect = Screen.width / 1536f;
				thresshold = size * aspect / 9f;
				Debug.LogFormat("### THRESSHOLD: {0}", thresshold);
			}
			return thresshold;
		}
	}

	List<MaskableGraphic> ListGraphics
	{
		get
		{
			// The list is collected again whenever it is empty, not only when it is null.
			if (listGraphics == null || listGraphics.Count == 0)
				listGraphics = new List<MaskableGraphic>(gameObject.GetComponentsInChildren<MaskableGraphic>());
			return listGraphics;
		}
	}

	public static ColorButtonSlider Instance
	{
		get
		{
			// Falls back to a scene search when Start has not yet stored the instance.
			if (instance == null)
				instance = FindObjectOfType<ColorButtonSlider>();
			return instance;
		}
	}

	private void Start()
	{
		instance = this;
		// Starts hidden, which also runs the fade that deactivates the object.
		Hide();
	}

	internal void ShowOn(ColorButton colorButton)
	{
		if (!Settings.ShowFloatingSlider) return;

		// Calling ShowOn again for the button already shown does nothing, so the drag start point
		// is not reset mid-gesture.
		if (colorButton != currentButton)
		{
			RectTransform rect = transform as RectTransform;
			rect.anchoredPosition = ((RectTransform)colorButton.transform).anchoredPosition;
			currentButton = colorButton;

			startedPressed = true;
			// The start X and start value are the base that Update measures the drag against.
			startedPosX = InputPosX;
			startValue = colorSlider.value;
			Debug.LogFormat("ShowOn {0} --> Start X: {1}", colorButton.name, startedPosX);

			if (BuildConfig.Instance.liveUpdateFSColor)
				UpdateColor(currentButton.GetColor());
			else
				UpdateColor(currentButton.GetDefaultColor());

			// Syncs this slider to the color slider before showing it, so the first frame shows
			// the right value.
			UpdateValue();
			Show();
		}
	}

	internal void HideFrom(ColorButton clickedButton)
	{
		// Hides only when a different button is clicked; clicking the current button leaves the
		// slider up.
		if (currentButton != clickedButton)
		{
			currentButton = null;
			Hide();
		}
	}

	void Show()
	{
		visible = true;
		ResetHideTime();
		gameObject.SetActive(true);
		DoFade(true, BuildConfig.Instance.animShowDurationFS);
	}

	void Hide()
	{
		visible = false;
		currentButton = null;
		// OnHide runs only when the fade completes, so the object stays active until it is fully
		// transparent.
		DoFade(false, BuildConfig.Instance.animHideDurationFS, OnHide);
	}

	void OnHide()
	{
		gameObject.SetActive(false);
	}

	void DoFade(bool show, float time, TweenCallback callback = null)
	{
		// Stops any running fade first and snaps alpha to the start value (0 to show, 1 to hide),
		// so the two tweens never fight over alpha.
		KillAnim();
		alpha = show ? 0 : 1;
		UpdateAlpha();
		anim = DOTween.To(delegate () { return alpha; }, delegate (float x) { alpha = x; }, show ? 1 : 0, time)
			.OnUpdate(UpdateAlpha)
			.OnComplete(callback);
	}

	void UpdateAlpha()
	{
		for (int i = 0; i < ListGraphics.Count; i++)
		{
			Color c = ListGraphics[i].color;
			c.a = alpha;
			ListGraphics[i].color = c;
		}
	}

	void KillAnim()
	{
		if (anim != null)
		{
			anim.Kill();
			anim = null;
		}
	}

	void UpdateColor(Color c)
	{
		// Background images are only tinted while a button is attached; after Hide clears
		// currentButton, calls are ignored.
		if (currentButton != null)
		{
			foreach (var img in imgBackgroundList)
				img.color = c;
		}
	}

	public void UpdateValue()
	{
		// Clears the flag while copying so that OnUpdateValue, if it runs during the copy, does
		// not write the same value back into colorSlider.
		updateColorSlider = false;

		thisSlider.value = colorSlider.value;

		updateColorSlider = true;
	}

	public void AddValue(float val)
	{
		// Adds a relative step clamped to the slider range, and assigns only on a real change.
		val = Mathf.Clamp(thisSlider.value + val, thisSlider.minValue, thisSlider.maxValue);
		if (!thisSlider.value.Equals(val))
			thisSlider.value = val;
	}

	void SetValue(float val)
	{
		// Rounds to a whole step before clamping, so the drag moves the slider in integer steps.
		val = Mathf.Round(val);
		val = Mathf.Clamp(val, thisSlider.minValue, thisSlider.maxValue);
		if (!val.Equals(thisSlider.value))
			thisSlider.value = val;
	}

	public void OnUpdateValue()
	{
		if (updateColorSlider)
		{
			colorSlider.value = thisSlider.value;
			// Reads the button's color a moment later through LateUpdateColor instead of at once.
			Invoke("LateUpdateColor", 0.01f);
		}
	}

	internal void LateUpdateColor()
	{
		if (currentButton != null && BuildConfig.Instance.liveUpdateFSColor)
		{
			UpdateColor(currentButton.GetColor());
			ResetHideTime();
		}
	}

	internal void Update()
	{
		// startedPressed stays true only until the finger that began in ShowOn is lifted; later
		// touches do not drive the slider.
		if (startedPressed)
		{
			if (IsPressed)
			{
				ResetHideTime();
				// Calculate
				float delta = startedPosX - InputPosX;
				// Worked example: threshold 41.4, start value 4, finger moved 83 px right gives a
				// delta of -83, and 4 + 83 / 41.4 ≈ 6.0 rounds to 6.
				SetValue(startValue - delta / Thresshold);
			}
			else
				startedPressed = false;
		}

		if (visible)
		{
			// Counts down only while visible; ResetHideTime refills the timer during drags and
			// color updates.
			hideTime -= Time.deltaTime;
			if (hideTime <= 0 && visible)
				Hide();
		}
	}

	internal void ResetHideTime(ColorButton button = null)
	{
		// With no argument the timer always resets; with a button it resets only when that button
		// is the current one.
		if (button == null || (button != null && button.Equals(currentButton)))
		{
			hideTime = BuildConfig.Instance.timeToHideFS;
		}
	}
}
