// Stand-in for the AdinCube ads plugin: the ads stand-in. No ad network is reachable. Every call
// is recorded in AdinCube.Calls (e.g. "Rewarded.Show") for tests to read. Interstitial and
// rewarded ads are always ready; Rewarded.Fetch raises OnAdFetched, Rewarded.Show raises OnAdShown,
// OnAdCompleted and OnAdHidden in that order (no OnAdCompleted while a test has set
// Rewarded.ClosedEarly: the user closed the ad), and the consent setters raise OnAccepted/OnDeclined,
// each on the next frame of the engine loop as a plugin's callbacks would come.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AdinCube
{
    /// <summary>The calls made, in order; the app keys with their value after a colon.</summary>
    public static readonly List<string> Calls = new List<string>();

    public static void SetAndroidAppKey(string appKey) { Calls.Add("SetAndroidAppKey:" + appKey); }

    public static void SetIOSAppKey(string appKey) { Calls.Add("SetIOSAppKey:" + appKey); }

    public static class Interstitial
    {
        public static void Init() { Calls.Add("Interstitial.Init"); }
        public static bool IsReady() { return true; }
        public static void Show() { Calls.Add("Interstitial.Show"); }
    }

    public static class Rewarded
    {
        public static void Fetch()
        {
            Calls.Add("Rewarded.Fetch");
            EngineHost.Post(AdinCubeRewardedEventManager.Fetched);
        }

        public static bool IsReady() { return true; }

        /// <summary>Only test code sets it: the user closes each rewarded ad before its end.</summary>
        public static bool ClosedEarly;

        public static void Show()
        {
            Calls.Add("Rewarded.Show");
            EngineHost.Post(AdinCubeRewardedEventManager.Played);
        }
    }

    public static class UserConsent
    {
        public static void Ask() { Calls.Add("UserConsent.Ask"); }

        public static void SetAccepted()
        {
            Calls.Add("UserConsent.SetAccepted");
            EngineHost.Post(() => AdinCubeUserConsentEventManager.Answered(true));
        }

        public static void SetDeclined()
        {
            Calls.Add("UserConsent.SetDeclined");
            EngineHost.Post(() => AdinCubeUserConsentEventManager.Answered(false));
        }
    }
}

public static class AdinCubeRewardedEventManager
{
    public static event Action OnAdFetched;
    public static event Action OnAdShown;
    public static event Action OnAdCompleted;
    public static event Action OnAdHidden;
    public static event Action OnAdClicked;

    internal static void Fetched() { OnAdFetched?.Invoke(); }

    internal static void Played()
    {
        OnAdShown?.Invoke();
        if (!AdinCube.Rewarded.ClosedEarly) OnAdCompleted?.Invoke();
        OnAdHidden?.Invoke();
    }
}

public static class AdinCubeUserConsentEventManager
{
    public static event Action OnAccepted;
    public static event Action OnDeclined;

    internal static void Answered(bool accepted) { (accepted ? OnAccepted : OnDeclined)?.Invoke(); }
}
