/*
 * Lists users in one scrolling view used in two modes: a paged ranking (world or the user's own)
 * and the users who liked one model. Each row is a fresh copy of the row prefab placed beside it
 * and tracked in items so ClearItems can destroy it; ranking rows are also keyed by user id, so a
 * repeated user adds nothing. Data comes through the gallery: Setup requests the likes list and
 * OnGetListOfLikes adds it, while scrolling near the bottom asks the gallery for the next ranking
 * page. The toggle button switches ranking mode and asks the gallery to load the matching list.
 */
using Rallavio.Communication.Model;
using DG.Tweening;
using Rallavio.UI.Gallery.Profile;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Users
{
    public class UserRankingList : MonoBehaviour
    {
        [SerializeField] private ScrollRect usersScroll;
        [SerializeField] private RectTransform rtContent, rtViewport;
        [SerializeField] private UserInfoView userInfoPrefab;
        [SerializeField] private RectTransform btnBack;
        [SerializeField] private Text txtHeader;
        [SerializeField] private Image imgBtnToggleRanking;
        [SerializeField] private Sprite sptRankingUser, sptRankingWorld;

        private GalleryView gallery;
        private List<UserInfoView> items = new List<UserInfoView>();

        private UploadData uploadData;
        private int page = 1;
        private Action onReturnCallback;

        /// <summary>
        /// User ids already shown in the ranking; only ResetItems replaces it, so it persists
        /// across pages.
        /// </summary>
        private Dictionary<string, UserInfoView> itemsDict = new Dictionary<string, UserInfoView>();

        /// <summary>
        /// True for the world ranking and false for the user ranking; ShowUserRanking resets it to
        /// world.
        /// </summary>
        private bool isWorldRanking = true;

        internal void Initialize(GalleryView gallery)
        {
            this.gallery = gallery;

            Show(false, false);
        }

        public void Show(bool show, bool animate = true)
        {
            gameObject.SetActive(true);

            // Ends with the object active only when show is true.
            var finalAction = new Action(()=> gameObject.SetActive(show));

            if (animate) finalAction();
            else finalAction();
        }

        internal void ResetItems()
        {
            rtContent.anchoredPosition = Vector2.zero;
            // A new dictionary, so the next ranking pages start with no known users; the rows
            // themselves are destroyed by ClearItems.
            itemsDict = new Dictionary<string, UserInfoView>();

            ClearItems();
        }

        internal void AddRankItems(List<RankingData> ranking)
        {
            txtHeader.text = StringTable.GetText("ranking_header");

            Show(true);
            btnBack.gameObject.SetActive(false);

            ranking.ForEach((rankData) =>
            {
                // A user id seen before, on this page or an earlier one, is skipped and the first
                // row is kept.
                if (!itemsDict.ContainsKey(rankData.UserId))
                {
                    UserInfoView item = GetUserView();

                    item.SetRankingData(rankData);

                    itemsDict.Add(rankData.UserId, item);
                }
            });
        }

        internal void Setup(UploadData uData, Action returnCallback)
        {
            // Likes mode hides the ranking toggle and shows the back button.
            ShowUserRanking(false);

            txtHeader.text = StringTable.GetText("txt_artist_who_liked");
            onReturnCallback = returnCallback;

            ClearItems();
            btnBack.gameObject.SetActive(true);
            Show(true);

            uploadData = uData;
            // The likes list always starts at page 1 for the new model.
            page = 1;

            gallery.GetListOfLikes(uData, page, OnGetListOfLikes);
        }

        private void OnGetListOfLikes(bool success, IWebResponse data)
        {
            // On failure nothing is added, but the loading popup is closed either way.
            if (success)
            {
                ListOfLikesResponse response = data as ListOfLikesResponse;

                AddModelLikes(response.Data);
            }

            gallery.ClosePopupLoading();
        }

        public void AddModelLikes(List<ModelLikeData> likes)
        {
            Debug.LogFormat("UserRankingList :: AddModelLikes() {0}", likes.Count);

            if (likes.Count > 0)
            {
                likes.ForEach((likeData) =>
                {
                    Debug.LogFormat("UserRankingList :: AddModelLikes() {0}", likeData);
                    UserInfoView item = GetUserView();

                    item.SetLikeData(likeData);
                });
            }
        }

        public void AddUserRanking(List<UserData> users)
        {
            // Hides the toggle and resets the mode to world; these rows are not checked against
            // itemsDict.
            ShowUserRanking(false);

            users.ForEach((user) =>
            {
                UserInfoView item = GetUserView();

                item.SetData(user);
                item.SetPosition(user.Position);
            });
        }
        

        private UserInfoView GetUserView()
        {
            var item = Instantiate<UserInfoView>(userInfoPrefab);
            // Rows are parented next to the prefab so they join the same layout. SetParent keeps
            // the world transform by default, so the local scale is reset to one.
            item.transform.SetParent(userInfoPrefab.transform.parent);
            item.transform.localScale = Vector3.one;

            // Each copy is switched on, so an inactive prefab still yields visible rows.
            item.gameObject.SetActive(true);

            item.SetGalleryView(gallery);

            items.Add(item);

            return item;
        }

        private void ClearItems()
        {
            // Destroys only the tracked rows, never the prefab, and leaves itemsDict unchanged.
            items.ForEach((item) =>
            {
                Destroy(item.gameObject);
            });

            items.Clear();
        }

        public void OnClickBack()
        {
            Show(false);

            // The callback runs once and is then cleared, so a second back click only hides the
            // list.
            if (onReturnCallback != null)
            {
                onReturnCallback();
            }

            onReturnCallback = null;
        }

        public void OnScrollValueChanged()
        {
            float contentHeight = rtContent.GetHeight();
            float viewportHeight = rtViewport.GetHeight();

            // Triggers when the content is scrolled to within 120 units of its end; content 2000
            // tall in an 800 viewport triggers at y >= 1080. It fires on every scroll event inside
            // that range.
            if (rtContent.anchoredPosition.y >= contentHeight - viewportHeight - 120)
            {
                gallery.LoadRankingNextPage();
            }
        }

        public void OnClickToggleRanking()
        {
            isWorldRanking = !isWorldRanking;
            UpdateRankingMode();
        }

        internal void ShowUserRanking(bool show)
        {
            imgBtnToggleRanking.gameObject.SetActive(show);
            isWorldRanking = true;
            UpdateRankingModeIcon();
        }

        private void UpdateRankingModeIcon()
        {
            if (isWorldRanking)
            {
                imgBtnToggleRanking.sprite = sptRankingWorld;
            }
            else
            {
                imgBtnToggleRanking.sprite = sptRankingUser;
            }
        }

        private void UpdateRankingMode()
        {
            // World mode reloads the general ranking and user mode reloads the user's own ranking
            // through the gallery; the icon is then updated to match the mode.
            if (isWorldRanking)
            {
                gallery.LoadRankClick();
            }
            else
            {
                gallery.LoadUserRanking();
            }

            UpdateRankingModeIcon();
        }
    }
}
