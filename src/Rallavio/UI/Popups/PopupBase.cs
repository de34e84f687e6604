/*
 * Base popup that fades its own Image and every child graphic through one shared alpha value.
 * Initialize must run first: it gathers the child graphics and sets alpha to 0. Show tweens alpha
 * with DOTween, calls UpdateAlpha on each step and calls OnShow at the end. OnShow sets the active
 * state, runs showCallback once, and destroys a hidden popup when autoDestroy is set. Ready is
 * true only at full alpha, and ClickClose does nothing until then.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

namespace Rallavio.UI.Popups
{
	public class PopupBase : MonoBehaviour
	{
		// --------------------------------------------------------------------------------------------------------------------
		public const float FADE_TIME = 0.5f;
        
        // --------------------------------------------------------------------------------------------------------------------
		protected Action showCallback;
		
		// --------------------------------------------------------------------------------------------------------------------
		protected PopupManager popupManager;
		protected App app;

		// --------------------------------------------------------------------------------------------------------------------
		protected Image image;
		protected float alpha;
		protected bool show;
		protected bool autoDestroy;
		
		// --------------------------------------------------------------------------------------------------------------------
		[SerializeField]
		protected List<MaskableGraphic> popupContent;
		
		// --------------------------------------------------------------------------------------------------------------------
		public int Index {
			get;
			protected set;
		}

        /// <summary>
        /// A reused white color whose alpha alone changes, so the Image is tinted white at the
        /// current alpha.
        /// </summary>
        protected Color alphaColor = Color.white;

        [SerializeField]
        private bool ready;

        public bool Ready {
			get {
				// Also copies the result into the serialized field, where it can be seen in the
				// inspector.
				ready = alpha >= 1;
				return ready;
			}
		}

		public virtual void Initialize(PopupManager popupManager, int index) {
			this.popupManager = popupManager;
			Index = index;
			
			image = GetComponent<Image>();
			// The snapshot is taken once, so graphics added later are not faded; it includes this
			// object's own Image.
			popupContent = new List<MaskableGraphic>(gameObject.GetComponentsInChildren<MaskableGraphic>());
			
			// Hide initially
			alpha = 0f;
			UpdateAlpha();
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		public void SetupApp(App app) {
			this.app = app;
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected virtual void UpdateAlpha() {
			alphaColor.a = alpha;
			if (image != null) {
				image.color = alphaColor;
			}
			
			ApplyContentAlpha(alpha);
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected void ApplyContentAlpha(float a) {
			Color c;
			foreach (MaskableGraphic mg in popupContent) {
				// Null entries, such as destroyed graphics, are skipped.
				if (mg != null) {
					c = mg.color;
					c.a = a;
					mg.color = c;
				}
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		public virtual void Show(bool show, bool autoDestroy) {
			Show(show, autoDestroy, 0);
		}

		public virtual void Show(bool show, bool autoDestroy, float delay) {
			this.show = show;
			this.autoDestroy = autoDestroy;

			float to = show ? 1 : 0;
			// When alpha is already at the target there is no tween, so OnShow runs at once, still
			// setting the active state and possibly destroying the popup.
			if (!alpha.Equals(to)) {
				// Activated first so a fade-out is visible while it runs.
				gameObject.SetActive(true);
				// The delay also postpones OnStart, so the popup sound plays when the fade
				// actually begins.
				DOTween.To(() => alpha, x => alpha = x, to, FADE_TIME)
					.OnStart(OnStartShow).OnUpdate(UpdateAlpha).OnComplete(OnShow).SetDelay(delay);
			} else {
				OnShow();
			}
		}

		// --------------------------------------------------------------------------------------------------------------------
		protected virtual void OnStartShow() {
			SoundManager.PopupFade();
		}
		
		protected virtual void OnShow() {
			if (gameObject != null) {
				gameObject.SetActive(show);
				if (showCallback != null) {
					showCallback();
					// Cleared after the call so each callback fires only once.
					showCallback = null;
				}
				
				if (!show && autoDestroy) {
					Destroy(gameObject);
				}
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		public virtual void ClickClose() {
			// Clicks during a fade are ignored because Ready needs an alpha of at least 1.
			if (!Ready) {
				return;
			}
			
			SoundManager.PopupCancelClick();
			
			popupManager.CloseCurrentPopup();
		}
	}
}
