// Stand-in for the Acr.UserDialogs package: alerts and action sheets go to Xamarin.Forms' page
// dialogs on the main page (so the platform answers and records them); a toast is kept in
// UserDialogs.Toasts and printed as "[toast] <text>".
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void Alert(string message, string title = null, string okText = null);
        Task<string> ActionSheetAsync(string title, string cancel, string destructive,
            CancellationToken? cancelToken = null, params string[] buttons);
        void Toast(ToastConfig config);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new PageUserDialogs();

        /// <summary>Every toast shown, oldest first.</summary>
        public static List<ToastConfig> Toasts { get; } = new List<ToastConfig>();
    }

    public enum ToastPosition
    {
        Bottom,
        Top
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public System.Drawing.Color BackgroundColor { get; set; }
        public ToastPosition Position { get; set; } = ToastPosition.Bottom;
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
    }

    class PageUserDialogs : IUserDialogs
    {
        /// <summary>Shows the alert without waiting for it to be closed.</summary>
        public void Alert(string message, string title = null, string okText = null)
        {
            Device.BeginInvokeOnMainThread(() => MainPage().DisplayAlert(title, message, okText ?? "Ok"));
        }

        /// <summary>Returns the button chosen, or the cancel text when dismissed.</summary>
        public async Task<string> ActionSheetAsync(string title, string cancel, string destructive,
            CancellationToken? cancelToken = null, params string[] buttons)
        {
            var choice = await Device.InvokeOnMainThreadAsync(() => MainPage().DisplayActionSheet(title, cancel, destructive, buttons));
            return choice ?? cancel;
        }

        public void Toast(ToastConfig config)
        {
            lock (UserDialogs.Toasts)
                UserDialogs.Toasts.Add(config);
            Console.WriteLine($"[toast] {config.Message}");
        }

        static Page MainPage()
        {
            return Application.Current?.MainPage
                ?? throw new InvalidOperationException("A dialog needs Application.Current.MainPage.");
        }
    }
}
