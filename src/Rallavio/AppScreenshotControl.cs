/*
 * Captures the editor view as still images, a transparent or opaque screenshot, a slot thumbnail
 * or a short forward-and-back GIF, writes them to disk and hands the file path to the share
 * control or the gallery upload. Each capture runs as a coroutine that hides UI objects, waits for
 * end of frame, reads the screen into a texture, then restores what it hid. The share entry points
 * set app.shareControl.shareMediaPath before asking it to share, and TakeScreenshot is the common
 * step for the opaque and thumbnail captures. Saving a slot chains into a gallery share prompt
 * whose branches end in app.Exit once their callbacks run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using Rallavio.Ads;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio
{
    public class AppScreenshotControl : MonoBehaviour
    {
        /// <summary>
        /// Only SMALL changes the capture: TakeScreenshot halves the resolution for it, while LARGE
        /// and THUMBNAIL read the screen at its current size.
        /// </summary>
        public enum CaptureMode
        {
            LARGE,
            SMALL,
            THUMBNAIL
        };

        [SerializeField]
        internal Camera cameraModel;
        [SerializeField]
        internal Camera cameraUI;
        [SerializeField]
        internal Camera cameraTutorial;

        /// <summary>
        /// Static, so the mode used by ScreenshotWithBackground is shared by every instance of this
        /// component.
        /// </summary>
        public static CaptureMode screenshotMode = CaptureMode.LARGE;

        public App app;
        public Text fpsText;
        public List<Image> gifBlackFrames;
        /// <summary>
        /// Raised for the whole of SaveGIFCoroutine and lowered only at its end.
        /// </summary>
        [HideInInspector]
        public bool generatingAnim;
        /// <summary>
        /// Set by SaveSlotImage to the slot's .jpg path and stored in the save data as the slot
        /// image.
        /// </summary>
        [SerializeField]
        internal string thumbnailPath;
        
        /// <summary>
        /// Reused by every TakeScreenshot call: created at 0x0 on first use, resized to the screen
        /// for a capture, and shrunk back to 0x0 afterwards.
        /// </summary>
        private Texture2D scTexture;
        private bool takingScreenshot;
        /// <summary>
        /// Fifteen capture textures kept between GIF runs; SaveGIFCoroutine fills indices 0 to 14
        /// and resizes entries that already exist.
        /// </summary>
        private Texture2D[] gifTexArray;
        /// <summary>
        /// The loading popup currently open, replaced or cleared by ShowPopupLoading.
        /// </summary>
        private PopupLoading popupLoading;

        public void Initialize()
        {
        }

        public void SaveTransparentScreenshot()
        {
            StartCoroutine(CaptureTransparentScreenshot());
        }

        /// <summary>
        /// Writes a full-screen PNG with the background layers hidden and the cameras in
        /// transparent order, then shares it after the loading popup's delay.
        /// </summary>
        private IEnumerator CaptureTransparentScreenshot()
        {
            ChangeBackgroundMode(true);
            // wait popup close
            yield return new WaitForSeconds(.5f);

            // INFO getState, disable the react-to-bounds canvas components
            var bgOverlayState = DisableGameObject(app.backgroundOverlay.gameObject);
            var bgOverlay2State = DisableGameObject(app.backgroundOverlay2.gameObject);
            var bgBloomState = DisableGameObject(app.backgroundBloom.gameObject);
            var bgColorState = DisableGameObject(app.backgroundColor.gameObject);
            var bgFrameState = DisableGameObject(app.backgroundFrame.gameObject);
            var capPanelState = DisableGameObject(app.capturePanel.gameObject);
            var savePanelState = DisableGameObject(app.savePanel.gameObject);
            // The preview button, FPS text and popup manager are hidden without keeping their
            // state, and are switched back on unconditionally below.
            DisableGameObject(app.previewButton.gameObject);
            DisableGameObject(fpsText.gameObject);
            DisableGameObject(PopupManager.Instance.gameObject);

            // The path is set before capture because ShareMedia(null) later reads it from the
            // share control instead of taking it as an argument.
            app.shareControl.shareMediaPath = GetGalleryFilePath() + ".png";
            // ReadPixels reads the current render target, so it waits until this frame has
            // finished rendering with the hidden objects gone.
            yield return new WaitForEndOfFrame();
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);
            // Read screen contents into the texture
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);

            SoundManager.CaptureScreenshot();

            // The texture is encoded straight after ReadPixels without Apply, since encoding works
            // from the CPU-side copy, and is destroyed right after.
            File.WriteAllBytes(app.shareControl.shareMediaPath, tex.EncodeToPNG());
            Destroy(tex);
            yield return new WaitForEndOfFrame();

            // INFO restore state of the react-to-bounds canvas components
            app.backgroundOverlay.gameObject.SetActive(bgOverlayState);
            app.backgroundOverlay2.gameObject.SetActive(bgOverlay2State);
            app.backgroundBloom.gameObject.SetActive(bgBloomState);
            app.backgroundColor.gameObject.SetActive(bgColorState);
            app.backgroundFrame.gameObject.SetActive(bgFrameState);
            app.capturePanel.gameObject.SetActive(capPanelState);
            app.savePanel.gameObject.SetActive(savePanelState);
            app.previewButton.gameObject.SetActive(true);
            fpsText.gameObject.SetActive(true);
            PopupManager.Instance.gameObject.SetActive(true);

            // ShowPopupLoading returns one second, and the coroutine waits that long before
            // sharing.
            var animTime = ShowPopupLoading();
            yield return new WaitForSeconds(animTime);


            app.shareControl.ShareMedia(null);

            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Hides the object and returns whether it was active itself beforehand, so the caller can
        /// restore exactly that state with SetActive.
        /// </summary>
        private bool DisableGameObject(GameObject go)
        {
            var state = go.activeSelf; go.SetActive(false); return state;
        }

        /// <summary>
        /// Turns an absolute save path into a per-platform form: unchanged in the editor and on
        /// platforms other than iOS and Android, and relative to the persistent data path on iOS
        /// and for non-gallery Android paths. Cutting that prefix requires the path to start with
        /// FileUtils.PersistentDataPathFS.
        /// </summary>
        private string GetCaptureScreenshotPath(string savePath)
        {
            if (Application.isEditor)
            {
                return savePath;
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                return savePath.Substring(FileUtils.PersistentDataPathFS.Length);
            }

            if (Application.platform == RuntimePlatform.Android)
            {
                // searh for a gallery based path
                if (savePath.Contains("/Pictures"))
                {
                    // Everything before the first "/Pictures" is dropped, so
                    // "/root/x/Pictures/Rallavio/a.png" becomes
                    // "../../../../Pictures/Rallavio/a.png".
                    var tmpPath = savePath.Substring(savePath.IndexOf("/Pictures"));
                    Debug.Log(tmpPath);
                    return "../../../../" + tmpPath;
                }

                // retorn default path
                return savePath.Substring(FileUtils.PersistentDataPathFS.Length);
            }

            Debug.LogFormat("#CAPTURE SCREENSHOT PATH: <b>{0}</b>", savePath);
            return savePath;
        }

        /// <summary>
        /// Ignores clicks while a previous one is still inside its 1.1 second window.
        /// </summary>
        public void ScreenshotFromTMenuClick()
        {
            if (takingScreenshot)
                return;

            StartCoroutine(ScreenshotFromTMenu());

        }

        /// <summary>
        /// Holds the takingScreenshot flag for 1.1 seconds after triggering the preview; that
        /// window is the whole debounce, and nothing is captured here.
        /// </summary>
        private IEnumerator ScreenshotFromTMenu()
        {
            takingScreenshot = true;
            app.PreviewClick();
            yield return new WaitForSeconds(1.1f);
            takingScreenshot = false;
        }

        public void ScreenshotWithBackground()
        {
            StartCoroutine(ScreenshotWithBackgroundCoroutine());
        }

        /// <summary>
        /// Puts the cameras in opaque order, hides the save, capture and preview controls, saves
        /// through TakeScreenshot with transparentBg false so the bytes are JPEG at quality 100,
        /// then restores the controls and shares the file.
        /// </summary>
        IEnumerator ScreenshotWithBackgroundCoroutine()
        {
            //change this cameraTransparent to false, make cube has background
            ChangeBackgroundMode(false);
            // wait popup close
            yield return new WaitForSeconds(.5f);

            var savePanelState = DisableGameObject(app.savePanel.gameObject);
            var capPanelState = DisableGameObject(app.capturePanel.gameObject);
            var prevButtonState = DisableGameObject(app.previewButton.gameObject);
            DisableGameObject(fpsText.gameObject);
            // One frame lets the hidden controls drop out of rendering before TakeScreenshot waits
            // its own frames.
            yield return new WaitForEndOfFrame();
            app.shareControl.shareMediaPath = GetGalleryFilePath() + ".png";
            string captureScreenshotPath = app.shareControl.shareMediaPath;
            // Yielding the Coroutine handle resumes this coroutine only after TakeScreenshot has
            // written the file and restored the resolution.
            var screenshotCoroutine = StartCoroutine(TakeScreenshot(screenshotMode, false, captureScreenshotPath, false));
            yield return screenshotCoroutine;

            app.savePanel.gameObject.SetActive(savePanelState);
            app.capturePanel.gameObject.SetActive(capPanelState);
            app.previewButton.gameObject.SetActive(prevButtonState);
            fpsText.gameObject.SetActive(true);
            
            var animTime = ShowPopupLoading();
            yield return new WaitForSeconds(animTime);

            // ShareMedia reads the path from shareMediaPath set above; the second argument is only
            // handed back to OnShareMedia afterwards.
            app.shareControl.ShareMedia(OnShareMedia, captureScreenshotPath);
            
            yield return new WaitForEndOfFrame();
        }

        private void OnShareMedia(string path)
        {
        }

		/// <summary>
		/// Writes one screen capture to capturePath and returns only after the file size has
		/// stopped changing and the resolution has been restored.
		/// </summary>
		internal IEnumerator TakeScreenshot(CaptureMode captureMode, bool crop, string capturePath, bool transparentBg = true)
        {
            var originalWid = Screen.width;
            var originalHei = Screen.height;

            if (captureMode == CaptureMode.SMALL)
            {
                // Example: a 1080x1920 screen is captured at 540x960 and set back by the restore
                // at the end.
                Screen.SetResolution(Screen.width / 2, Screen.height / 2, true);
            }

            // apply full path
            string absoluteFilePath = capturePath;
            // Paths starting with the model name or "/Pictures/Rallavio/" are treated as relative
            // and prefixed with the persistent data path; any other path is used as given.
            if (capturePath.StartsWith(App.itemData.model) || capturePath.StartsWith("/Pictures/Rallavio/"))
            {
                absoluteFilePath = FileUtils.PersistentDataPathFS + capturePath;
            }
            // delete if path already exists
            if (File.Exists(absoluteFilePath))
            {
                // An existing file is removed first so the size check below only ever sees the new
                // file.
                File.Delete(absoluteFilePath);
            }

            // Two end-of-frame waits give the resolution change and any UI the caller toggled a
            // full frame to render before pixels are read.
            yield return new WaitForEndOfFrame();

            yield return new WaitForEndOfFrame();

            Debug.LogFormat("### TAKE SCREENSHOT <b>({0} x {1})</b>, MODE: <b>{2}</b>, \nPATH: <b>{3}</b>\nABSOLUTE:<b>{4}</b>", Screen.width, Screen.height, captureMode, capturePath, absoluteFilePath);

            if (scTexture == null)
            {
                scTexture = new Texture2D(0, 0, TextureFormat.RGBA32, false);
            }

            // Screen size is read again here, so a SMALL capture uses the reduced size once it has
            // taken effect.
            scTexture.Resize(Screen.width, Screen.height);
            scTexture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            yield return new WaitForEndOfFrame();
            // PNG keeps the alpha channel read from the screen; the JPEG branch drops it.
            if (transparentBg)
            {
                File.WriteAllBytes(absoluteFilePath, scTexture.EncodeToPNG());
            }
            else
            {
                File.WriteAllBytes(absoluteFilePath, scTexture.EncodeToJPG(100));
            }


            SoundManager.CaptureScreenshot();

            // The loop ends only after six consecutive frames in which the file exists and its
            // length equals the last recorded value; any change resets the count to 0. Example:
            // the first read records the length and resets to 0, then six equal reads raise the
            // count to 6 and exit. Frames where the file is missing leave the count unchanged.
            var fi = new FileInfo(absoluteFilePath);
            var length = 0L;
            var fileUpdatedCount = 0;
            while (fileUpdatedCount <= 5)
            {
                yield return new WaitForEndOfFrame();
                if (fi.Exists)
                {
                    if (length != fi.Length)
                    {
                        length = fi.Length;
                        fileUpdatedCount = 0;
                    }
                    else
                    {
                        fileUpdatedCount++;
                    }
                }
            }

            // Restores the size read at entry and shrinks the shared texture so its screen-sized
            // buffer is not held between captures.
            Screen.SetResolution(originalWid, originalHei, true);
            scTexture.Resize(0, 0);
        }

		/// <summary>
		/// Both modes keep the draw order model, then UI, then tutorial (lower depth renders
		/// first); transparent mode shifts all three one step lower, to -1, 0 and 1 instead of 0, 1
		/// and 2.
		/// </summary>
		internal void ChangeBackgroundMode(bool isTransparent)
		{
			cameraModel.depth = isTransparent ? -1 : 0;
			cameraUI.depth = isTransparent ? 0 : 1;
			cameraTutorial.depth = isTransparent ? 1 : 2;
		}

        /// <summary>
        /// Creates the per-model folder under the persistent data path if needed and returns the
        /// current save slot index inside it, without extension; for model "car" and slot 2 that is
        /// the folder path plus "car/2".
        /// </summary>
        private string GetThumbnailFilePath()
        {
            var fileName = App.itemData.model + "/";
            var pathFS = FileUtils.PersistentDataPathFS + fileName;
            if (!Directory.Exists(pathFS))
            {
                Directory.CreateDirectory(pathFS);
            }

            return pathFS + App.currentSaveSlotIndex.ToString();
        }

        /// <summary>
        /// Returns a new extensionless gallery path made of the model name, a dash and
        /// Utils.GetStringTimeStamp(); callers append .png or .gif.
        /// </summary>
        private string GetGalleryFilePath()
        {
            FileUtils.CheckGalleryDirectory();

            return FileUtils.GalleryPathFS + App.itemData.model + "-" + Utils.GetStringTimeStamp();
        }

        #region GIF

        public void SaveGIF()
        {
            StartCoroutine(SaveGIFCoroutine());
        }

		/// <summary>
		/// Fades every GIF black frame to fully opaque or fully clear over 0.3 seconds, or sets the
		/// alpha at once when animate is false, and returns the duration used (0 when not animated)
		/// so a caller can wait for it.
		/// </summary>
		internal float ShowHideBlackFrame(bool show, bool animate = true)
		{
			var time = animate ? .3f : 0;
			var fadeTo = show ? 1f : 0f;
			for (int i = 0; i < gifBlackFrames.Count; i++)
			{
				var frame = gifBlackFrames[i];
				if (animate)
				{
					frame.DOFade(fadeTo, time);
				}
				else
				{
					var temp = frame.color;
					temp.a = fadeTo;
					frame.color = temp;
				}
			}

			return time;
		}

        /// <summary>
        /// Records 15 frames at a quarter of the screen resolution while stepping app.currentFrame
        /// down from 14, then encodes them as a forward-then-backward GIF, shares it and brings the
        /// hidden controls back.
        /// </summary>
        IEnumerator SaveGIFCoroutine()
        {
            ChangeBackgroundMode(false);
            generatingAnim = true;
            app.previewButton.gameObject.SetActive(false);
            app.capturePanel.gameObject.SetActive(false);
            fpsText.gameObject.SetActive(false);
            yield return new WaitForEndOfFrame();

            var originalWidth = Screen.width;
            var originalHeight = Screen.height;
            // Example: 1080x1920 becomes 270x480. diffW and diffH stay 0, so each texture matches
            // the read rectangle exactly.
            var screenWidth = Screen.width / 4;
            var screenHeight = Screen.height / 4;
            var diffW = 0;
            var diffH = 0;

            Screen.SetResolution(screenWidth, screenHeight, true);
            var screenRect = new Rect(0, 0, screenWidth, screenHeight);
            Debug.LogFormat("SAVE GIF >> RECT: {0} >> GIF SIZE: <b>({1}, {2})</b> ", screenRect, screenWidth - diffW, screenHeight - diffH);

            // count runs from 14 down to 0, giving 15 passes that fill indices 0 to 14 of
            // gifTexArray.
            var count = 14;
            var texIndex = 0;

            app.currentFrame = 14;

            if (gifTexArray == null)
            {
                gifTexArray = new Texture2D[15];
            }

            while (count >= 0)
            {
                // Captures are spaced at least 0.2 seconds and five rendered frames apart.
                yield return new WaitForSeconds(.2f);
                for (int i = 0; i < 5; i++)
                {
                    yield return new WaitForEndOfFrame();
                }

                // Entries from an earlier run are resized to the new size instead of being
                // allocated again.
                if (gifTexArray[texIndex] == null)
                {
                    gifTexArray[texIndex] = new Texture2D(screenWidth - diffW, screenHeight - diffH, FileUtils.GetScreenshotTextureFormat(), false);
                }
                else
                {
                    gifTexArray[texIndex].Resize(screenWidth - diffW, screenHeight - diffH);
                }

                var tex = gifTexArray[texIndex];
                tex.ReadPixels(screenRect, diffW / 2, diffH / 2);
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 6;
                tex.Apply();

                texIndex++;
                --count;
                // Capture index i is taken while app.currentFrame is 14 - i; the counter stops at
                // 0 on the last pass.
                if(app.currentFrame > 0)
                {
                    --app.currentFrame;
                }
            }

            yield return new WaitForEndOfFrame();
            // Full resolution comes back before the popup opens; the captured textures keep their
            // quarter size.
            Screen.SetResolution(originalWidth, originalHeight, true);
            yield return new WaitForEndOfFrame();

            ShowPopupLoading();
            // Encoding waits, polling every 0.05 seconds, until the popup opened by
            // ShowPopupLoading reports Ready.
            while (popupLoading == null || !popupLoading.Ready)
            {
                yield return new WaitForSeconds(0.05f);
            }

            GifHelper.GifEncoder encoder = new GifHelper.GifEncoder();
            var animationPath = GetGalleryFilePath();
            if (System.IO.File.Exists(animationPath))
            {
                System.IO.File.Delete(animationPath);
            }
            // The encoder writes the GIF into this stream until Finish, under a fresh timestamped
            // name with .gif appended.
            var fs = new FileStream(animationPath + ".gif", FileMode.OpenOrCreate);
            encoder.Start(fs);
            int gifFramerate = 111;
            var time = Time.realtimeSinceStartup;

            // Index 0 is shrunk and left out of both passes, so the GIF plays indices 1 to 14
            // forward and then 14 back to 1, 28 frames in all.
            gifTexArray[0].Resize(2, 2);
            gifTexArray[0].Apply();
            for (int i = 1; i < gifTexArray.Length; i++)
            {
                encoder.AddFrame(gifTexArray[i], gifFramerate);
            }
            for (int i = gifTexArray.Length - 1; i >= 1; i--)
            {
                // The reverse pass yields around each frame, spreading the encoding across frames,
                // and frees each texture once its second copy is written.
                yield return new WaitForSeconds(.1f);
                encoder.AddFrame(gifTexArray[i], gifFramerate);
                yield return new WaitForEndOfFrame();
                Destroy(gifTexArray[i]);
                gifTexArray[i].Resize(2, 2);
                gifTexArray[i].Apply();
            }

            encoder.Finish();

            fs.Close();
            fs.Dispose();
            fs = null;

            Debug.LogFormat("GIF SAVED >> SAVE TIME: {0}s", (Time.realtimeSinceStartup - time).ToString("0.000"));
            // A one second pause comes before sharing; ShareMedia then closes the loading popup.
            yield return new WaitForSeconds(1f);

            app.shareControl.shareMediaPath = animationPath + ".gif";
            app.shareControl.ShareMedia(null);

            yield return new WaitForEndOfFrame();
            app.previewButton.gameObject.SetActive(true);
            app.capturePanel.gameObject.SetActive(true);
            fpsText.gameObject.SetActive(true);

            generatingAnim = false;
        }

        /// <summary>
        /// Closes any loading popup opened earlier, then opens a new one, or forgets it when show
        /// is false. The fixed return of one second is what callers wait before sharing.
        /// </summary>
        internal float ShowPopupLoading(bool show = true)
        {
            if(popupLoading != null)
                popupLoading.ClickClose();

            if (show)
            {
                popupLoading = PopupManager.Instance.ShowPopupLoading();
            }
            else
            {
                popupLoading = null;
            }

            return 1f;
        }


        /// <summary>
        /// Saves the current editor state into the active save slot, captures the screen with the
        /// background picture and, when the slot has one, again without it, builds the slot
        /// thumbnail from the first capture and then offers to share the result.
        /// </summary>
        public IEnumerator SaveSlotImage()
        {
            fpsText.gameObject.SetActive(false);
            app.savePanel.SetActive(false);
            GetComponent<PreviewPanel>().inputSlotName.gameObject.SetActive(false);
            yield return new WaitForEndOfFrame();
            thumbnailPath = GetThumbnailFilePath() + ".jpg";

            var baseImagePath = FileUtils.GalleryPathFS;
            if (!Directory.Exists(baseImagePath))
            {
                Directory.CreateDirectory(baseImagePath);
            }

            // Fixed file names in the gallery folder are cleared first, so after this run
            // slot_save_nobg.png exists only when the slot has a background image, which
            // SaveImageToGallery checks for.
            var baseImagePathNoBg = baseImagePath + "slot_save_nobg.png";
            baseImagePath = baseImagePath + "slot_save.png";
            if (File.Exists(baseImagePath))
            {
                File.Delete(baseImagePath);
            }
            if (File.Exists(baseImagePathNoBg))
            {
                File.Delete(baseImagePathNoBg);
            }

            // save user save slot
            SlotSaveData userSaveSlot = App.CurrentSaveData;
            userSaveSlot.image = thumbnailPath;
            userSaveSlot.slotName = GetComponent<PreviewPanel>().textSlotName.text;
            userSaveSlot.SetColor("Background", this.app.backgroundColor.color);
            userSaveSlot.SetSliderValue("Background", this.app.bgSliderValue);
            // Each part stores its colour, slider value and the position of its colour button in
            // app.colorButtonItems; IndexOf yields -1 for a button not in that list.
            foreach (var key in this.app.partsMap.Keys)
            {
                userSaveSlot.SetColor(key.name, this.app.partsMap[key].GetColor());
                userSaveSlot.SetButtonIndex(key.name, this.app.colorButtonItems.IndexOf(this.app.partsMap[key].ColorButton));
                userSaveSlot.SetSliderValue(key.name, this.app.partsMap[key].sliderValue);
            }
            // Slot data, including the thumbnail path, is saved before the screenshot files exist.
            this.app.SaveSlotsData();

            yield return new WaitForEndOfFrame();

            yield return StartCoroutine(TakeScreenshot(CaptureMode.THUMBNAIL, true, baseImagePath, false));

            if (!string.IsNullOrEmpty(userSaveSlot.bgImg))
            {
                app.picBackgroundControl.image.gameObject.SetActive(false);
                yield return new WaitForEndOfFrame();

                // The picture background is hidden for at least one frame so this second capture
                // shows the model without it.
                yield return StartCoroutine(TakeScreenshot(CaptureMode.THUMBNAIL, true, baseImagePathNoBg, false));
                app.picBackgroundControl.image.gameObject.SetActive(true);
            }

            yield return new WaitForEndOfFrame();
            // The thumbnail is made from the capture with background, passing a quarter of the
            // screen width as the target size.
            ImageHelper.ResizeImage(baseImagePath, Screen.width / 4, thumbnailPath);
            yield return new WaitForEndOfFrame();

            app.savePanel.SetActive(true);
            fpsText.gameObject.SetActive(true);
            GetComponent<PreviewPanel>().inputSlotName.gameObject.SetActive(true);
            Debug.LogFormat("SAVE IMAGE FINISHED >> {0}", thumbnailPath);

            //INCREASE GLOBAL EDIT COUNT
            Settings.IncreaseEditCount();

            // After a short pause the share prompt runs as its own coroutine, so this one ends
            // without waiting for it.
            yield return new WaitForSeconds(0.1f);
            StartCoroutine(ShowShareInGalleryPopup(baseImagePath));
        }

        /// <summary>
        /// Waits one frame at a time until PopupManager is no longer busy, then offers gallery
        /// sharing only with internet access and the "IAP" preference equal to 1; otherwise the app
        /// exits. The gems panel is shown on both branches.
        /// </summary>
        private IEnumerator ShowShareInGalleryPopup(string imgPath)
        {
            Debug.LogFormat("AppScreenshotControl : ShowShareInGalleryPopup :: Call -> {0}", imgPath);
            while (PopupManager.Instance.IsBusy)
            {
                Debug.Log("PopupManager Busy");
                yield return new WaitForEndOfFrame();
            }

            if (Utils.HasInternetAccess && PlayerPrefs.GetInt("IAP") == 1)
            {
                PopupManager.Instance.ShowPopupShareInGallery(OnConfirmShareToGallery, imgPath);
            }
            else
            {
                app.Exit();
            }

            UI.IAP.PurchaseGemsPanel.Instance.OnClickShow();
        }

        /// <summary>
        /// On a yes, an available portfolio slot saves directly, and no slot leads to the buy-slot
        /// popup, whose successful purchase calls back into this method to check again; a no exits.
        /// </summary>
        private void OnConfirmShareToGallery(bool share, string originalImagePath)
        {
            if (share)
            {
                if(ProfileManager.LocalUser.HasAvailablePortifolioSlots())
                {
                    SaveImageToGallery(originalImagePath);
                }
                else
                {
                    ShowPopupBuySlot(share, originalImagePath);
                }
            }
            else
            {
                app.Exit();
            }
        }

        private void SaveImageToGallery(string originalImagePath)
        {
            var originalPath = originalImagePath;
            // Example: ".../slot_save.png" maps to ".../slot_save_nobg.png", so the capture
            // without the picture background is used when SaveSlotImage made one.
            var noBgPath = originalImagePath.Replace(".png", "_nobg.png");
            if (File.Exists(noBgPath))
            {
                originalPath = noBgPath;
            }

            GalleryDatabase.CheckDirectories();
            var imgTimestamp = Utils.GetStringTimeStamp();
            var imgPath = GalleryDatabase.GetImagePathFS(imgTimestamp);
            var imgPathWWW = GalleryDatabase.GetImagePathWWW(imgTimestamp);
            // The image is resized to 600 into the gallery database path; only on success is a
            // record added with the serialized save data and uploaded. Both results of the upload
            // callback, and a failed resize, end in app.Exit.
            if (ImageHelper.ResizeImage(originalPath, 600, imgPath))
            {
                Debug.LogFormat("Image path: {0}", imgPath);
                var imageData = GalleryDatabase.AddImage(imgTimestamp, imgPath, imgPathWWW, App.itemData, JsonHelper.Serialize(App.CurrentSaveData));
                GalleryView.Instance.OnClickUpload(imageData, (success, data) =>
                {
                    if (success)
                    {
                        // update user portifolio on the cloud
                        ProfileManager.Instance.SaveOnlineUserData();
                    }

                    app.Exit();
                });
            }
            else
            {
                app.Exit();
            }
        }

        /// <summary>
        /// The share flag is passed through unchanged so a purchase re-enters
        /// OnConfirmShareToGallery as the same confirmed share.
        /// </summary>
        private void ShowPopupBuySlot(bool share, string originalImagePath)
        {
            Debug.LogFormat("AppScreenshotControl : ShowShareInGalleryPopup :: ShowPoup()");
            GalleryView.Instance.ShowPopupBuySlot((purchased) =>
            {
                Debug.LogFormat("AppScreenshotControl : ShowShareInGalleryPopup :: Callback -> Purchased: {0}", purchased);
                if (purchased)
                {
                    OnConfirmShareToGallery(share, originalImagePath);
                }
                else
                {
                    app.Exit();
                }
            });
        }


        #endregion
    }
}
