namespace Rallavio.UI.Popups
{
    /// <summary>
    /// Asks before the colouring is reset: confirming runs the caller's callback and closes, as
    /// PopupDiscardChanges does for its caller.
    /// </summary>
    public class PopupReset : PopupDiscardChanges
    {
    }
}
