/*
 * Displays one store item as a tile with a single status indicator and fade animations. Initialize
 * supplies the screen and image, and must run before Setup because Setup calls UpdateDisplay,
 * which reads iapScreen. Setup binds the StoreItem, subscribes to its download progress and
 * completion events, and fades the tile in; child graphics fade through FadeSprites when the image
 * tween starts. Progress events switch the tag to DOWNLOADING. Completion rebuilds the display
 * and, on success, presses the screen's play button two seconds later. Unload, which Destroy also
 * reaches, detaches the download handlers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Rallavio.UI.Gems;

namespace Rallavio.UI.IAP
{
	public class IAPSlot : MonoBehaviour
	{
		// --------------------------------------------------------------------------------------------------------------------
		public const float FADE_IN_TIME = 0.4f;
		/// <summary>
		/// Both times drive the main image tween and also the child fades started from its OnStart,
		/// so the two finish together.
		/// </summary>
		public const float FADE_OUT_TIME = 0.2f;
		
		// --------------------------------------------------------------------------------------------------------------------
		public enum Tag
		{
			/// <summary>
			/// SetTag activates at most one indicator per tag; NONE matches none of them, so
			/// setting it hides them all.
			/// </summary>
			NONE,
			DOWNLOADABLE,
			DOWNLOADING,
			PREVIEW,
			PLAY_WITH_ADS,
			NEW,
			UNLOCKED,
			OFFLINE
		}
		
		public StoreItem storeItem;
		
		// --------------------------------------------------------------------------------------------------------------------
		public event Action<IAPSlot> ClickEditCallback;
		public event Action<IAPSlot> ClickBuyCallback;

		// --------------------------------------------------------------------------------------------------------------------
		[SerializeField]
		protected Image image;

		[SerializeField]
		protected Text txtDownloadPogress;

		[SerializeField]
		protected Text txtReleaseDate;

		[SerializeField]
		protected RectTransform sptComingSoon;

		[SerializeField]
		protected RectTransform sptDownload;

		[SerializeField]
		protected RectTransform sptPlayWithAds;

		[SerializeField]
		protected RectTransform sptNew;

		[SerializeField]
		protected RectTransform sptPreview;

		[SerializeField]
		protected RectTransform sptUnlocked;

		[SerializeField]
		protected RectTransform sptOffline;

		[SerializeField]
		protected Material grayMaterial;
		// --------------------------------------------------------------------------------------------------------------------
		[SerializeField]
		private IAPFeatureSlot iapFeatureDesignerMode;

		public IAPItemButton btnPlay;
        // --------------------------------------------------------------------------------------------------------------------
        protected IAPScreen iapScreen;
		protected bool initialized;
		/// <summary>
		/// Starts at NONE, so a first SetTag(NONE) is a no-op and the indicators keep their scene
		/// state until another tag is set.
		/// </summary>
		protected Tag currentTag = Tag.NONE;
		protected bool hasBeenBought;

		// --------------------------------------------------------------------------------------------------------------------
		private Color colorNormal = new Color(1, 1, 1, 1);
		private Color colorGrayscale = new Color(1, 1, 1, 0.7f);
		// --------------------------------------------------------------------------------------------------------------------

		internal void Initialize(IAPScreen screen) {
            // Falls back to the Image on this object when none was assigned in the inspector.
            if (image == null)
            {
                image = GetComponent<Image>();
            }
            iapScreen = screen;
		}

		private void Start() {
		}

		public virtual void OnClick() {
			ClickEditCallback(this);
		}

		private void afterAds() {
			ClickEditCallback(this);
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected virtual void OnPurchaseResult(bool success) {
			UpdateDisplay();
		}
		
		// Update the item's UI to display the appropriate text/graphics about purchase and mode.
		internal virtual void UpdateDisplay() {
			// Resetting to NONE first hides any previous indicator, so the tag chosen below is
			// applied even if it equals the old one.
			SetTag(Tag.NONE);
			initialized = true;
			
			txtDownloadPogress.gameObject.SetActive(false);
			// storeItem must be set before this runs; every path below reads it.
			image.sprite = iapScreen.GetIAPSprite(storeItem.iapItemData.iconImage);
			
			// Show "COMING SOON" panel if the object has not been released.
			if (sptComingSoon != null) {
				sptComingSoon.gameObject.SetActive(!storeItem.iapItemData.Released);
			}
			
			if (txtReleaseDate != null) {
				DateTime releaseDate = storeItem.iapItemData.ReleaseDate;
				// Day and month are padded to two digits and the year is not, so day 5 of month 3
				// shows as 05/03 followed by the year.
				txtReleaseDate.text = string.Format("{0}/{1}/{2}", releaseDate.Day.ToString("00"), releaseDate.Month.ToString("00"), releaseDate.Year);
			}
			
            // Counts as bought with a receipt, as a default item or through a purchased bundle.
            hasBeenBought = storeItem.HasReceipt || storeItem.iapItemData.IsDefault || storeItem.iapItemData.BelongsToAPurchasedBundle;
			
            if (storeItem.IsBundle) {
                // For bundles this replaces the result above: bought means BundleWillEnableModels
                // returns false for its serial.
                hasBeenBought = !IAPManager.Instance.BundleWillEnableModels(storeItem.modelSerial);
            }

            bool hasPurchasedWithGems = GemsManager.Instance.HasPurchased(storeItem);
			
			// Default tags
			if (storeItem.HasFiles) {
				SetTag(Tag.PLAY_WITH_ADS);
			}
			else {
				SetTag(Tag.DOWNLOADABLE);
			}
			
			// Override tags
			if (storeItem.iapItemData.IsNew) {
				SetTag(Tag.NEW);
			}
			else if (storeItem.HasPreviewFiles) {
				SetTag(Tag.PREVIEW);
			}
			
			EnableColor(hasPurchasedWithGems || storeItem.HasPreviewFiles);
			
			if (!storeItem.iapItemData.Available) {
				DebugText(string.Format("# ITEM DISABLED: <b>{0}</b>", storeItem.modelSerial));
			}
		}
		
		private void SetTagDownLoadable() {
			SetTag(Tag.DOWNLOADABLE);
			Debug.Log("My download");
		}
		private void SetTagOffline() {
			SetTag(Tag.OFFLINE);
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		// Enable/disable the color of the image.
		protected void EnableColor(bool colored) {
			DebugText(string.Format("# ITEM COLORED: <b>{0}</b> - {1}", storeItem.modelSerial, colored));
			if (colored) {
				image.material = null;
				image.color = colorNormal;
			}
			else {
				image.material = null;
				image.color = colorNormal;
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected void EnableColor2(bool colored) {
			DebugText(string.Format("# ITEM COLORED: <b>{0}</b> - {1}", storeItem.modelSerial, colored));
        }
		
		// --------------------------------------------------------------------------------------------------------------------
		// Bind the slot to a store item and fade it in.
		internal virtual void Setup(StoreItem si, float delay = 0) {
			
			this.storeItem = si;
			gameObject.name = si.iapItemData.name;
						
			// Register StoreItem events
			if (storeItem != null) {
				// These handlers stay attached until Unload removes them.
				storeItem.CallbackDownloadProgress += UpdateProgress;
				storeItem.CallbackDownloadComplete += OnFinishDownload;
				UpdateDisplay();
			}

			// Fade in animation
			image.DOFade(1, FADE_IN_TIME)
				.SetDelay(delay + 0.05f)
				.OnStart(OnStartFadeIn).OnUpdate(UpdateImageAlpha).SetEase(Ease.OutQuad);
		}

		protected void UpdateImageAlpha() {
		}

		protected void UpdateProgress(float progress) {
			if (txtDownloadPogress != null) {
				SetTag(Tag.DOWNLOADING);
				// SetTag skips repeated tags, so this check keeps the text visible on every
				// progress call regardless of what SetTag did.
				if (!txtDownloadPogress.gameObject.activeSelf) {
					txtDownloadPogress.gameObject.SetActive(true);
				}
				// The percent format scales by 100 and pads to two digits: 0.456 shows as 46% and
				// 0.05 as 05%.
				txtDownloadPogress.text = progress.ToString("00%");
			}
		}
		

		protected void OnFinishDownload(bool success) {
            Debug.Log("Jordan K:  " + success);
			UpdateDisplay();   
            // Invoke looks the method up by name, so renaming delayCall stops the automatic play
            // without any compile error.
            if (success) Invoke("delayCall", 2);
        }

        private void delayCall()
        {
            // Uses the screen's play button, not this slot's btnPlay field.
            iapScreen.btnPlay.myClick();
        }



        // --------------------------------------------------------------------------------------------------------------------
        // Fade out and execute OnComplete function, if any.
        public virtual void FadeOut(float delay, bool autoDestory, Action onComplete = null) {
			image.DOFade(0, FADE_OUT_TIME).SetDelay(delay)
				.OnStart(OnStartFadeOut).OnUpdate(UpdateImageAlpha)
				.OnComplete(
					() => {
						// The callback runs before the optional Destroy, while the slot still
						// exists.
						if (onComplete != null) onComplete();
						if (autoDestory) Destroy(gameObject);
					}
				);
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected void OnStartFadeOut() {
			FadeSprites(0f, FADE_OUT_TIME);
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		protected void OnStartFadeIn() {
			FadeSprites(1f, FADE_IN_TIME);
		}
		
		protected virtual  void FadeSprites(float alpha, float time) {
			// GetComponentsInChildren includes this object's own graphics, which is why the main
			// image is skipped below: it has its own tween.
			MaskableGraphic[] images = GetComponentsInChildren<MaskableGraphic>();
			for (int i = 0; i < images.Length; i++) {
				if (images[i].Equals(image)) {
					continue;
				}
				
				images[i].DOFade(alpha, time);
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		internal void Destroy() {
			// Only detaches events; the GameObject itself is not destroyed here.
			Unload();
		}
		
		internal void Unload() {
			if (storeItem != null) {
				storeItem.CallbackDownloadProgress -= UpdateProgress;
				storeItem.CallbackDownloadComplete -= OnFinishDownload;
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		public void SetTag(Tag tag) {
			// A repeated tag is ignored, so the log and the indicator updates run only on a
			// change.
			if (currentTag != tag) {
				DebugText(string.Format("SET TAG: {0} - {1}", storeItem.modelSerial, tag));
				currentTag = tag;
				
				// Each indicator is active only for its own tag; missing references are skipped.
				if (sptNew != null) sptNew.gameObject.SetActive(tag == Tag.NEW);
				if (sptPreview != null) sptPreview.gameObject.SetActive(tag == Tag.PREVIEW);
				if (sptDownload != null) sptDownload.gameObject.SetActive(tag == Tag.DOWNLOADABLE);
				if (sptUnlocked != null) sptUnlocked.gameObject.SetActive(tag == Tag.UNLOCKED);
				if (sptOffline != null) sptOffline.gameObject.SetActive(tag == Tag.OFFLINE);
                if (txtDownloadPogress != null) txtDownloadPogress.gameObject.SetActive(tag == Tag.DOWNLOADING);
				if (sptPlayWithAds != null) sptPlayWithAds.gameObject.SetActive(tag == Tag.PLAY_WITH_ADS);
				
			}
		}
		
		// --------------------------------------------------------------------------------------------------------------------
		private void DebugText(string text) {
			if (!CheckName("Wolf") && !CheckName("Drag") && CheckName("Floo")) {
			}
		}
		
		public bool CheckName(string name) {
			// Case-sensitive substring match on the model serial.
			return storeItem.modelSerial.Contains(name);
		}
	}
}
