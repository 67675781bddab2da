/*
 * Shows a popup for a tracker's transport mode that callers can await. Each appearance creates a
 * fresh completion source, and on disappearing the page runs the view model's cancel command, then
 * completes PopupClosedTask with TransportEnabled.
 */
using Rg.Plugins.Popup.Pages;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.ViewModels;
using EvleVia.ViewModels.Popups;
using Xamarin.Forms;

namespace EvleVia.Views.Popups
{
    public partial class TransportModePopupPage : PopupPage
    {
        private TaskCompletionSource<bool> _taskCompletionSource = default;
        /// <summary>
        /// Read this only after the page has appeared, because before OnAppearing the completion
        /// source is still null.
        /// </summary>
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
        TransportModeViewModel viewModel;

        public TransportModePopupPage()
        {
            InitializeComponent();
        }

        public TransportModePopupPage(EvoDeviceModel tracker)
        {
            InitializeComponent();
            viewModel = new TransportModeViewModel()
            {
                Tracker = tracker,
                RefPage = this
            };
            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel?.CancelCommand?.Execute(null);
            // When built with the parameterless constructor there is no view model, so the awaited
            // result is false.
            _taskCompletionSource.SetResult(viewModel?.TransportEnabled ?? false);
        }
    }
}
