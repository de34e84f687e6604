/*
 * Hands a finished capture to the platform share sheet and resets the pending paths. An animation
 * path wins over a still image path when both are set; callers fill shareMediaPath before calling
 * ShareMedia, which also closes the loading popup, notifies the ad manager and runs an optional
 * callback.
 */
using Rallavio;
using Rallavio.Ads;
using UnityEngine;

namespace Rallavio
{
	public class AppShareControl : MonoBehaviour
	{
		internal string shareMediaPath = "";
		internal string shareAnimationPath = "";
        public App app;

        /// <summary>
        /// Both paths are cleared whatever happened, so a second call without a new path shares
        /// nothing; a failed screenshot share is only logged, while the animation share runs
        /// without a catch.
        /// </summary>
        public void ShareMedia(System.Action<string> callback = null, string callbackParam = "")
		{
			if (!string.IsNullOrEmpty(shareAnimationPath))
			{
				GeneralSharing.Instance.ShareAnimation(shareAnimationPath, GeneralSharing.SharePlatform.OTHER);
			}
			else if (!string.IsNullOrEmpty(shareMediaPath))
			{
				try
				{
					GeneralSharing.Instance.ShareScreenshot(shareMediaPath, GeneralSharing.SharePlatform.OTHER);
				}
				catch (System.Exception e)
				{
					Debug.LogWarning(e.Message);
				}
			}

			shareAnimationPath = shareMediaPath = "";
            app.screenshotControl.ShowPopupLoading(false);

			//INTERSTITIAL
			AdsManager.Instance.OnSocialShare();

			if (callback != null)
			{
				callback(callbackParam);
			}

			callback = null;
		}

		//INFO this must be called before close app to save share, even the data is empty.
		public void SaveShareData()
		{
			if (!string.IsNullOrEmpty(shareAnimationPath))
			{
			}
			else if (!string.IsNullOrEmpty(shareMediaPath))
			{
			}

			shareMediaPath = "";
			shareAnimationPath = "";
		}

		//INFO this must be called when user click cancel and exit
		public void OnCancelShare()
		{
			shareAnimationPath = "";
			shareMediaPath = "";
		}

		private void OnShareComplete(object shareResult)
		{
			Debug.Log("OnShareComplete: " + shareResult);
		}

	}
}
