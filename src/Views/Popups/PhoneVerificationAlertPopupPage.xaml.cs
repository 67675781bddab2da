/*
 * Shows a phone-verification popup whose task, completed when the popup disappears, reports the
 * view model's no-more-ask choice.
 */
using Rg.Plugins.Popup.Pages;
using EvleVia.ViewModels.Popups;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;

namespace EvleVia.Views.Popups
{
    public partial class PhoneVerificationAlertPopupPage : PopupPage
    {
        private TaskCompletionSource<bool> _taskCompletionSource;
        /// <summary>
        /// Read this only after OnAppearing has created the source.
        /// </summary>
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
        public PhoneVerificationAlertPopupPage()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (viewModel?.RefPage == null)
            {
                viewModel.RefPage = this;
            }
            // Each appearance gets a fresh source, so every showing has its own task.
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The result is false when there is no view model, and the cancel command runs only
            // after it is set.
            _taskCompletionSource.SetResult(viewModel?.NoMoreAskChoosen ?? false);
            viewModel?.CancelCommand?.Execute(null);
        }
    }
}
