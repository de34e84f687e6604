/*
 * Keeps the player's profile (a three-part name, an icon and account data) in a JSON file under
 * persistent storage, keeps it in step with the server, and drives the panel that edits it.
 * LocalUser loads lazily from disk, or builds a new record and writes it when no file exists.
 * Initialize then asks the server for the account and either fills empty fields or rolls a fresh
 * random name and uploads it. Saving writes the local file, uploads, then re-fetches; the response
 * replaces LocalUser when a returned record matches this device's phone ID. Facebook login can
 * pull another device's record, which replaces the local one once the user confirms and linking is
 * allowed.
 */
using DG.Tweening;
using Rallavio.Communication;
using Rallavio.Communication.Model;
using Rallavio.Social;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using System.IO;
using Rallavio.UI.Popups;
using Rallavio.UI.SettingsPanel;
using Rallavio.UI.Gems;
using Rallavio.UI.IAP;

namespace Rallavio.UI.Gallery.Profile
{
  public class ProfileManager : MonoBehaviour
  {
    static ProfileManager _instance;
    /// <summary>
    /// Returns the cached instance, searching the scene only while none is cached; Initialize also
    /// assigns it directly.
    /// </summary>
    public static ProfileManager Instance
    {
      get
      {
        if (_instance == null)
        {
          _instance = FindObjectOfType<ProfileManager>();
        }
        return _instance;
      }
    }
    /// <summary>
    /// Set only inside the completion callback of Show, so it changes when the slide animation
    /// ends, not when it starts.
    /// </summary>
    public static bool Visible { get; private set; }
    /// <summary>
    /// Cleared when LoadLocalUserData finds no file and set again when the server returns a record
    /// for this device; while false, both OK and Cancel upload the profile.
    /// </summary>
    public static bool LocalDataSavedOnline = true;
    private ProfileData _namesData;
    /// <summary>
    /// Word lists for random names, parsed from the names_data text resource on first use and then
    /// kept for this instance.
    /// </summary>
    private ProfileData namesData
    {
      get
      {
        if (_namesData == null)
        {
          TextAsset namesAsset = Resources.Load<TextAsset>("names_data");
          _namesData = JsonConvert.DeserializeObject<ProfileData>(namesAsset.text);
        }
        return _namesData;
      }
    }

    private static string UserDataPath
    {
      get
      {
        return FileUtils.PersistentDataPathFS + "user_data.json";
      }
    }
    private static UserData _localUser;
    /// <summary>
    /// Reading this while nothing is cached runs LoadLocalUserData, which may create and save a new
    /// user; the private setter is used when a server or Facebook record replaces the local one.
    /// </summary>
    internal static UserData LocalUser
    {
      get
      {
        if (_localUser == null)
        {
          LoadLocalUserData();
        }
        return _localUser;
      }
      private set
      {
        _localUser = value;
      }
    }

    /// <summary>
    /// Replaces the cached user with the saved file. Without a file it builds a new user, marks it
    /// as not saved online, sets the old-gems amount to 10 and writes the file. The settings
    /// panel's version text is refreshed in both cases.
    /// </summary>
    internal static void LoadLocalUserData()
    {
      if (File.Exists(UserDataPath))
      {
        string strJson = File.ReadAllText(UserDataPath);
        _localUser = JsonConvert.DeserializeObject<UserData>(strJson);
        Debug.LogFormat("ProfileManager :: <b>LocalUser LOAD</b> >> \n{0} \n{1}", strJson, _localUser);
      }
      else
      {
        LocalDataSavedOnline = false;

        _localUser = new UserData();
        // A positive OldGems is later credited to the account in OnGetLocalUser and then negated,
        // so the same amount is not credited twice.
        GemsManager.OldGems = 10;
        _localUser.GetLocalData();
        Debug.LogFormat("ProfileManager :: <b>LocalUser CREATE_NEW</b> >> {0}", _localUser);
        // _localUser is already assigned here, so the LocalUser getter inside SaveLocalUserData
        // does not start another load.
        SaveLocalUserData();
      }
      SettingsPanel.SettingsPanel.Instance.UpdateTxtVersion();
    }

    /// <summary>
    /// Overwrites the previous file with whatever LocalUser holds, loading or creating the user
    /// first if nothing is cached.
    /// </summary>
    internal static void SaveLocalUserData()
    {
      string strJson = JsonConvert.SerializeObject(LocalUser);
      File.WriteAllText(UserDataPath, strJson);
    }

