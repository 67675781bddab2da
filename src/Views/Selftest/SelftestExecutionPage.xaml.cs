/*
 * Popup page that passes a device to its viewModel, forwards appearing to it, and on disappearing
 * completes PopupClosedTask with whether the test started before cancelling the viewModel.
 */
using Rg.Plugins.Popup.Pages;
using System.Threading.Tasks;
using EvleVia.Models;
using EvleVia.ViewModels.Selftest;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views.Selftest
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelftestExecutionPage : PopupPage
    {
        private TaskCompletionSource<bool> _taskCompletionSource;
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
        public SelftestExecutionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Callers that await PopupClosedTask need this constructor.
        /// </summary>
        public SelftestExecutionPage(EvoDeviceModel evoDevice)
        {
            InitializeComponent();

            // viewModel is checked after InitializeComponent, and Tracker is set only when it is
            // non-null.
            if (viewModel != null)
            {
                viewModel.Tracker = evoDevice;
            }

            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel?.OnAppearingVm();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Completes PopupClosedTask with whether the test was started; SetResult can succeed
            // only once per task, and only the device constructor creates the source.
            _taskCompletionSource?.SetResult((bool)viewModel?.TestStarted);
            // Cancellation follows SetResult, so the reported TestStarted is read before CancelVm
            // runs.
            viewModel?.CancelVm(false);
        }
    }
}
