/*
 * Consent screen that keeps Continue hidden until three answers are in: age confirmation, ad
 * consent sent to AdinCube, and the Unity Analytics opt-out state read from DataPrivacy. Button
 * clicks come in through OnClickButton and each answer handler sets its flag and rechecks
 * Continue. Reviewing analytics opens a privacy URL in the browser, and when the app regains focus
 * the opt-out status is fetched again. Show slides the container and lock cover, and closing runs
 * the queued close callbacks.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Analytics;
using UnityEngine.UI;

namespace Rallavio.UI.DataConsent
{
	public class DataConsentPanel : MonoBehaviour
	{
		private static DataConsentPanel _instance;

		[SerializeField] private Image imgLockScreen;
		[SerializeField] private Image imgLockButtons;
		[SerializeField] private RectTransform rtContainer;
		[SerializeField] private DataConsentButton btnAge;
		[SerializeField] private DataConsentButton btnAdsYes;
		[SerializeField] private DataConsentButton btnAdsNo;
		[SerializeField] private DataConsentButton btnUnityReview;
		[SerializeField] private DataConsentButton btnUnityEnabled;
		[SerializeField] private DataConsentButton btnUnityDisabled;
		[SerializeField] private DataConsentButton btnContinue;
		[SerializeField] private GameObject questionAge;
		[SerializeField] private GameObject questionAdinCube;
		[SerializeField] private GameObject questionUnity;


		private bool ageConfirmed;
		private bool adincubeAnswered;
		private bool unityAnswered;
		private bool urlOpened;
		private System.Action closeCallback;

		public static DataConsentPanel Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<DataConsentPanel>();
				}
				return _instance;
			}
		}
		/// <summary>
		/// Stored in PlayerPrefs as 1 or 0 and saved immediately, so the value survives an app
		/// restart.
		/// </summary>
		public static bool Displayed
		{
			get => PlayerPrefs.GetInt("DataConsentDisplayed", 0) == 1;
			set
			{
				PlayerPrefs.SetInt("DataConsentDisplayed", value ? 1 : 0);
				PlayerPrefs.Save();
			}
		}

		public void Setup()
		{
			Debug.LogFormat("##############################################################");

			// this elminates the flickering of the UI, since Instance is a little delayed
			_instance = this;

			// Setup buttons
			btnAge.Setup(this);
			btnAdsYes.Setup(this);
			btnAdsNo.Setup(this);
			btnUnityReview.Setup(this);
			btnUnityEnabled.Setup(this, true);
			btnUnityDisabled.Setup(this, true);
			btnContinue.Setup(this);

			//SHOW ONLY UNITY ANALYTICS CONSENT FOR KID'S APP
			if (Settings.IsKidsApp)
			{
				//HIDE OPTION FOR ADINCUBE (MARKETING AUDIENCE) FORM
				questionAdinCube.SetActive(false);
				
				//INIT CONSENT FORM VARS FOR ADINCUBE AS ANSWERED
				OnAnswerAdincube(true);
			}
			// Show(false, false) runs the fade callback at once; the button lock then covers the
			// answers until the age is confirmed.
			Show(false, false);
			ShowLockButtons(true, false);
			OnAnswerUnity();
		}

		public void Show(
			bool show = true, bool animate = true, System.Action onClose = null)
		{
			// Callbacks accumulate across calls and all run once on the next close, after which
			// the list is cleared.
			closeCallback += onClose;
			// Killing running tweens keeps a slide or fade from an earlier call from finishing
			// after this one.
			rtContainer.DOKill();
			imgLockScreen.DOKill();

			// The panel stays active during the animation, and its final active state is applied
			// in the completion callback.
			gameObject.SetActive(true);
			Debug.LogFormat($"DataConsentPanel :: Show() {rtContainer.localPosition}");

			TweenCallback callbackFade = new TweenCallback(() =>
			{
				gameObject.SetActive(show);

				// recalculate button positions again
				List<DataConsentButton> buttons = new List<DataConsentButton>()
				{
					btnAge,
					btnAdsYes,
					btnAdsNo,
					btnUnityReview,
					btnUnityEnabled,
					btnUnityDisabled,
					btnContinue,
				};
				buttons.ForEach(btn => btn.AdjustPosition());

				// callback, when the panel closes
				if(!show && closeCallback != null)
				{
					closeCallback();
					closeCallback = null;
				}
				else if(ageConfirmed)
				{
					OnConfirmAge(); // enable buttons after last opt-out
				}
			});

			// Shown means anchored y 0 with the cover at alpha 0.375 over 0.5 s; hidden means y
			// 2048 and alpha 0 over 0.3 s.
			float endY = show ? 0 : 2048.0f;
			float coverAlpha = show ? 0.375f : 0.0f;
			float showDuration = show ? 0.5f : 0.3f;
			if (animate)
			{
				imgLockScreen.DOFade(coverAlpha, 0.3f);
				rtContainer.
					DOAnchorPosY(endY, showDuration)
					.SetEase(show ? Ease.OutQuad : Ease.InQuad)
					.OnComplete(callbackFade);
			}
			else
			{
				Vector3 pos = rtContainer.anchoredPosition;
				pos.y = endY;
				rtContainer.anchoredPosition = pos;

				Color c = imgLockScreen.color;
				c.a = coverAlpha;
				imgLockScreen.color = c;

				callbackFade();
			}
		}

		private void ShowLockButtons(bool show, bool animate=true)
		{
			Debug.LogFormat($"DataConsentPanel :: ShowLockButtons() " +
			                $"Show: {show}, Animate: {animate}");
			RectTransform rt = imgLockButtons.rectTransform;
			Vector2 size = rt.sizeDelta;
			// A height of 945 covers the buttons and 0 uncovers them.
			size.y = show ? 945 : 0;

			imgLockButtons.gameObject.SetActive(true); // always active, for OnComplete Tweening Callback

			if(animate && imgLockButtons.gameObject.activeInHierarchy)
			{
				rt.DOSizeDelta(size, 0.3f);
			}
			else
			{
				rt.sizeDelta = size;
			}
		}


		// ========================================================================= //
		// Events
		// ========================================================================= //

		public void OnClickButton(DataConsentButton btn)
		{
			Debug.LogFormat("DataConsentPanel :: OnClickButton() -> {0}, Visible: {1}",
				btn.name, btn.visible);
			// The age button has an effect only once, because ageConfirmed is never reset in this
			// class.
			if(btn == btnAge && !ageConfirmed)
			{
				OnConfirmAge();
			}
			else if(btn == btnAdsYes)
			{
				OnAnswerAdincube(true);
				// The panel records the answer locally before reporting consent to AdinCube.
				AdinCube.UserConsent.Ask();
				AdinCube.UserConsent.SetAccepted();
			}
			else if(btn == btnAdsNo)
			{
				OnAnswerAdincube(false);
				AdinCube.UserConsent.SetDeclined();
			}
			else if(btn == btnUnityReview ||
					btn == btnUnityEnabled ||
					btn == btnUnityDisabled)
			{
				// All three analytics buttons do the same thing: fetch the privacy page and open
				// it, or log a warning on failure.
				DataPrivacy.FetchPrivacyUrl(OpenUrl, OnFailure);
			}
			else if(btn == btnContinue && btn.visible)
			{
				Show(false);
			}
		}

		// Adincube's UserConsent Callbacks
		void OnEnable()
		{
			// ADINCUBE
			// Recording events reported by the UserConsent feature.
			AdinCubeUserConsentEventManager.OnAccepted += OnAccepted;
			// Subscriptions are paired with OnDisable so a disabled panel gets no consent events.
			AdinCubeUserConsentEventManager.OnDeclined += OnDeclined;
		}

		void OnDisable(){
			AdinCubeUserConsentEventManager.OnAccepted -= OnAccepted;
			AdinCubeUserConsentEventManager.OnDeclined -= OnDeclined;
		}
		void OnAccepted(){
			OnAnswerAdincube(true);
		}
		void OnDeclined(){
			OnAnswerAdincube(false);
		}

		private void OpenUrl(string url)
		{
			Debug.LogFormat("DataConsentPanel :: OpenUrl() -> {0}", url);
			urlOpened = true;
			Application.OpenURL(url);
		}

		private void OnFailure(string reason)
		{
			urlOpened = false;
			Debug.LogWarningFormat("DataConsentPanel :: OnFailure() -> Failed to get data privacy url: {0}",
				reason);
		}

		void OnApplicationFocus(bool hasFocus)
		{
			Debug.LogFormat("DataConsentPanel :: OnApplicationFocus() -> Failed to get data privacy url: " +
			                "Has Focus: {0}, Opened URL: {1}", hasFocus, urlOpened);
			// urlOpened is cleared before refreshing, so later focus changes do not fetch again
			// until another URL is opened.
			if(hasFocus && urlOpened)
			{
				urlOpened = false;
				OnAnswerUnity();
			}
		}

		private void OnConfirmAge()
		{
			btnAge.Show(true);
			ageConfirmed = true;
			CheckBtnContinue();
			ShowLockButtons(false);
		}

		private void OnAnswerAdincube(bool adsEnabled)
		{
			btnAdsYes.Show(adsEnabled);
			btnAdsNo.Show(!adsEnabled);
			adincubeAnswered = true;
			CheckBtnContinue();
		}

		private void OnAnswerUnity()
		{
			// Asynchronous: unityAnswered and the two button states change only when DataPrivacy
			// calls back.
			DataPrivacy.FetchOptOutStatus(optedOut =>
			{
				btnUnityEnabled.Show(!optedOut);
				btnUnityDisabled.Show(optedOut);
				unityAnswered = true;
				CheckBtnContinue();
			});
		}

		private void CheckBtnContinue()
		{
			// Continue appears only after all three flags are set and never hides again, because
			// no flag is ever cleared.
			btnContinue.Show(ageConfirmed && adincubeAnswered && unityAnswered);
		}

	}

}
