/*
 * Shows one user's icon, name and position from the record it was given, and opens that user's
 * portfolio in the gallery when clicked. The click uses the first non-null of the user, ranking
 * and like records. SetRankingData clears the user record, SetLikeData clears both others, and
 * SetData clears neither.
 */
using UnityEngine;
using Rallavio.Communication.Model;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Profile
{
public class UserInfoView : MonoBehaviour {

  [SerializeField] private Image imgIcon;
  [SerializeField] private Text txtName;
  [SerializeField] private Text txtPosition;

  private GalleryView galleryView;
  private UserData userData;
  private RankingData rankingData;
  private ModelLikeData likeData;

  internal void SetGalleryView(GalleryView gallery)
  {
    galleryView = gallery;
  }

  internal void SetData(UserData user)
  {
    this.userData = user;
    SetIcon(user.Icon);
    SetName(user.Name);
    SetPosition(user.Position);
  }

  public void SettingData()
  {
      SetData(ProfileManager.LocalUser);
  }

  internal void SetRankingData(RankingData data)
  {
    this.userData = null;
    this.rankingData = data;
    SetIcon(data.Icon);
    SetName(data.Name);
    SetPosition(data.Position);
  }

  internal void SetLikeData(ModelLikeData like)
  {
    this.userData = null;
    this.rankingData = null;
    this.likeData = like;
    SetIcon(like.Icon);
    SetName(like.Name);
    SetPosition(like.Position);
  }

  /// <summary>
  /// Does nothing until SetGalleryView is called; a ranking entry without a phone ID opens nothing.
  /// </summary>
  public void OnClickShowPortifolio()
  {
    if (galleryView != null)
    {
      if (userData != null)
      {
        galleryView.LoadUserPortifolio(this.userData);
      }
      else if (rankingData != null)
      {
        if (!string.IsNullOrEmpty(rankingData.PhoneId))
        {
          galleryView.ShowUserPortifolio(rankingData);
        }
      }
      else if (likeData != null)
      {
        galleryView.ShowUserPortifolio(likeData);
      }
    }
  }

  internal void SetName(string strName)
  {
    this.txtName.text = strName;
  }

  /// <summary>
  /// Icons come from ProfileManager; with no manager in the scene the image keeps its current
  /// sprite.
  /// </summary>
  internal void SetIcon(string iconName)
  {
    if (ProfileManager.Instance != null)
    {
      imgIcon.sprite = ProfileManager.Instance.GetIconSprite(iconName);
    }
  }

  /// <summary>
  /// The position text is optional in the layout; when present it is shown for any value, including
  /// 0.
  /// </summary>
  public void SetPosition(int position)
  {
    if (txtPosition != null)
    {
      txtPosition.gameObject.SetActive(true);
      txtPosition.text = position.ToString();
    }
  }
}
}
