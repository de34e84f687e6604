/*
 * Base class for rewarded-video and banner network bindings, whose virtual defaults do nothing or
 * report unavailable. Subclasses store callbacks through RequestRV and PlayRV, then fire them
 * through OnRVLoaded and OnRVCompleted, each of which calls its callback at most once and clears
 * it.
 */
using System;
using UnityEngine;

namespace Rallavio.Ads.Networks
{
    public class AdNetworkBase
    {
        protected Action<int> playRVCallback;
        private Action<bool> requestRVCallback;

        internal virtual void Initialize()
        {
        }

        /// <summary>
        /// A new request replaces any pending load callback, and null is accepted.
        /// </summary>
        internal virtual void RequestRV(Action<bool> callback = null)
        {
            requestRVCallback = callback;
        }

        protected void OnRVLoaded(bool success)
        {
            Debug.LogFormat("AdNetworkBase :: OnRVLoaded() -> Success: {0}, Callback: {1}", success, requestRVCallback);
            if (requestRVCallback != null) requestRVCallback(success);
            requestRVCallback = null;
        }

        internal virtual bool RVAvailable()
        {
            return false;
        }

        internal virtual void PlayRV(Action<int> callback)
        {
            playRVCallback = callback;
        }

        /// <summary>
        /// Fires and clears the play callback, then requests the next video without a load
        /// callback, which also clears any pending one.
        /// </summary>
        protected void OnRVCompleted(int amount)
        {
            Debug.LogFormat("AdNetworkBase :: OnRVCompleted() -> Amount: {0}, Callback: {1}", amount, playRVCallback);
            if(playRVCallback != null) playRVCallback(amount);
            playRVCallback = null;

            RequestRV();
        }

        internal virtual void RequestBanner()
        {
        }

        internal virtual void ShowBanner()
        {
        }

        internal virtual void HideBanner()
        {
        }

        internal virtual bool BannerAvailable()
        {
            return false;
        }

    }
}
