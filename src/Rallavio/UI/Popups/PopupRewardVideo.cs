namespace Rallavio.UI.Popups
{
    /// <summary>
    /// Offers a video for gems: confirming runs the caller's confirm callback (play the video),
    /// closing runs its cancel callback, as PopupUnlockModel answers its caller.
    /// </summary>
    public class PopupRewardVideo : PopupUnlockModel
    {
    }
}