    /// <summary>
    /// Sets the singleton, builds the icon grid and hides the panel at once. The server fetch runs
    /// only with internet access, and its result arrives after the panel is already hidden.
    /// </summary>
    public void Initialize()
    {
      _instance = this;

      LoadIcons();
      if (Utils.HasInternetAccess)
      {
        GetLocalUserFromServer((bool getUserSuccess) => 
        {
          Debug.LogFormat("ProfileManager :: <b>Initialize()</b> -> OnGetUserData() -> RequestSuccess {0}, OnlineDataOK: {1}", getUserSuccess, LocalDataSavedOnline);
          if (getUserSuccess)
          {
            // The server returned this device's record, so its data is kept and only empty fields
            // are filled.
            if (LocalDataSavedOnline)
            {
              Debug.LogFormat("ProfileManager :: <b>Initialize()</b> -> Load USER OK");
              GemsManager.TutorialGemsVisualized = true;
              GemsManager.Instance.ShowTextValue(GemsManager.Gems);
              CheckLocalUserData(); 
              SettingsPanel.SettingsPanel.Instance.UpdateTxtVersion();
            }
            else
            {
              // The request succeeded but no record matched this device, so the user is treated as
              // new: a random name is rolled, Facebook is logged out and the profile is uploaded.
              Debug.LogFormat("ProfileManager :: <b>Initialize()</b> -> Load NEW USER");
              LocalUser.Extra.NameAdjective = namesData.GetRandomAdjective();
              LocalUser.Extra.NameNoun = namesData.GetRandomNoun();
              LocalUser.Extra.NameNumber = namesData.GetRandomNumber();
              FacebookBinding.Instance.Logout();
              GemsManager.TutorialGemsVisualized = false;
              SaveOnlineUserData();
            }
            UpdateLocalUserDisplay();
          }
        });
      }
      UpdateFacebookButton();
      Show(false, false);
    }

