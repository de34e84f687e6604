/*
 * A single grid cell for either a portfolio entry or an online upload. Initialize stores the data,
 * hides the info panels, paints the labels, and schedules the image load for a moment later.
 * LoadImage leaves the image transparent and the info panel scaled to zero, so FadeIn has to
 * follow to reveal both. A click opens the full-screen view, or a model list for category cells.
 * The grid uses CompareData, SetUploadData and RemoveUploadData to find and update cells after
 * uploads and deletes. Dispose returns the sprite's texture to the ImageLoader pool.
 */
using System;
using System.Collections;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Rallavio.UI.Gallery
{
	public class GalleryViewItem : MonoBehaviour
    {
		[SerializeField] RectTransform infoItemsContainer;
		[SerializeField] RectTransform infoItemsPublic;
		[SerializeField] RectTransform infoItemsPrivate;
		[SerializeField] RectTransform txtNameContainer;
		[SerializeField] Text txtModelName;
		[SerializeField] Image image;
		/// <summary>
		/// The sprite that was loaded. A click passes it to the full-screen view, and Dispose hands
		/// it back to ImageLoader.
		/// </summary>
		[SerializeField] Sprite sprite;

		[Header("Icon Like")]
		[SerializeField] Text txtLikes;
		[SerializeField] Image imgLike;
		[SerializeField] Sprite sptLikeOn;
		[SerializeField] Sprite sptLikeOff;
		
		[Header("Icon Download")]
		[SerializeField] Text txtDownloads;
		[SerializeField] Image imgDownload;
		[SerializeField] Sprite sptDownloadOn;
		[SerializeField] Sprite sptDownloadOff;

		GalleryView galleryView;

		GalleryView.ItemViewMode viewMode;
		PortifolioData galleryData;
		UploadData uploadData;
		StoreItem storeItem;

		/// <summary>
		/// Stored so that LoadImg, which runs later, can pass it on to LoadImage.
		/// </summary>
		Action callback;
		public void Initialize(GalleryView galleryView, PortifolioData galleryData, UploadData uploadData, StoreItem storeItem, GalleryView.ItemViewMode viewMode, Action callback)
		{
			gameObject.SetActive(true);

			this.callback = callback;

			this.viewMode = viewMode;
			this.galleryData = galleryData;
			this.uploadData = uploadData;
			this.storeItem = storeItem;

			this.galleryView = galleryView;

			infoItemsContainer.gameObject.SetActive(false);

			infoItemsPublic.gameObject.SetActive(false);
			infoItemsPrivate.gameObject.SetActive(false);

			UpdateDisplay();

			// Invoke looks LoadImg up by its string name after 0.01 s, so renaming that method
			// would silently stop images from loading.
			Invoke("LoadImg", 0.01f);
		}

		/// <summary>
		/// Portfolio cells load the local image path. Every other mode loads the first entry of
		/// uploadData.Images, so those cells need an upload with at least one image. The GameObject
		/// name becomes the mode plus an id, for example "ONLINE_MODEL - 42".
		/// </summary>
		void LoadImg()
		{
			if (this.viewMode == GalleryView.ItemViewMode.MY_PORTIFOLIO)
			{
				StartCoroutine(LoadImage(galleryData.imagePathWWW, callback));
                name = $"{viewMode} - {galleryData.id}";
			}
            else 
            {
                StartCoroutine(LoadImage(WebServices.GetGalleryPath(uploadData.Images[0]), callback));
                name = $"{viewMode} - {uploadData.UploadId}";
            }
		}

		/// <summary>
		/// Category cells show the store item's name instead of counters. Other uploaded cells show
		/// counters, on/off icons, and either the public or the private panel. A cell without
		/// upload data shows the private panel.
		/// </summary>
		public void UpdateDisplay()
		{
			if (uploadData != null)
			{
				if (viewMode == GalleryView.ItemViewMode.ONLINE_CATEGORY)
				{
					txtModelName.text = storeItem.iapItemData.name;
					
                    txtNameContainer.gameObject.SetActive(true);

                    if (infoItemsPublic != null) infoItemsPublic.gameObject.SetActive(false);
					if (infoItemsPrivate != null) infoItemsPrivate.gameObject.SetActive(false);
				}
				else
				{
					txtLikes.text = uploadData.Likes.ToString();
					txtDownloads.text = uploadData.Downloads.ToString();
					imgLike.sprite = uploadData.Liked == 1 ? sptLikeOn : sptLikeOff;
					imgDownload.sprite = uploadData.Downloaded == 1 ? sptDownloadOn : sptDownloadOff;
					var isPublic = uploadData.GalleryStatus == "Público";

					if (infoItemsPublic != null) infoItemsPublic.gameObject.SetActive(isPublic);
					if (infoItemsPrivate != null) infoItemsPrivate.gameObject.SetActive(!isPublic);
					if (txtNameContainer != null) txtNameContainer.gameObject.SetActive(false);
				}
            }
			else
			{
				if (infoItemsPrivate != null) infoItemsPrivate.gameObject.SetActive(true);
				if (infoItemsPublic != null) infoItemsPublic.gameObject.SetActive(false);
				if (txtNameContainer != null) txtNameContainer.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Download the specified image: Based on: https://unity3d.com/es/learn/tutorials/topics/graphics/working-textures-unity
		/// </summary>
		/// <param name="path">Image path or URL.</param>
		/// <param name="callback">Called once the image is loaded.</param>
		internal IEnumerator LoadImage(string path, Action callback)
		{
			// Falls back to an Image component on this object when none is assigned.
			if (image == null)
			{
				image = GetComponent<Image>();
			}
			image.enabled = false;
			infoItemsContainer.localScale = Vector3.zero;

			// The sprite is applied with alpha 0, so it stays invisible until FadeIn raises the
			// alpha.
			Action<Sprite> imgCallback = (spt) => {
                sprite = spt;
                image.sprite = sprite;
				var alphaColor = Color.white;
                alphaColor.a = 0;
				image.color = alphaColor;
            };
            yield return StartCoroutine(ImageLoader.Instance.LoadImageCoroutine(path, imgCallback));
			image.enabled = true;

			if (callback != null)
			{
				callback();
			}
		}

		/// <summary>
		/// Fades the image to full alpha over 0.5 s after the delay, then shows the info panel and
		/// scales it from zero to full size over 0.2 s. The delay lets the caller stagger cells one
		/// after another.
		/// </summary>
		public void FadeIn(float delay = 0)
		{
			image.DOFade(1, 0.5f).SetDelay(delay).SetEase(Ease.InOutQuad).
				OnComplete(delegate{
					infoItemsContainer.gameObject.SetActive(true);
					infoItemsContainer.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutQuad);
				});
		}

		public void OnClick()
		{
			SoundManager.SfxButton();

			switch (viewMode)
			{
				case GalleryView.ItemViewMode.MY_PORTIFOLIO :
				case GalleryView.ItemViewMode.ONLINE_MODEL :
				case GalleryView.ItemViewMode.ONLINE_USER_LIST :

					galleryView.ShowItemFullscreen(sprite, viewMode, galleryData, uploadData);
					
                    break;

				case GalleryView.ItemViewMode.ONLINE_CATEGORY :
					galleryView.LoadModelList(uploadData, true);
					break;
			}
		}

		internal void Dispose()
		{
			ImageLoader.Instance.UnloadImage(sprite);
		}

        /// <summary>
        /// Returns false when either side is null, so a cell with no portfolio entry never matches.
        /// </summary>
        public bool CompareData(PortifolioData data)
        {
            if (data != null && galleryData != null)
            {
                return data.Equals(galleryData);
            }
            else
                return false;
        }

        /// <summary>
        /// Compares by UploadId, so a separate copy of the same upload still matches.
        /// </summary>
        public bool CompareData(UploadData data)
        {
            if (data != null && uploadData != null)
			{
                return data.UploadId.Equals(uploadData.UploadId);
            }
            else 
				return false;
        }

        /// <summary>
        /// Compares with Equals rather than UploadId. Clearing the data repaints the cell as
        /// private.
        /// </summary>
        internal void RemoveUploadData(UploadData uData)
        {
            if (uploadData != null && uploadData.Equals(uData))
            {
                uploadData = null;
                UpdateDisplay();
            }
		}

        /// <summary>
        /// Only the cell holding the given portfolio entry takes the upload, and galleryData must
        /// be non-null when this is called.
        /// </summary>
        internal void SetUploadData(PortifolioData gData, UploadData uData)
        {
			if (galleryData.Equals(gData))
			{
				uploadData = uData;
				UpdateDisplay();
			}
		}
    }
}
