/*
 * Shows self-test results for one tracker in a popup. The tracker comes either from the
 * constructor argument or from the "uid" route parameter, which is looked up in App.TrackersList.
 * Appearing and disappearing are passed on to the view model, and closing completes
 * PopupClosedTask with true.
 */
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using EvleVia.Models;
using EvleVia.ViewModels.Selftest;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views.Selftest
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [QueryProperty(nameof(Uid), "uid")]
    public partial class SelftestResultsPage : PopupPage
    {
        private TaskCompletionSource<bool> _taskCompletionSource;
        /// <summary>
        /// Only the constructor that takes a device creates the completion source, so this task is
        /// available only on pages built that way.
        /// </summary>
        public Task<bool> PopupClosedTask => _taskCompletionSource.Task;
        
        
        public SelftestResultsPage()
        {
            InitializeComponent();
        }

        public SelftestResultsPage(EvoDeviceModel evo) 
        {
            // This runs before the tracker is assigned, so that viewModel is already set up from
            // the XAML when it is used.
            InitializeComponent();
            if(viewModel != null)
                viewModel.Tracker = evo;
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// The tracker of the autotest route (//main/vehicles/autotest?uid=...), from the loaded list.
        /// </summary>
        public string Uid
        {
            get => viewModel?.Tracker?.UID;
            set
            {
                // If the list is not loaded or no UID matches, the tracker becomes null.
                if (viewModel != null)
                    viewModel.Tracker = App.TrackersList?.FirstOrDefault(t => t.UID == value);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel?.OnAppearingVm();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The task completes when the popup first closes; TrySetResult lets later closes pass
            // without throwing.
            _taskCompletionSource?.TrySetResult(true);
            viewModel?.OnDisappearingVm();
        }
    }
}