    /// <summary>
    /// The sprite list doubles as the "already loaded" marker, so this runs once per instance. Each
    /// sprite under UserIcons gets a clone of the prefab placed in the prefab's parent. A user
    /// without an icon gets a random one: with 12 icons, Range(0, 12) picks an index from 0 to 11.
    /// </summary>
    void LoadIcons()
    {
      if (sprites == null)
      {
        sprites = new List<Sprite>(Resources.LoadAll<Sprite>("UserIcons/"));
        sprites.ForEach(spt => 
        {
          ProfileIcon icon = Instantiate<ProfileIcon>(profileIconPrefab);
          icon.transform.SetParent(profileIconPrefab.transform.parent, false);
          icon.Initialize(spt);
          icons.Add(icon);
        });

        if (string.IsNullOrEmpty(LocalUser.Icon) && icons.Count > 0)
        {
          LocalUser.Extra.Icon = icons[UnityEngine.Random.Range(0, icons.Count)].name;
        }
      }
    }
    /// <summary>
    /// Fills each empty name part from the word lists and an empty icon with the first loaded
    /// sprite; it uploads only when RemovePayloads reports a change. sprites is loaded here because
    /// Initialize calls LoadIcons first.
    /// </summary>
    void CheckLocalUserData()
    {
      if (string.IsNullOrEmpty(LocalUser.NameAdjective))
      {
        LocalUser.Extra.NameAdjective = namesData.GetRandomAdjective();
      }
      if (string.IsNullOrEmpty(LocalUser.NameNoun))
      {
        LocalUser.Extra.NameNoun = namesData.GetRandomNoun();
      }
      if (LocalUser.NameNumber <= 0)
      {
        LocalUser.Extra.NameNumber = namesData.GetRandomNumber();
      }
      if (string.IsNullOrEmpty(LocalUser.Icon) && sprites.Count > 0)
      {
        LocalUser.Extra.Icon = sprites[0].name;
      }

      if (LocalUser.Extra.RemovePayloads())
      {
        SaveOnlineUserData();
      }
    }
    private int tempNumber;
    private Action onCloseCallback;
    /// <summary>
    /// Opening resets the changed flag, remembers whether the top buttons were visible and hides
    /// them. Both directions refresh the views and activate the object so the tweens can run.
    /// Showing moves the content to y 0 and the lock alpha to 0.5 over 0.7 s with ease-out; hiding
    /// moves it to y 1900 and alpha 0 over 0.3 s with ease-in.
    /// </summary>
    public void Show(bool show = true, bool animate = true, Action callbackAnim = null, Action callbackClose = null)
    {
      if (show)
      {
        dataChanged = false;
        showTopButtons = IAPScreen.TopButtonsVisible;
        IAPScreen.Instance.ShowHideTopButtons(false, null, true);
        if (callbackClose != null)
        {
          // Close actions from several callers add up; they all run on the next close and the list
          // is then cleared.
          onCloseCallback += callbackClose;
        }
      }
      UpdateLocalUserDisplay();
      UpdateName();
      UpdateIcon(LocalUser.Icon);
      gameObject.SetActive(true);
      // Kills running tweens without completing them, so the OnComplete of an interrupted close
      // does not deactivate a panel that has just reopened.
      imgLock.DOKill();
      rtContent.DOKill();
      TweenCallback callback = () =>
      {
        this.gameObject.SetActive(show);
        Visible = show;
        if (!show)
        {
          if (showTopButtons)
          {
            IAPScreen.Instance.ShowHideTopButtons(true, null, true);
          }
          if (onCloseCallback != null)
          {
            onCloseCallback();
            onCloseCallback = null;
          } 
        }
        if (callbackAnim != null)
        {
          callbackAnim();
        }
      };
      float lockAlpha = show ? 0.5f : 0;
      float contentPosY = show ? 0 : 1900;
      // activeInHierarchy is checked after SetActive(true), so the instant path is taken when
      // animate is false or a parent is inactive.
      if (animate && gameObject.activeInHierarchy)
      {
        float duration = show ? 0.7f : 0.3f;
        Ease ease = show ? Ease.OutQuad : Ease.InQuad;
        imgLock.DOFade(lockAlpha, duration).SetEase(ease);
        rtContent.DOAnchorPosY(contentPosY, duration).SetEase(ease).OnComplete(callback);
      }
      else
      {
        Vector2 posContent = rtContent.anchoredPosition;
        posContent.y = contentPosY;
        rtContent.anchoredPosition = posContent;
        Color lockColor = imgLock.color;
        lockColor.a = lockAlpha;
        imgLock.color = lockColor;
        callback();
      }
    }
    void UpdateLocalUserDisplay()
    {
      uivList.ForEach(uiv => { uiv.SetData(ProfileManager.LocalUser); });
    }
    [SerializeField] private ProfileIcon profileIconPrefab;
    [SerializeField] private List<ProfileIcon> icons;
    [SerializeField] Image imgLock;
    [SerializeField] RectTransform rtContent;
    [SerializeField] RectTransform rtDieAdjective;
    [SerializeField] RectTransform rtDieNoun;
    [SerializeField] RectTransform rtDieNumber;
    [SerializeField] Text txtAdjective;
    [SerializeField] Text txtNoun;
    [SerializeField] Text txtNumber;
    [SerializeField] Text txtFacebookButton;
    [SerializeField] SpriteFollower selection;
    [SerializeField] UserInfoView userInfoView;
    [SerializeField] List<UserInfoView> uivList;
    /// <summary>
    /// Plays the die sound and shakes the die up to 20 units on both axes for 0.7 s, with vibrato
    /// 20 and randomness 45.
    /// </summary>
    void ShakeDie(RectTransform rtDie)
    {
      SoundManager.ProfileDieClick();
      Vector3 vecStrength = (Vector3.right + Vector3.up) * 20;
      rtDie.DOShakePosition(0.7f, vecStrength, 20, 45);
    }
    private List<Sprite> sprites;
    private bool dataChanged;
    private bool showTopButtons;

    void UpdateName()
    {
      this.txtAdjective.text = LocalUser.NameAdjective;
      this.txtNoun.text = LocalUser.NameNoun;
      this.txtNumber.text = LocalUser.NameNumber.ToString();
      this.userInfoView.SetName(LocalUser.Name);
    }

    /// <summary>
    /// Ignores an empty name. Otherwise it stores the name on the user and shows it in the user
    /// view. The selection marker moves onto the grid icon whose sprite name matches; with no match
    /// the marker stays hidden.
    /// </summary>
    void UpdateIcon(string iconName)
    {
      if (string.IsNullOrEmpty(iconName))
      {
        return;
      }
      LocalUser.Extra.Icon = iconName;
      userInfoView.SetIcon(iconName);
      selection.gameObject.SetActive(false);
      icons.ForEach(icon => 
      {
        if (icon.sprite != null && icon.sprite.name == iconName)
        {
          selection.target = icon.transform as RectTransform;
          selection.gameObject.SetActive(true);
          selection.transform.SetAsLastSibling();
        }
      });
    }

