/*
 * Shows a user-picked photo as the background in a RawImage and hides the default background
 * objects while the photo is active. A path arrives either from the saved slot through OnStart or
 * from the picker event subscribed in Initialize. LoadImage reads the file through WWW into a
 * single reused texture. SetTexture then scales that texture to cover the screen, rotates it by
 * the stored orientation and activates it. RemoveImage undoes this and, when saving, clears the
 * stored path.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using ImageAndVideoPicker;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio
{
    public class AppPictureBackgroundControl : MonoBehaviour
    {
        private App app;
        public RawImage image;
        public List<Transform> bgObjects;
        private Texture2D texture;
        private byte[] imageData;
        /// <summary>
        /// True only between a successful load and RemoveImage; SetColor tweens only while it
        /// holds.
        /// </summary>
        private bool imageLoaded;
        public GameObject btnPicBackground;
        public GameObject btnSelection;
        public bool isActive;
        /// <summary>
        /// The colour SetTexture applies; until SetColor runs it is the default Color, whose alpha
        /// is zero.
        /// </summary>
        private Color color;

        public void Initialize()
        {
            // Picker results arrive through OnImageSelect.
            PickerEventListener.onImageSelect += OnImageSelect;
            ShowButton(false);
        }

        public void Activate(bool act)
        {
            isActive = act;
            SetSelection(act);
            image.gameObject.SetActive(act);

            for (int i = 0; i < bgObjects.Count; i++)
            {
                bgObjects[i].gameObject.SetActive(!act);
            }
        }

        public void OnStart(string imgPath, int imgOrientation)
        {
            if (!string.IsNullOrEmpty(imgPath))
            {
                StartCoroutine(LoadImage(imgPath, imgOrientation));
            }
            else
            {
                // An empty saved path clears the image and resets the saved fields.
                RemoveImage(true);
            }

            ShowButton(false);
        }

        private void OnImageSelect(string imgPath, ImageAndVideoPicker.ImageOrientation orientation)
        {
            Debug.LogFormat("ON IMAGE SELECT: {0}, {1}", imgPath, orientation);
            // The path is stored before loading, so a failed load still leaves the new path in the
            // save.
            App.CurrentSaveData.bgImg = imgPath;
            App.CurrentSaveData.bgImgOrientation = (int)orientation;

            if (!string.IsNullOrEmpty(imgPath))
            {
                StartCoroutine(LoadImage(imgPath, (int)orientation));
            }
        }

        private void OnImageLoad(string imgPath, Texture2D tex, ImageAndVideoPicker.ImageOrientation orientation)
        {
            Debug.LogFormat("ON IMAGE LOAD: {0}, {1}", imgPath, orientation);
            App.CurrentSaveData.bgImg = imgPath;
            App.CurrentSaveData.bgImgOrientation = (int)orientation;
            SetTexture(tex, (int)orientation);
        }

        private IEnumerator LoadImage(string path, int orientation)
        {
            if (!path.StartsWith("file://"))
            {
                path = "file://" + path;
            }

            Debug.LogFormat("Load image: {0}", path);

            WWW request = new WWW(path);
           	yield return request;

		    // On error nothing is shown and imageLoaded keeps its previous value.
		    if (string.IsNullOrEmpty(request.error))
		    {
                // Created once at 2x2 and reused; LoadImageIntoTexture resizes it to fit the
                // image.
                if (texture == null)
                {
                    texture = new Texture2D(2, 2);
                }

		        request.LoadImageIntoTexture(texture);
                texture.Apply();
                SetTexture(texture, orientation);
                imageLoaded = true;
		    }
            request.Dispose();
            request = null;
        }

        private void SetTexture(Texture2D tex, int orientation)
        {
            image.texture = tex;
            image.color = color;
            image.SetNativeSize();

            // SetNativeSize sizes the rect in texture pixels, and this scale makes the image cover
            // a 1536-wide box with the screen's aspect. On a 1080x1920 screen the box is 1536 x
            // 2730.7, so a 1000x1000 image gets max(1.536, 2.731) = 2.731.
            float targetSize = 1536.0f;
            float targetSizeY = targetSize * ((float)Screen.height / Screen.width);
            float targetSizeScale = Mathf.Max(targetSize / tex.width, targetSizeY / tex.height);
            image.transform.localScale = Vector2.one * targetSizeScale;

            ImageOrientation imgOrientation = (ImageOrientation)orientation;
            Vector3 rotation = Vector3.zero;

            // Orientations not listed keep zero rotation.
            switch (imgOrientation)
            {
                case ImageOrientation.LandscapeLeft:
                case ImageOrientation.PortraitUpsidedown:
                {
                    rotation = (Vector3.forward * -90.0f);
                    break;
                }

                case ImageOrientation.LandscapeRight:
                case ImageOrientation.Portrait:
                {
                    rotation = (Vector3.forward * 90.0f);
                    break;
                }
            }

            image.transform.rotation = Quaternion.Euler(rotation);
            Activate(true);
        }

        public void PickImage()
        {
           SoundManager.SfxButton();
           AndroidPicker.BrowseImage(false, Screen.width, Screen.height);
        }

        public void RemoveImage(bool save = true)
        {
            Activate(false);

            if (save)
            {
                App.CurrentSaveData.bgImg = string.Empty;
                App.CurrentSaveData.bgImgOrientation = 0;

                if (texture != null)
                {
                    // Shrinks the kept texture to 2x2 instead of destroying it, so LoadImage can
                    // reuse it.
                    texture.Resize(2, 2);
                    texture.Apply();
                }
            }

            imageLoaded = false;
        }

        public void ShowButton(bool show)
        {
            btnPicBackground.gameObject.SetActive(show);
            // The button moves to first sibling every time, whether it is shown or hidden.
            btnPicBackground.transform.SetAsFirstSibling();
        }

        public void SetSelection(bool selected)
        {
            btnSelection.SetActive(selected);
        }

        public void SetColor(Color c)
        {
            this.color = c;

            // Without a loaded image the colour is only stored, and the next SetTexture applies
            // it.
            if (imageLoaded)
            {
                DOTween.To(() => image.color, x => image.color = x, c, 0.3f);
            }
        }
    }
}
