/*
 * Passes page lifecycle events to the view model, reports failures while appearing through
 * AppCenterHelpers, and turns a tap on a device into a command that opens its map.
 */
using System;
using System.Linq;
using EvleVia.Models;
using EvleVia.Services;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicesPage : ContentPage
    {
        public DevicesPage()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception)
            {
                // If the page fails to build, it tries to go back to the root page; the null check
                // skips this when no view model is set.
                viewModel?.PageServiceVm.GoToRootAsync();
            }
        }

        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();

                await viewModel?.OnAppearingVm();
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel?.OnDisappearingVm();
        }

        void OnCollectionViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedDevice = e.CurrentSelection.FirstOrDefault() as EvoDeviceModel;
            (sender as CollectionView).SelectedItem = null;
            if (selectedDevice != null)
            {
                viewModel?.OpenDeviceMapCommand?.Execute(selectedDevice);
            }
        }
    }
}
