// Stand-in for the Rg.Plugins.Popup package: the popup stack. The platform stand-in reads
// PopupStack to find the page on top and sends Appearing/Disappearing itself, so the stack only
// keeps the pages.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        readonly List<PopupPage> _stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        /// <summary>The open popups, bottom first; the last one is shown on top.</summary>
        public IReadOnlyList<PopupPage> PopupStack
        {
            get { lock (_stack) return _stack.ToArray(); }
        }

        /// <summary>
        /// Shows the popup above every page. It gets the application as its parent, so resource
        /// lookups and page dialogs from it work. As on a phone, the push ends once the popup is
        /// on screen: the platform sends it Appearing after this main-thread turn.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            var shown = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (_stack)
                {
                    if (_stack.Contains(page))
                    {
                        shown.SetException(new InvalidOperationException("The popup page is already shown."));
                        return;
                    }
                    _stack.Add(page);
                }
                page.Parent = Application.Current;
                Device.BeginInvokeOnMainThread(() => shown.SetResult(true));
            });
            return shown.Task;
        }

        /// <summary>Closes the top popup; with no popup open there is nothing to close.</summary>
        public Task PopAsync(bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                PopupPage top;
                lock (_stack)
                {
                    if (_stack.Count == 0)
                        return;
                    top = _stack[_stack.Count - 1];
                    _stack.RemoveAt(_stack.Count - 1);
                }
                top.Parent = null;
            });
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    /// <summary>Popup calls on any INavigation; they all go to PopupNavigation.Instance.</summary>
    public static class NavigationExtensions
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true)
            => PopupNavigation.Instance.PushAsync(page, animate);

        public static Task PopPopupAsync(this INavigation navigation, bool animate = true)
            => PopupNavigation.Instance.PopAsync(animate);
    }
}
