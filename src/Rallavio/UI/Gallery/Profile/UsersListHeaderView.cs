/*
 * Header bar for a gallery user list: it slides in and out, shows the selected user through a
 * UserInfoView and sends likes through GalleryView. ClearData runs inside each SetData, so exactly
 * one Current property is set afterwards, and that one drives the display and the like button.
 * Initialize must run before Show, because it sets the RectTransform and the gallery reference.
 */
using UnityEngine;
using Rallavio.Communication.Model;
using DG.Tweening;
using UnityEngine.UI;
using System;

namespace Rallavio.UI.Gallery.Profile
{
public class UsersListHeaderView : MonoBehaviour {

  private RectTransform rt;
  private GalleryView galleryView;
  [SerializeField] private UserInfoView userInfoView;
  [SerializeField] private Image imgBtnLike;
  [SerializeField] private Sprite sptLikeOn, sptLikeOff;

  public UserData CurrentUserData { get; private set; }
  public RankingData CurrentRankingData { get; private set; }
  public ModelLikeData CurrentLikeData { get; private set; }

  internal void Initialize(GalleryView gv)
  {
    galleryView = gv;
    rt = this.transform as RectTransform;
    Show(false, false);
  }

  /// <summary>
  /// Shown sits at anchored position (0, 0) and hidden at (0, 400); it slides in over 0.5 s or out
  /// over 0.3 s. The object is deactivated only after a hide finishes.
  /// </summary>
  public void Show(bool show = true, bool animate = true, Action callback = null)
  {
    float duration = show ? 0.5f : 0.3f;
    Vector2 toPos = (show ? 0 : 400) * Vector2.up;
    this.gameObject.SetActive(true);
    TweenCallback act = () => 
    {
      this.gameObject.SetActive(show);
      if (callback != null)
      {
        callback();
      }
    };
    if (animate)
    {
      rt.DOAnchorPos(toPos, duration).OnComplete(act);
    }
    else
    {
      rt.anchoredPosition = toPos;
      act();
    }
  }

  public void OnClickClose()
  {
    Show(false);
    galleryView.ExitUsersList();
  }

  internal void SetData(ModelLikeData likeData)
  {
    ClearData();
    this.CurrentLikeData = likeData;
    UpdateDisplay();
  }

  internal void SetData(RankingData rankingData)
  {
    ClearData();
    this.CurrentRankingData = rankingData;
    UpdateDisplay();
  }

  internal void SetData(UserData userData)
  {
    ClearData();
    this.CurrentUserData = userData;
    UpdateDisplay();
  }

  private void ClearData()
  {
    CurrentLikeData = null;
    CurrentUserData = null;
    CurrentRankingData = null;
  }

  /// <summary>
  /// Sends a like only when the current record has Liked 0; an already liked user leaves the phone
  /// ID empty and no request is made. On success the record is marked liked and the button switches
  /// to the on sprite.
  /// </summary>
  public void OnClickLike()
  {
    string phoneId = string.Empty;
    if (CurrentUserData != null && CurrentUserData.Liked == 0)
    {
      phoneId = CurrentUserData.PhoneId;
    }
    if (CurrentRankingData != null && CurrentRankingData.Liked == 0)
    {
      phoneId = CurrentRankingData.PhoneId;
    }
    if (CurrentLikeData != null && CurrentLikeData.Liked == 0)
    {
      phoneId = CurrentLikeData.PhoneId;
    }
    Action<bool, IWebResponse> callback = (bool success, IWebResponse response) => 
    {
      if (success)
      {
        if (CurrentUserData != null)
        {
          CurrentUserData.Liked = 1;
        }
        if (CurrentRankingData != null)
        {
          CurrentRankingData.Liked = 1;
        }
        if (CurrentLikeData != null)
        {
          CurrentLikeData.Liked = 1;
        }
        UpdateDisplay();
      }
    };
    if (!string.IsNullOrEmpty(phoneId))
    {
      galleryView.OnClickLikeUser(phoneId, callback);
    } 
  }

  /// <summary>
  /// With no record set, the view and the button are left as they were.
  /// </summary>
  private void UpdateDisplay()
  {
    if (CurrentUserData != null)
    {
      userInfoView.SetData(CurrentUserData);
      userInfoView.gameObject.SetActive(true);
      imgBtnLike.sprite = CurrentUserData.Liked == 1 ? sptLikeOn : sptLikeOff;
    }
    else if (CurrentRankingData != null)
    {
      userInfoView.SetRankingData(CurrentRankingData);
      userInfoView.gameObject.SetActive(true);
      imgBtnLike.sprite = CurrentRankingData.Liked == 1 ? sptLikeOn : sptLikeOff;
    }
    else if (CurrentLikeData != null)
    {
      userInfoView.SetLikeData(CurrentLikeData);
      userInfoView.gameObject.SetActive(true);
      imgBtnLike.sprite = CurrentLikeData.Liked == 1 ? sptLikeOn : sptLikeOff;
    }
  }
}
}
