/*
 * Shows a loading bar that fills in discrete steps taken from fillStages and swaps to its finished
 * sprites once the last step is reached. SetFill may be called before Start; the value waits in
 * startFill and Start replays it after setting Instance. Start also runs the settings, string
 * table, data privacy, consent panel and gems panel setup, so those depend on this object
 * starting. Disable fades both images and then deactivates the object.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Analytics;
using Rallavio;
using Rallavio.UI.DataConsent;
using static Rallavio.BuildConfig;
using Rallavio.UI.IAP;

public class LoadingLogo : MonoBehaviour {

	public static LoadingLogo Instance {
		get;
		private set;
	}

	public Sprite spriteFill;
	public Sprite spriteFillDone;
	public Sprite spriteForeground;
	public Sprite spriteForegroundDone;
	public Image imgForeground;
	public Image imgFill;
	public GameObject Splash;
	public Text txtState;
	public DataConsentPanel consentPanel;
	public PurchaseGemsPanel purchaseGemsPanel;

	public float[] fillStages;

	public float ca;
	public float cb;
	public float h;

	int currentStage = -1;

	/// <summary>
	/// -1 means no fill arrived before Start.
	/// </summary>
	private static float startFill = -1f;

	public static void SetFill(float fill) {
		if (Instance != null) {
			Instance.DoFill(fill);
		}
		else {
			startFill = fill;
		}
	}

	public static void SetState(string stringTableKey = "") {
	}

	public static void Disable() {
		Instance.FadeOut();
	}

	// Use this for initialization
	internal void Start () {
        Settings.UpdateSettings();
		StringTable.Initialize();
		Instance = this;
		currentStage = -1;
		imgFill.fillAmount = 0;
		// Hidden until the first DoFill reactivates it.
		gameObject.SetActive(false);
		if (startFill > -1f) {
			Instance.DoFill(startFill);
		}
		imgForeground.color = imgFill.color = Color.white;
		SetState(string.Empty);

		txtState.text = string.Format("version {0}", AppConfig.VersionName);

		DataPrivacy.Initialize();
		consentPanel.Setup();

		purchaseGemsPanel.Init();
	}

	private void DoFill(float fill) {
		gameObject.SetActive(true);
		// Example: with 5 stages, fill 0.6 gives floor(4 × 0.6) = 2, and fill 1 gives the last
		// index 4, so fill must stay within 0 to 1.
		int newStage = Mathf.FloorToInt((fillStages.Length - 1) * fill);
		if (currentStage != newStage) {
			currentStage = newStage;
			// KillAll stops every DOTween tween, so an older fill tween cannot complete after the
			// new stage starts.
			DOTween.KillAll();
			imgFill.DOFillAmount(fillStages[currentStage], 0.1f).SetEase(Ease.OutQuint).OnComplete(OnAnimationComplete);
		}
	}

	private void OnAnimationComplete() {
		if (currentStage == fillStages.Length - 1) {
			Invoke("UpdateSprites", 0.5f);
		}
	}

	private void UpdateSprites() {
		float fadeTime = 0.3f;
		Color originalColor = Color.white;
		originalColor.a = 0f;
		imgFill.color = originalColor;
		imgFill.sprite = spriteFillDone;
		imgFill.DOFade(1f, fadeTime).SetEase(Ease.OutQuad);

		imgForeground.sprite = spriteForegroundDone;

		SoundManager.SfxLoadingComplete();
	}

	private void FadeOut() {
		imgFill.DOFade(0, 0.2f);
		imgForeground.DOFade(0, 0.2f).OnComplete(DisableGameObject);
	}

	private void DisableGameObject() {
		gameObject.SetActive(false);
	}
}