    /// <summary>
    /// Searches the loaded sprites by name and returns null when none matches; before LoadIcons has
    /// run, it loads the sprite straight from the UserIcons resources.
    /// </summary>
    internal Sprite GetIconSprite(string iconName)
    {
      if (this.sprites != null)
      {
        return sprites.Find(spt => { return spt.name == iconName; });
      }
      return Resources.Load<Sprite>("UserIcons/" + iconName);
    }

    internal void OnClickPicture(string iconName)
    {
      dataChanged = true;
      UpdateIcon(iconName);
    }

    /// <summary>
    /// Each die rerolls one name part and marks the data changed, so OK uploads it.
    /// </summary>
    public void OnClickRandomAdjective()
    {
      ShakeDie(rtDieAdjective);
      dataChanged = true;
      LocalUser.Extra.NameAdjective = namesData.GetRandomAdjective();
      UpdateName();
    }

    public void OnClickRandomNoun()
    {
      ShakeDie(rtDieNoun);
      dataChanged = true;
      LocalUser.Extra.NameNoun = namesData.GetRandomNoun();
      UpdateName();
    }

    public void OnClickRandomNumber()
    {
      ShakeDie(rtDieNumber);
      dataChanged = true;
      LocalUser.Extra.NameNumber = namesData.GetRandomNumber();
      UpdateName();
    }

    /// <summary>
    /// Uploads only when something changed or the profile was never saved online, and closes
    /// without waiting for the upload to finish.
    /// </summary>
    public void OnClickOk()
    {
      if (dataChanged || !LocalDataSavedOnline)
      {
        SaveOnlineUserData((bool success) => 
        {
          if (success)
          {
            GemsManager.Instance.AnimateGemsValue(0, null);
          }
        });
      }
      Show(false);
    }

    /// <summary>
    /// An unsaved new profile is uploaded even on cancel; otherwise edits are dropped by reloading
    /// the user from the local file.
    /// </summary>
    public void OnClickCancel()
    {
      if (!LocalDataSavedOnline)
      {
        OnClickOk();
      }
      else
      {
        LoadLocalUserData();
        dataChanged = false;
        Show(false);
      }
    }

    /// <summary>
    /// UpdateDataBeforeUpload runs first, so the local file and the upload carry the same data. A
    /// successful upload triggers a re-fetch through OnSaveOnlineUser before the caller's callback
    /// runs.
    /// </summary>
    public void SaveOnlineUserData(Action<bool> callback = null)
    {
      LocalUser.UpdateDataBeforeUpload();
      SaveLocalUserData();
      WebServices.Instance.SaveUser(LocalUser, (bool success, IWebResponse response) =>
      {
        OnSaveOnlineUser(success, response);
        if (callback != null)
        {
          callback(success);
        }
      });
    }

    void OnSaveOnlineUser(bool success, IWebResponse response)
    {
      if (success)
      {
        // Looks the user up by phone, Google and Facebook IDs; the result is handled by
        // OnGetLocalUser like a normal fetch.
        WebServices.Instance.GetUserData(WebCommand.PhoneID, WebCommand.GoogleID, WebCommand.FacebookID, OnGetLocalUser);
      }
    }

    public void GetLocalUserFromServer(Action<bool> callback = null)
    {
      WebServices.Instance.GetLocalUserData((bool success, IWebResponse response) => 
      {
        OnGetLocalUser(success, response);
        SettingsPanel.SettingsPanel.Instance.UpdateTxtVersion();
        if (callback != null)
        {
          callback(success);
        }
      });
    }

    /// <summary>
    /// Takes the record whose PhoneId equals this device's ID; if several match, the last one wins,
    /// and with no match LocalUser and the flag stay unchanged. A server user that already has gems
    /// cancels the old-gems credit. For example, with OldGems 10 and server Gems 0, 10 gems are
    /// added, OldGems becomes -10 and the user is fetched again.
    /// </summary>
    void OnGetLocalUser(bool success, IWebResponse response)
    {
      if (success)
      {
        GetUserResponse userResponse = response as GetUserResponse;
        userResponse.Users.ForEach(userData => 
        {
          if (userData.PhoneId.Equals(WebCommand.PhoneID))
          {
            ProfileManager.LocalDataSavedOnline = true;
            LocalUser = userData;
            if (LocalUser.Gems > 0)
            {
              GemsManager.OldGems = -Mathf.Abs(GemsManager.OldGems);
            }
          }
        });

        UpdateName();
        UpdateIcon(LocalUser.Icon);

        // The local file is overwritten only once this device's record has been confirmed online.
        if (LocalDataSavedOnline)
        {
          SaveLocalUserData();

          if (GemsManager.OldGems > 0)
          {
            GemsManager.Instance.AddGems(GemsManager.OldGems, GemsManager.ITEM_GEMS, GemsManager.SUB_ITEM_OLD_GEMS,
                                  (bool addGemsSuccess) =>
                                  {
                                    if (addGemsSuccess)
                                    {
                                      GemsManager.OldGems = -Mathf.Abs(GemsManager.OldGems);
                                      GetLocalUserFromServer();
                                    }
                                  }, true);

          }

        }
      }
    }

