/*
 * The constructor lays out the title and a running spinner; OnAppearing then waits the configured
 * pause, pops the popup and completes the task that callers await.
 */
using System;
using System.Threading.Tasks;
using EvleVia.Helpers;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace EvleVia.Views.Popups
{
    /// <summary>
    /// Shows the title of an arm or disarm request while it runs, closes itself after
    /// LockCommandExecutionPauseSeconds, then completes PopupClosedTask.
    /// </summary>
    public class LockUnlockPopupProgressPage : PopupPage
    {
        private readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;

        public LockUnlockPopupProgressPage(string title)
        {
            Title = title;
            // Tapping outside the popup does not close it, so removal is left to the timed pop in
            // OnAppearing.
            CloseWhenBackgroundIsClicked = false;
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = 20,
                BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("PageBackgroundColor"),
                Children =
                {
                    new Label { Text = title, HorizontalTextAlignment = TextAlignment.Center },
                    new ActivityIndicator { IsRunning = true, Color = (Color)ResourcesHelpers.GetResourceValue("PrimaryColor") }
                }
            };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // If OnAppearing runs again after the task has completed, it returns at once instead
            // of waiting and popping again.
            if (_taskCompletionSource.Task.IsCompleted)
                return;
            await Task.Delay(TimeSpan.FromSeconds(AppDefines.LockCommandExecutionPauseSeconds));
            await Navigation.PopPopupAsync();
            // The result is set only after PopPopupAsync returns, so an awaiting caller resumes
            // once the popup is gone; unlike SetResult, TrySetResult does not throw if a result
            // was already set.
            _taskCompletionSource.TrySetResult(true);
        }
    }
}
