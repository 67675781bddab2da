/*
 * Declares the navigation and dialog operations view models call without touching pages directly:
 * alerts and action sheets, the Xamarin.Forms navigation and modal stacks, Rg.Plugins.Popup
 * popups, Shell routes, and replacing the app's main page.
 */
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
    public interface IPageService
    {
        bool RootPageIsShell();
        Task DisplayAlert(string title, string message, string cancel);
        /// <summary>
        /// Unlike the one-button overload, this returns a bool result for the caller to await.
        /// </summary>
        Task<bool> DisplayAlert(string title, string message, string ok, string cancel);
        /// <summary>
        /// Destruction defaults to null and buttons is params, so callers may pass any number of
        /// options.
        /// </summary>
        Task<string> DisplayActionSheet(string title, string cancel, string destruction = null, params string[] buttons);
        Task PushAsync(Page page, bool animated = true);
        Task PushModalAsync(Page page);
        Task PushRgPopupAsync(PopupPage popup);
        Task ClearModalStack();
        bool IsModal(Page page);
        Task PopAsync();
        Task PopModalAsync();
        Task PopRgPopupAsync();
        Task GoToRootAsync();
        Task GoToShellRouteAsync(string route = "");
        void AppChangeMainPage(Page page);
    }
}
