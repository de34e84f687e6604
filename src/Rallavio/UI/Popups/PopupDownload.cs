/*
 * A popup with nothing added beyond what PopupBase gives.
 */
namespace Rallavio.UI.Popups
{
    public class PopupDownload : PopupBase
    {
    }
}
