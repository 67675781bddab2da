using Rg.Plugins.Popup.Pages;
using System;
using System.Linq;
using EvleVia.Models;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    public partial class DeviceInfoPage : ContentPage
    {
        DeviceInfoViewModel viewModel;

        public DeviceInfoPage()
        {
            InitializeComponent();
 		}

        public DeviceInfoPage(EvoDeviceModel tracker)
        {
            InitializeComponent();
            VMInit(tracker);
        }
        void VMInit(EvoDeviceModel trk)
        {
            viewModel = new DeviceInfoViewModel(trk);

            this.BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var tracker = App.TrackersList.FirstOrDefault(trk => trk.UID == App.TrackerSelectedUid);

                // The parameterless constructor leaves no view model, so one is built here from
                // the selected tracker on first appearance only; if the lookup throws or finds
                // nothing, the page runs without one.
                if (viewModel == null && tracker != null)
                {
                    VMInit(tracker);
                }
            }
            catch (Exception) { }

            if (viewModel != null)
            {
                // TypeIcons needs at least eight entries; the views are rebound on every
                // appearance.
                viewModel.TypeIcons[0].innerView = devType0;
                viewModel.TypeIcons[1].innerView = devType1;
                viewModel.TypeIcons[2].innerView = devType2;
                viewModel.TypeIcons[3].innerView = devType3;
                viewModel.TypeIcons[4].innerView = devType4;
                viewModel.TypeIcons[5].innerView = devType5;
                viewModel.TypeIcons[6].innerView = devType6;
                viewModel.TypeIcons[7].innerView = devType7;
            }

            viewModel?.OnAppearingVm();
        }
        protected override void OnDisappearing()
        {
            viewModel?.OnDisappearingVm();
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the page is closed only by
            // ClosePageAsync, run on the main thread.
            base.OnBackButtonPressed();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await viewModel?.ClosePageAsync();
            });
            return true;
        }


        protected async void ImageTappedEvent(object sender, EventArgs e)
        {
            // Photo source selection and cropping run only when ImageTapAsync returns true.
            if (await viewModel?.ImageTapAsync())
                await viewModel?.SelectPhotoSourceAndCrop();
        }
    }
}
