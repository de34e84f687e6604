/*
 * Shows one gallery image full screen with its upload stats, and passes each button press to the
 * owning GalleryView, which makes the web calls and reports back through (success, response)
 * callbacks. Setup must run before SetupItem or any button handler, because they all use the
 * GalleryView stored there. SetupItem stores the sprite, the portfolio entry and the upload
 * record, and fetches the profile of the uploading user when the upload is not the user's own.
 * Each success callback edits currentUploadData in place, then repaints this view and the gallery
 * items, so the grid and the full-screen view agree.
 */
using System;
using System.IO;
using DG.Tweening;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.UI.Gallery.Data;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.IAP;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery
{
	public class GalleryViewFullScreen : MonoBehaviour
    {
		[SerializeField] Image image;
		[SerializeField] RectTransform infoContainer;
		[SerializeField] Color colorDownloaded;
		[SerializeField] Image imgDownloads;
		[SerializeField] Text txtDownloads;
		[SerializeField] Text txtRankingDownloads;
		[SerializeField] Color colorLiked;
		[SerializeField] Image imgLikes;
		[SerializeField] Text txtLikes;
		[SerializeField] Text txtRankingLikes;
		[SerializeField] Text txtDate;
        [SerializeField] RectTransform buttonsContainer;
		[SerializeField] RectTransform buttonsPortifolioContainer;
		[SerializeField] Button btnHighlight;
		[SerializeField] Button btnAdmDelete;
		[SerializeField] Sprite sptShareOn;
		[SerializeField] Sprite sptShareOff;
		[SerializeField] Image imgBtnShare;

		[SerializeField] UserInfoView profileView;

        #region [API] UPLOAD/DELETE
        /// <summary>
        /// Serialized, but every SetupItem call overwrites it. It decides which buttons
        /// UpdateDisplay shows, which header Hide restores, and whether an online delete closes the
        /// view.
        /// </summary>
        [SerializeField] GalleryView.ItemViewMode viewMode;

        GalleryView galleryView;

        /// <summary>
        /// Only OnGetUserData fills this, when a returned user's PhoneId matches the upload.
        /// SetupItem does not reset it, so OpenUserModelsList passes whatever value it holds.
        /// </summary>
        UserData currentUserData;
		/// <summary>
		/// Null means the portfolio item has no upload. In that case the info panel is hidden and
		/// OnClickUpload uploads instead of deleting.
		/// </summary>
		UploadData currentUploadData;
		PortifolioData currentPortifolioData;
		Sprite currentSprite;
        #endregion

        #region [API] CALLBACKS
        /// <summary>
        /// Stores the gallery that this view reports to and starts the view hidden without
        /// animation.
        /// </summary>
        public void Setup(GalleryView view)
		{
			galleryView = view;

			buttonsContainer.gameObject.SetActive(true);
			Show(false, false);
		}

		/// <summary>
		/// Upload data stored inside the portfolio entry takes precedence over the uploadData
		/// argument, so a portfolio item that is already uploaded shows its online stats even when
		/// the argument is null.
		/// </summary>
		public void SetupItem(Sprite spt, GalleryView.ItemViewMode viewMode, PortifolioData portifolioData = null, UploadData uploadData = null)
		{   
			IAPScreen.Instance.ShowHideTopButtons(false, null);
			galleryView.usersListHeader.Show(false);

			currentSprite = spt;

			this.viewMode = viewMode; 
			this.image.sprite = currentSprite;

			this.currentPortifolioData = portifolioData;
			if (portifolioData != null && portifolioData.uploadData != null)
			{
				currentUploadData = portifolioData.uploadData;
			}
			else
			{
				currentUploadData = uploadData;
			}

            Show(true, true);
            // The profile stays hidden until OnGetUserData finds a matching user, so it never
            // shows for the user's own uploads.
            profileView.gameObject.SetActive(false);
            if (currentUploadData != null && !currentUploadData.IsMine)
            {
                WebServices.Instance.GetUserData(currentUploadData.PhoneId, currentUploadData.GoogleId, currentUploadData.FbId, OnGetUserData);
            }
            UpdateDisplay();
        }

        /// <summary>
        /// Treats the response as a GetUserResponse and adopts the user whose PhoneId equals the
        /// upload's PhoneId. On failure nothing changes and the profile stays hidden.
        /// </summary>
        void OnGetUserData(bool success, IWebResponse response)
        {
            if (success)
            {
                var userResponse = response as GetUserResponse;
                userResponse.Users.ForEach((userData) => {
                    Debug.LogFormat("GalleryViewFullScreen.OnGetUserData( {0} )\n{1} == {2} ? {3}", userData, userData.PhoneId, currentUploadData.PhoneId, userData.PhoneId == currentUploadData.PhoneId);
                    if (userData.PhoneId == currentUploadData.PhoneId)
                    {
                        this.currentUserData = userData;
                        profileView.SetData(userData);
                        profileView.gameObject.SetActive(true);
                    }
                    
                });
            }
        }

        /// <summary>
        /// Activates the object first, so the callback always runs on an active object, then sets
        /// the requested state. Both values of animate run the callback immediately.
        /// </summary>
        public void Show(bool show, bool animate = true)
		{
            gameObject.SetActive(true);

            var tween = new TweenCallback(() =>
            {
                gameObject.SetActive(show);
            });

            if (animate)
			{
				tween();
			}
			else
			{
				tween();
			}
		}

		/// <summary>
		/// Passing false for showTopButtons, or being in ONLINE_USER_LIST mode, brings back the
		/// users-list header. Otherwise the store top buttons return, but only once IAPScreen
		/// reports Ready. The scroll items are shown again in every case.
		/// </summary>
		public void Hide(bool showTopButtons = true)
		{
			image.sprite = null;
			Show(false);

			if (!showTopButtons || viewMode == GalleryView.ItemViewMode.ONLINE_USER_LIST)
			{
				galleryView.usersListHeader.Show(true);
			}
			else
			{
				if (IAPScreen.Instance.Ready)
				{
					IAPScreen.Instance.ShowHideTopButtons(true, null);
				}
			}

			galleryView.ShowScrollItems(true);
		}

		/// <summary>
		/// Repaints everything from currentUploadData. Ranks get a '#' prefix, so a PositionLikes
		/// of "3" shows as "#3", and an empty rank shows as blank text.
		/// </summary>
		void UpdateDisplay()
		{
            if (currentUploadData != null)
			{
				var imgSaved = File.Exists(FileUtils.SaveFilePathFS(currentUploadData.ModelId));

                infoContainer.gameObject.SetActive(true);                              
				imgDownloads.color = currentUploadData.Downloaded == 1 ? colorDownloaded : Color.white;
				txtDownloads.text = currentUploadData.Downloads.ToString();
				imgLikes.color = currentUploadData.Liked == 1 ? colorLiked : Color.white;
				txtLikes.text = currentUploadData.Likes.ToString();
				txtDate.text = currentUploadData.DateString;
                if (!string.IsNullOrEmpty(currentUploadData.PositionLikes))
                {
                    txtRankingLikes.text = string.Format("#{0}", currentUploadData.PositionLikes);
                }
                else
                {
                    txtRankingLikes.text = string.Empty;
                }
                if (!string.IsNullOrEmpty(currentUploadData.PositionDownloads))
                {
                    txtRankingDownloads.text = string.Format("#{0}", currentUploadData.PositionDownloads);
                }
                else
                {
                    txtRankingDownloads.text = string.Empty;
                }
                // The highlight button appears only in the editor and only in ONLINE_MODEL mode.
                // The admin delete button below appears only in the editor.
                btnHighlight.gameObject.SetActive(Application.isEditor && viewMode == GalleryView.ItemViewMode.ONLINE_MODEL);
				var btnHighlightText = btnHighlight.GetComponentInChildren<Text>();
				if (btnHighlightText != null)
				{
					// The label offers the opposite of the current state: Highlight 0 shows "TURN
					// ON", and any other value shows "TURN OFF".
					btnHighlightText.text = string.Format("HIGHLIGHT\nTURN {0}", currentUploadData.Highlight == 0 ? "ON" : "OFF");
				}

                btnAdmDelete.gameObject.SetActive(Application.isEditor);
            }
            else
			{
                btnHighlight.gameObject.SetActive(false);
				infoContainer.gameObject.SetActive(false);
			}

			// Portfolio buttons depend only on the view mode, not on whether the item has been
			// uploaded.
			buttonsPortifolioContainer.gameObject.SetActive(viewMode == GalleryView.ItemViewMode.MY_PORTIFOLIO);
			SetBtnShareState(currentUploadData != null);
		}

		/// <summary>
		/// Shows the "on" sprite only when an upload exists and its GalleryStatus equals the public
		/// status string used across the gallery.
		/// </summary>
		void SetBtnShareState(bool shared)
		{
			imgBtnShare.sprite = currentUploadData != null && currentUploadData.GalleryStatus == "Público" ? sptShareOn : sptShareOff;
		}
        #endregion

        #region [API] BUTTONS
        public void OnClickHide()
		{
			SoundManager.SfxButton();
			Hide();
		}

		/// <summary>
		/// Works as a toggle. With no upload, it asks the gallery to upload the portfolio entry.
		/// With an upload, it deletes that upload online.
		/// </summary>
		public void OnClickUpload()
		{
			SoundManager.SfxButton();

			if (currentUploadData == null)
			{
				galleryView.OnClickUpload(currentPortifolioData, OnUploadData);
			}
			else
			{
				OnClickDeleteOnline();
			}
		}

		/// <summary>
		/// Links the returned upload to both the portfolio entry and this view, then saves the
		/// local database so the link is kept.
		/// </summary>
		void OnUploadData(bool success, IWebResponse data)
        {
            if (success)
			{
				var response = data as UploadToGalleryResponse;
				currentPortifolioData.uploadData = currentUploadData = response.Data;

                GalleryDatabase.Instance.SaveDataBase();
                
                UpdateDisplay();
				galleryView.UpdateItemsDisplay();
				
			}
		}

		/// <summary>
		/// Acts only on the user's own uploads. Making a public upload private needs a confirmation
		/// first; the other direction goes straight through. UpdateDisplay is passed in as the
		/// completion callback.
		/// </summary>
		public void OnClickEnable()
		{
			Debug.LogFormat("OnClickEnable() -> {0}", currentUploadData);

			if (currentUploadData != null && currentUploadData.IsMine)
			{
				if (currentUploadData.GalleryStatus == "Público")
				{
					var title = "confirm_make_private_title";
					var message = "confirm_make_private_message";
					PopupManager.Instance.ShowYesNoMessage(
						StringTable.GetText(title),
						StringTable.GetText(message),
						delegate
						{
							galleryView.OnClickEnable(currentUploadData, UpdateDisplay);
						});
				}
				else
				{
					galleryView.OnClickEnable(currentUploadData, UpdateDisplay);
				}
			}
		}

		public void OnClickDeleteOnline()
		{
			SoundManager.SfxButton();
			galleryView.OnClickDeleteOnline(currentUploadData, OnDeleteModelOnline);
		}

		/// <summary>
		/// Keeps the deleted record in a local variable because currentUploadData is cleared before
		/// RemoveItem needs it. In ONLINE_MODEL mode the item leaves the grid and the view closes.
		/// In other modes the view stays open and shows the item as not uploaded.
		/// </summary>
		void OnDeleteModelOnline(bool success, IWebResponse data)
		{
			if (success)
			{
				var deletedUploadData = currentUploadData;
				currentUploadData = null;
				if (viewMode == GalleryView.ItemViewMode.ONLINE_MODEL)
				{
					galleryView.RemoveItem(deletedUploadData);
					Hide();
				}

				UpdateDisplay();
			}
		}

		/// <summary>
		/// Does nothing when there is no upload or no internet. A missing-files check stops with a
		/// message before the slot selector opens, and SaveModel runs once the selector reports
		/// back.
		/// </summary>
		public void OnClickDownload()
		{
            if (currentUploadData != null && Utils.HasInternetAccess)
            {
                SoundManager.SfxButton();

                if (!FileUtils.HasBasicFiles(currentUploadData.ModelId))
                {
                    PopupManager.Instance.ShowOkMessage(
                        StringTable.GetText("cant_download_title"),
                        StringTable.GetText("cant_download_no_files"),
                        null);
                    return;
                }

                galleryView.ShowSlotSelector(currentUploadData, image.sprite, SaveModel);
            }
		}

        /// <summary>
        /// Returns without downloading when the selector reports false.
        /// </summary>
        void SaveModel(bool saved)
        {
            if (!saved)
                return;
            Debug.LogFormat("OnClickDownload() ViewMode: <b>{0}</b>", viewMode);

            Debug.LogFormat("OnClickDownload() ModelId: <b>{0}</b> >> isMine: <b>{1}</b>, Files: <b>{2}</b>",
                currentUploadData.ModelId,
                currentUploadData.IsMine,
                FileUtils.HasBasicFiles(currentUploadData.ModelId));

            galleryView.OnClickDownload(currentUploadData, OnDownloadModel);
        }

        /// <summary>
        /// Updates the counters locally instead of fetching them again: a Downloads value of 10
        /// becomes 11, and Downloaded = 1 tints the icon.
        /// </summary>
        void OnDownloadModel(bool success, IWebResponse data)
		{
			if (success)
			{
                currentUploadData.Downloads++;
				currentUploadData.Downloaded = 1;

				UpdateDisplay();
				galleryView.UpdateItemsDisplay();
			}
		}

		/// <summary>
		/// On the owner's upload, the like button opens the list of likers and hides this view; the
		/// callback reopens the same item with the stored values. Other users can like only once,
		/// so the button is ignored when Liked is already 1.
		/// </summary>
		public void OnClickLike()
		{
			if (currentUploadData != null)
			{
				if (currentUploadData.IsMine)
				{
					SoundManager.SfxButton();
					Action callback = delegate
					{
						SetupItem(currentSprite, viewMode, currentPortifolioData, currentUploadData);
					};
					galleryView.ShowListOfLikes(currentUploadData, callback  );
					Hide();
				}
				else
				{
					if (currentUploadData.Liked != 1)
					{
						SoundManager.SfxButton();
                        galleryView.OnClickLike(currentUploadData, OnLikeModel);
					}
				}
			}
        }

		void OnLikeModel(bool success, IWebResponse data)
		{
			if (success)
			{
				currentUploadData.Likes++;
				currentUploadData.Liked = 1;

				UpdateDisplay();
				galleryView.UpdateItemsDisplay();
			}
		}

		public void OnHighlightClick()
		{
			galleryView.OnHighlightClick(currentUploadData, OnHighlightModel);
		}

		void OnHighlightModel(bool success, IWebResponse data)
		{
			if (success)
			{
				// Toggles between 0 and 1: 0 becomes 1, and 1 becomes 0.
				currentUploadData.Highlight = (currentUploadData.Highlight + 1) % 2;

				UpdateDisplay();
				galleryView.UpdateItemsDisplay();
			}
		}

		/// <summary>
		/// Ignored while the gallery is busy. After confirmation, the steps after the database
		/// removal run only if that removal succeeds. If the item was uploaded, the online delete
		/// runs last, after the view is already hidden.
		/// </summary>
		public void OnClickDeletePortifolio()
		{
			if (galleryView.Busy)
			{
				return;
			}

			Action callback = delegate
			{
				var deleted = GalleryDatabase.Instance.RemoveItem(currentPortifolioData);

				if (deleted)
				{
					galleryView.RemoveItem(currentPortifolioData);
					if (File.Exists(currentPortifolioData.imagePathFS))
					{
						File.Delete(currentPortifolioData.imagePathFS);
					}

					galleryView.ReloadPortifolio();
					Hide();

					if (currentUploadData != null)
					{
                        OnClickDeleteOnline();
                    }
                }
            };

            PopupManager.Instance.ShowYesNoMessage(
				StringTable.GetText("confirm_delete_from_portifolio_title"),
				StringTable.GetText("confirm_delete_from_portifolio_message"),
				callback);
        }

		/// <summary>
		/// Same online delete as OnClickDeleteOnline, but with no sound and a null guard.
		/// </summary>
		public void OnClickAdmDelete()
		{
			if (currentUploadData != null)
			{
                galleryView.OnClickDeleteOnline(currentUploadData, OnDeleteModelOnline);
            }
        }

        /// <summary>
        /// Asks for confirmation before GalleryDatabase clears the locally stored upload records.
        /// </summary>
        public void OnClickDeleteLocalUploadData()
        {
            PopupManager.Instance.ShowYesNoMessage(
                StringTable.GetText("confirm_delete_local_uploads_title"),
                StringTable.GetText("confirm_delete_local_uploads_message"),
                GalleryDatabase.Instance.ClearUploads);
        }

        public void OnClickUpdateRanking()
        {
            galleryView.UpdateRanking(OnUpdateRanking);
        }

        void OnUpdateRanking(bool success, IWebResponse data)
        {
        }

        public void OnClickUsersProfile()
        {
            // Resets the users list to page 1 before opening it.
            galleryView.pagingManager.SetPage(1, false, false);
            OpenUserModelsList();
        }

        public void OpenUserModelsList()
        {
            if (currentUploadData != null)
            {
                // Passing false makes Hide show the users-list header instead of the store top
                // buttons.
                Hide(false);
                galleryView.ShowUsersList(currentUserData);
            }
        }

        #endregion
    }
}
