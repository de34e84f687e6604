/*
 * Connects AdNetworkBase to the AdinCube rewarded-video SDK. Initialize sets the app key for the
 * platform, subscribes to the rewarded events and fetches the first video. After that, fetch,
 * completion and hide events feed back into the base-class callbacks. A completed video always
 * grants an amount of 1.
 */
using System;
using UnityEngine;

namespace Rallavio.Ads.Networks
{
    public class AdinCubeBinding : AdNetworkBase
    {

        internal override void Initialize()
        {
            base.Initialize();
            Debug.Log("AdinCubeBinding :: Initialize()");

            // Every platform other than Android gets the iOS key.
            if (Application.platform == RuntimePlatform.Android)
            {
                AdinCube.SetAndroidAppKey(BuildConfig.AppConfig.AdinCubeKey);
            }
            else
            {
                AdinCube.SetIOSAppKey(BuildConfig.AppConfig.AdinCubeKey);
            }
            AdinCubeRewardedEventManager.OnAdCompleted += OnAdCompleted;
            AdinCubeRewardedEventManager.OnAdFetched   += OnRvFetched; 
            AdinCubeRewardedEventManager.OnAdClicked   += OnRvClicked;  
            AdinCubeRewardedEventManager.OnAdShown     += OnRvShown;
            AdinCubeRewardedEventManager.OnAdHidden    += OnRvHidden;
            // The first fetch comes after the subscriptions, so its fetched event reaches
            // OnRvFetched.
            RequestRV();
        }

        private void OnRvFetched()
        {
            Debug.Log("AdinCubeBinding :: OnRvFetched()");
            // Reports whether a video is really ready after the fetch event, rather than assuming
            // success.
            OnRVLoaded(AdinCube.Rewarded.IsReady());
        }

        private void OnAdCompleted()
        {
            Debug.Log("AdinCubeBinding :: OnAdCompleted()");
              OnRVCompleted(1);
        }

        private void OnRvClicked()
        {
            Debug.Log("AdinCubeBinding :: OnRvClicked()");
        }

        private void OnRvShown()
        {
            Debug.Log("AdinCubeBinding :: OnRvShown()");

        }

        private void OnRvHidden()
        {
            Debug.Log("AdinCubeBinding :: OnRvHidden()");
            // Closed before its end: no reward, but the shown ad is used up, so a new one is fetched.
            if (playRVCallback != null)
            {
                // If OnAdCompleted already ran, OnRVCompleted has cleared the callback and
                // fetched, so no second fetch happens here.
                playRVCallback = null;
                RequestRV();
            }
        }

        internal override void RequestRV(Action<bool> callback = null)
        {
            Debug.Log("AdinCubeBinding :: RequestRV()");
            base.RequestRV(callback);
           AdinCube.Rewarded.Fetch();
        }

        internal override void PlayRV(Action<int> callback)
        {
            Debug.Log("AdinCubeBinding :: PlayRV()");
            // The callback is stored before Show, so completion events that arrive while the ad
            // plays can find it.
            base.PlayRV(callback);
            
            AdinCube.Rewarded.Show();
        }

        internal override bool RVAvailable()
        {
            Debug.LogFormat("AdinCubeBinding :: RVAvailable() -> {0}", AdinCube.Rewarded.IsReady());
            return AdinCube.Rewarded.IsReady();
        }
    }
}
