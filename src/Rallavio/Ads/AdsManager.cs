/*
 * Wraps a rewarded-video network and an interstitial, and offers extra gem rewards for editing,
 * painting and sharing during an edit session. Initialize must run first so that currentNetwork
 * exists. PlayRewardBasedVideo stores the caller's callback, the network's completion handler only
 * sets flags, and Update later invokes the callback and records a delivery. Deliveries are kept in
 * a JSON file as a newest-first list, and a day streak in PlayerPrefs picks today's ad limit from
 * AdDeliveryLimit. OnStartEditModel and OnFinishEditoModel bracket a session, and the part and
 * share hooks do nothing outside it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Rallavio.Ads
{
    public class AdsManager : MonoBehaviour
    {
        public enum AdNetwork { Any, UnityAds }
        [SerializeField] private List<Networks.AdNetworkBase> networks;
        [SerializeField] private Networks.AdNetworkBase currentNetwork;

        /// <summary>
        /// Seconds left before a banner reload. A value at or below zero means no countdown is
        /// running, and Update sets it back to -1 when it expires.
        /// </summary>
        public float      reloadBannerTimer = -1;
        public float      reloadVideoTimer  = -1;
        /// <summary>
        /// Daily ad limits indexed by the day streak: 10 at streak 0, 12 at streak 1, and 15 from
        /// streak 2 on.
        /// </summary>
        private List<int> AdDeliveryLimit   = new List<int>() { 10, 12, 15 };

        private const string AD_DAY_COUNT = "AD_DAY_COUNT";

        private static AdsManager _instance;

        private bool bannerVisible;
        public  bool canRequestAds;

        /// <summary>
        /// Set by PlayRewardBasedVideo and used once by Update; invokeRewardedVideoCallback and
        /// rewardedAmount carry the network's result to that frame.
        /// </summary>
        private System.Action<int> callbackWatchRewardVideo;
        private bool              invokeRewardedVideoCallback;
        private int               rewardedAmount;

        private float bannerRequestTime = -1;

        /// <summary>
        /// Points at the same list as _deliveryLog whenever AdDeliveryLogs or SaveDeliveryLogs
        /// runs.
        /// </summary>
        private List<DeliveryLog> Log;

        private List<DeliveryLog> _deliveryLog;

        /// <summary>
        /// One delivered rewarded ad: the Today number when it was created and the streak value at
        /// that time. The public fields let JsonHelper persist it.
        /// </summary>
        [Serializable]
        public class DeliveryLog {
            public int date;
            public int dailyCount;

            public DeliveryLog(int dCount)
            {
                date       = Today;
                dailyCount = dCount;
            }

            internal int Date { get { return date; } }
            internal int DailyCount { get { return dailyCount; } }
        }

        /// <summary>
        /// Each flag lets its gem reward fire at most once per edit session, and OnStartEditModel
        /// clears all three.
        /// </summary>
        [SerializeField] private bool extraGemEdit;
        [SerializeField] private bool extraGemPaint;
        [SerializeField] private bool extraGemShare;

        /// <summary>
        /// startEditTime is a realtimeSinceStartup stamp; totalEditingTime is written only when a
        /// session finishes.
        /// </summary>
        [SerializeField] private float startEditTime;
        [SerializeField] private float totalEditingTime;
        [SerializeField] private bool  editingModelWithAds;

        [SerializeField][Space(10)] private List<string>     _editedParts;
        [SerializeField][Space(10)] private List<string>     paintParts;
        /// <summary>
        /// Holds the last colour grade for each painted part name. Its key count drives the paint
        /// reward, while paintParts keeps just the names.
        /// </summary>
        private                             Dictionary<string, int> _paintedParts;

        /// <summary>
        /// Counts shares made during sessions. OnStartEditModel does not reset it, so shares from
        /// earlier sessions still count.
        /// </summary>
        private int numShares;

        private void OnLoadBanner()
        {

        }

        /// <summary>
        /// Finds the scene's AdsManager on first use and caches it. While none exists, the search
        /// repeats on each access and null is returned.
        /// </summary>
        public static AdsManager Instance {
            get {
                if (_instance == null) {
                    _instance = FindObjectOfType<AdsManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaces currentNetwork with the AdinCube binding, then initialises it and the
        /// interstitial. Outside the editor the availability and play methods read currentNetwork,
        /// so this must run before them.
        /// </summary>
        public void Initialize()
        {
           currentNetwork = new Networks.AdinCubeBinding();
           currentNetwork.Initialize();
           AdinCube.Interstitial.Init();
        }

        public void Update()
        {
            // Timers count down by frame time. When the banner timer expires it clears the request
            // stamp and asks for a banner only while a session allows ads.
            if (reloadBannerTimer > 0) {
                reloadBannerTimer -= Time.deltaTime;

                if (reloadBannerTimer <= 0) {
                    reloadBannerTimer = -1;
                    bannerRequestTime = -1;
                    if (canRequestAds) {
                        RequestBanner();
                    }
                }
            }

            if (reloadVideoTimer > 0) {
                reloadVideoTimer -= Time.deltaTime;

                if (reloadVideoTimer <= 0) {
                    reloadVideoTimer = -1;
                }
            }

            // The network's completion only sets flags, so the callback runs here in Update: once,
            // then it is dropped and the delivery is logged. With no stored callback, the flag and
            // the amount are still reset and no log entry is made.
            if (invokeRewardedVideoCallback)
            {
                if(callbackWatchRewardVideo != null)
                {
                    callbackWatchRewardVideo(rewardedAmount); 
                    callbackWatchRewardVideo = null;
                    CreateDeliveryLog();
                }
                invokeRewardedVideoCallback = false;
                rewardedAmount = 0;
            }
          }

        /// <summary>
        /// Shows the interstitial when it has loaded; otherwise it calls Init again so one can load
        /// for a later call.
        /// </summary>
        public void showInterstitial()
        {
          if (AdinCube.Interstitial.IsReady())
          {
            Debug.Log("Interstitial Show");
            AdinCube.Interstitial.Show();
          }
          else
          {
            AdinCube.Interstitial.Init();
          }
        }

        public void RequestBanner()
        {
        }

        public void ShowBanner(bool show)
        {
        }

        public void UnloadBanner()
        {
        }

        /// <summary>
        /// Measures the running session: a session started at 100 s and checked at 130 s gives 30,
        /// which must exceed BuildConfig.MinEditingTime.
        /// </summary>
        public bool CanShowRewardBasedVideo()
        {
            float editingTime = Time.realtimeSinceStartup - startEditTime;
            return editingTime > BuildConfig.MinEditingTime;
        }

        /// <summary>
        /// Returns early when ads are disabled or in the editor; otherwise it only logs the current
        /// network.
        /// </summary>
        public void RequestVideo()
        {
            if (!BuildConfig.AdsEnabled) return;
            if (Application.isEditor) return;

            Debug.LogFormat("#AdsManager :: RequestVideo >> AdNetwork: {0}", currentNetwork);
        }

        private void OnRewardVideoReady(bool ready)
        {
            Debug.LogFormat("#AdsManager :: OnRewardVideoReady {0}", this);
        }

        /// <summary>
        /// The editor always reports a video, so the reward flow can run there; on a device the
        /// network decides.
        /// </summary>
        public bool RewardBasedVideoAvailable()
        {
            bool available = false;

            if (Application.isEditor)
                available = true;
            else
                available = currentNetwork.RVAvailable();

            Debug.LogFormat("#AdsManager :: RewardBasedVideoAvailable >> Available {0} >> AdNetwork: {1}", available, currentNetwork);
            return available;
        }

        /// <summary>
        /// In the editor the callback runs at once with 1 and no delivery is logged. On a device,
        /// when no video is ready, nothing happens and the callback is never called.
        /// </summary>
        public void PlayRewardBasedVideo(Action<int> callbackWatch)
        {
            Debug.LogFormat("#AdsManager :: PlayRewardBasedVideo >> AdNetwork: {0}", currentNetwork);

            if(Application.isEditor)
            {
                callbackWatch(1);
            }else if(currentNetwork.RVAvailable())
            {
                callbackWatchRewardVideo = callbackWatch;
                // This handler only records the amount; Update makes the real callback on a later
                // frame.
                currentNetwork.PlayRV((int amount) =>
                {
                    rewardedAmount = amount;
                    invokeRewardedVideoCallback = true;
                });
            }
        }

        #region DAILY AD LIMIT
        /// <summary>
        /// The current consecutive-day streak, stored in PlayerPrefs under AD_DAY_COUNT with a
        /// default of 0 and saved on every write.
        /// </summary>
        public static int AdDeliveryDailyCount {
            get {
                return PlayerPrefs.GetInt(AD_DAY_COUNT, 0);
            }
            set {
                PlayerPrefs.SetInt(AD_DAY_COUNT, value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Whole-day number taken from the local OLE Automation date, so consecutive calendar days
        /// differ by exactly 1, which the streak check relies on.
        /// </summary>
        public static int Today { get { return (int)Math.Floor(DateTime.Now.ToOADate()); } }

        private        string AdDeliveryLogPath { get { return FileUtils.PersistentDataPathFS + "ads_delivery_log.json" ; } }

        /// <summary>
        /// Loads the newest-first list from the JSON file once and caches it. With no file an empty
        /// list is used, and it is written only by SaveDeliveryLogs.
        /// </summary>
        public List<DeliveryLog> AdDeliveryLogs 
        {
            get
            {
                if (_deliveryLog == null)
                {
                    if (File.Exists(AdDeliveryLogPath))
                    {
                        _deliveryLog = JsonHelper.Deserialize<List<DeliveryLog>>(File.ReadAllText(AdDeliveryLogPath));
                    }else
                    {
                        _deliveryLog = new List<DeliveryLog>();
                    }
                }
                Log = _deliveryLog;
                return _deliveryLog;
            }
        }

        private void SaveDeliveryLogs()
        {
            // The ten newest entries always stay. Later entries dated before today are removed,
            // and i-- rechecks the entry that shifts into the freed index. With 12 entries whose
            // last two are from yesterday, both go and 10 remain.
            for (int i = 0; i < AdDeliveryLogs.Count; i++)
            {
              var log = AdDeliveryLogs[i];
              if (i >= 10 && log.Date < Today)
              {
                  Debug.LogFormat("Removing Log {0} || Log Date {1} < Today {2}", i, log.Date, Today);
                  AdDeliveryLogs.Remove(log);
                  i--;
               }
            }

            Log = AdDeliveryLogs;

            File.WriteAllText(AdDeliveryLogPath, JsonHelper.Serialize(AdDeliveryLogs));
        }

        private bool HasExceededDailyLimit()
        {
           return false;
        }

        /// <summary>
        /// Counts entries stamped with today's day number, whatever their streak value.
        /// </summary>
        public int GetAdsDeliveryCount()
        {
           var count = 0;
           foreach (var log in AdDeliveryLogs)
           {
               if (log.Date == Today)count++;
           }
           
           Debug.LogFormat("{0} Add(s) Exhibited Today: {1}", count, Today);
           return count;
        }

        /// <summary>
        /// Derives the streak from the newest log only. If that log is from yesterday with
        /// DailyCount 1, the streak becomes 2. If it is from today, the stored value is unchanged.
        /// An older log, or no log, resets it to 0.
        /// </summary>
        private void CheckAdDeliveryDailyCount()
        {
            if (AdDeliveryLogs.Count > 0)
              {
                  var lastLog = AdDeliveryLogs[0];

                  if (lastLog.Date == Today - 1)
                  {
                      AdDeliveryDailyCount = lastLog.DailyCount + 1;
                  }else if(lastLog.Date != Today)
                  {
                      AdDeliveryDailyCount = 0;
                  }

                  Debug.LogFormat("Ad Delivery Date {0}{2}{1} || Last Log Date {0}{3}{1} || Today {0}{4}{1}", "<b>", "</b>", AdDeliveryDailyCount, lastLog.Date, Today);
              }
            else
            {
                AdDeliveryDailyCount = 0;
            }
        }

        /// <summary>
        /// Refreshes the streak, then clamps streak plus dayOffset to the last index: streak 1
        /// gives 12 and streak 5 gives 15. A sum below zero makes the index negative, and the list
        /// indexer throws.
        /// </summary>
        public int GetAdDailyLimit(int dayOffset = 0)
        {
           CheckAdDeliveryDailyCount();

           var dayIndex = Mathf.Min(AdDeliveryLimit.Count - 1, AdDeliveryDailyCount + dayOffset);

           return AdDeliveryLimit[dayIndex];
        }

        /// <summary>
        /// The limit minus today's deliveries: a limit of 12 with 4 delivered today gives 8. The
        /// result goes negative if more were delivered than the limit.
        /// </summary>
        public int GetAdsLeft(int dayOffset = 0)
        {
            return GetAdDailyLimit(dayOffset) - GetAdsDeliveryCount();
        }

        /// <summary>
        /// The streak is refreshed first, so the new front entry carries today's date together with
        /// the updated streak.
        /// </summary>
        private void CreateDeliveryLog()
        {
            CheckAdDeliveryDailyCount();

            AdDeliveryLogs.Insert(0, new DeliveryLog(AdDeliveryDailyCount));

            SaveDeliveryLogs();
        }

      #endregion

      #region Reward Requirements

        /// <summary>
        /// Reads totalEditingTime from the last finished session, not the live time that
        /// CanShowRewardBasedVideo measures.
        /// </summary>
        public bool HasMetVideoRequirements()
        {
            if (totalEditingTime < BuildConfig.MinEditingTime)
                return false;
            return true;
        }

        private void ResetVideoRequirements()
        {
            totalEditingTime = 0;
        }

        /// <summary>
        /// Starts a session: ads may be requested, the clock restarts, and all three
        /// once-per-session gem flags clear. The part collections and numShares are kept.
        /// </summary>
        public void OnStartEditModel()
        {
            canRequestAds       = true;
            startEditTime       = Time.realtimeSinceStartup;
            editingModelWithAds = true;

            extraGemEdit = extraGemShare = extraGemPaint = false;
        }

        /// <summary>
        /// totalEditingTime is overwritten with this session's length, not added to.
        /// </summary>
        public void OnFinishEditoModel()
        {
            canRequestAds = false;
            totalEditingTime    = Time.realtimeSinceStartup - startEditTime;
            editingModelWithAds = false;
        }

        private List<string> EditedParts {
            get {
                if (_editedParts == null) {
                    _editedParts = new List<string>();
                }

                return _editedParts;
            }
        }

        private Dictionary<string, int> PaintedParts {
            get {
                if (_paintedParts == null) {
                    _paintedParts = new Dictionary<string, int>();
                }
                return _paintedParts;
            }
        }

        /// <summary>
        /// Counts distinct part names. Once the count reaches BuildConfig.MinEditedParts and a
        /// video is available, the list clears and the edit gem fires once. If no video is ready
        /// the list stays, so the next edit tries again.
        /// </summary>
        public void OnEditPart(string partName)
        {
            if (!editingModelWithAds) return;

            if (!EditedParts.Contains(partName)) {
                EditedParts.Add(partName);
            }

            if (EditedParts.Count >= BuildConfig.MinEditedParts && !extraGemEdit) {
                if(RewardBasedVideoAvailable())
                {
                    EditedParts.Clear();
                    extraGemEdit = true;
                    UI.Gems.GemsManager.Instance.ShowExtraGemReward();
                }
            }
        }

        /// <summary>
        /// Repainting a part only updates its grade, so the threshold counts distinct parts. Both
        /// collections clear when the paint gem fires.
        /// </summary>
        public void OnPaintPart(string partName, int colorGrade)
        {
            if (!editingModelWithAds) return;

            if (PaintedParts.ContainsKey(partName)) {
                PaintedParts[partName] = colorGrade;
            }
            else {
                PaintedParts.Add(partName, colorGrade);
            }

            if (!paintParts.Contains(partName)) {
                paintParts.Add(partName);
            }

            if (PaintedParts.Count >= BuildConfig.MinPaintedParts && !extraGemPaint) {
                if(RewardBasedVideoAvailable())
                {
                    PaintedParts.Clear();
                    paintParts.Clear();

                    extraGemPaint = true;
                    UI.Gems.GemsManager.Instance.ShowExtraGemReward();
                }
            }
        }

        /// <summary>
        /// Each share made within a session counts. When the total reaches
        /// BuildConfig.MinSocialShares and a video is available, the share gem fires once per
        /// session.
        /// </summary>
        public void OnSocialShare()
        {
            if (!editingModelWithAds) return;

            numShares++;
            if (numShares >= BuildConfig.MinSocialShares)
            {
                if (!extraGemShare && RewardBasedVideoAvailable())
                {
                    extraGemShare = true;
                    UI.Gems.GemsManager.Instance.ShowExtraGemReward();
                }
            }
        }

#endregion
    }
}
