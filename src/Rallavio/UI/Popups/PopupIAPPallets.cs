namespace Rallavio.UI.Popups
{
    /// <summary>
    /// Asks before the extra pallets are offered: confirming runs the caller's callback and closes.
    /// </summary>
    public class PopupIAPPallets : PopupReset
    {
    }
}
