/*
 * Popup page that gives an EvoDeviceModel to its viewModel as Tracker and passes the page's
 * appearing and disappearing events on to the view model's OnAppearingVm and OnDisappearingVm.
 */
using EvleVia.Models;
using EvleVia.ViewModels;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace EvleVia.Views
{
    public partial class FirmwareUpdatePage : PopupPage
    {
        public FirmwareUpdatePage()
        {
            InitializeComponent();
        }

        public FirmwareUpdatePage(EvoDeviceModel evoDevice)
        {
            InitializeComponent();
            // Tracker is assigned only after InitializeComponent has run and only when viewModel
            // is non-null; otherwise the device is not passed on.
            if (viewModel != null)
            {
                viewModel.Tracker = evoDevice;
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
            viewModel?.OnDisappearingVm();
        }
    }
}