    void UpdateFacebookButton()
    {
      // Shows the connect text, or, when linked, the connected text with ## replaced by the
      // Facebook name.
      string strButton = StringTable.GetText("connect_facebook");
      if (IsConnectedToFacebook())
      {
        strButton = StringTable.GetText("connected_to_fb").Replace("##", WebCommand.FacebookName);
      }
      txtFacebookButton.text = strButton;
    }

    bool IsConnectedToFacebook()
    {
      return !string.IsNullOrEmpty(WebCommand.FacebookID)
         && !string.IsNullOrEmpty(WebCommand.FacebookName);
    }

    /// <summary>
    /// Logging out drops the cached user before the fetch; if no server record matches, LocalUser
    /// is reloaded from the local file on its next read.
    /// </summary>
    public void OnSignInWithFBClick()
    {
      if (IsConnectedToFacebook())
      {
        FacebookBinding.Instance.Logout();
        UpdateFacebookButton();
        _localUser = null;
        GetLocalUserFromServer();
      }
      else
      {
        FacebookBinding.Instance.Login(OnLoginWithFacebook);
      }
    }

    /// <summary>
    /// After login, looks the account up by Facebook ID alone and marks the profile as changed.
    /// </summary>
    void OnLoginWithFacebook(bool success)
    {
      if (success)
      {        
        dataChanged = true;
        WebServices.Instance.GetUserData(string.Empty, string.Empty, WebCommand.FacebookID, OnGetFBUserData, true);
        UpdateFacebookButton();
      }
    }

    /// <summary>
    /// Sorts the returned users and takes the first. A record from another device needs the user's
    /// confirmation, while one from this device is applied directly; with no users nothing happens.
    /// </summary>
    void OnGetFBUserData(bool success, IWebResponse data)
    {
      Debug.LogFormat("OnGetFBUserData() -> Success: {0}", success);
      if (success)
      {
        GetUserResponse userResponse = data as GetUserResponse;
        Debug.LogFormat("OnGetFBUserData() -> Users: {0}", userResponse.Users.Count);

        userResponse.SortData();
        if (userResponse.Users.Count > 0)
        {
          UserData fbUserData = userResponse.Users[0];
          Debug.LogFormat("OnGetFBUserData() -> First User :: ID: {0}, FB: {1}, Name: {2}", fbUserData.PhoneId, fbUserData.FbId, fbUserData.Name);
          if (fbUserData.PhoneId != WebCommand.PhoneID)
          {
            PopupManager.Instance.ShowOverrideUserData(fbUserData, OnConfirmOverride, OnCancelOverride);
          }
          else
          {
            OnConfirmOverride(fbUserData);
          }
        }
      }
    }

    /// <summary>
    /// When linking is allowed, the Facebook record becomes the local user and this device adopts
    /// its phone ID, so later phone-ID lookups find that record; it is then saved and uploaded.
    /// Otherwise a popup about the linking period appears after 0.6 s.
    /// </summary>
    void OnConfirmOverride(UserData data)
    {
      Debug.LogFormat("ProfileManager :: OnConfirmOverride() CanLink: {0})", data.CanLinkDevice());
      if (data.CanLinkDevice())
      {
        LocalUser = data;
        WebCommand.PhoneID = LocalUser.PhoneId;
        UpdateIcon(LocalUser.Icon);
        UpdateName();

        LocalUser.OnLinkDevice();
        SaveLocalUserData();
        SaveOnlineUserData();
      }
      else
      {
        // Invoke finds the method by its name string, so renaming ShowPopupNoMerging means
        // changing this string too.
        Invoke("ShowPopupNoMerging", 0.6f);
      }
    }

    void ShowPopupNoMerging()
    {
      string title = StringTable.GetText("too_many_fb_linking_title");
      // ## in the message is replaced with the linking period from BuildConfig.
      string desc = StringTable.GetText("too_many_fb_linking_message").Replace("##", BuildConfig.FBAccountLinkingPeriod.ToString());

      PopupManager.Instance.ShowOkMessage(title, desc, () =>
      {
      });
    }

    void OnCancelOverride()
    {

    }
  }
}
