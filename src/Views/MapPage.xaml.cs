/*
 * Code-behind for a map page that passes the map's camera-idle, pin-click and selected-pin events
 * to a MapViewModel, and shows the map layout only while App.TrackersList has entries. On
 * appearing it subscribes to tracker-updated and resume messages, handles each after a 500 ms
 * delay, and drops both subscriptions on disappearing. Each appearance keeps, rebuilds or
 * re-points the view model based on App.TrackerSelectedUid. With no selected UID it navigates to
 * the vehicles route instead.
 */
using System;
using System.Linq;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using Xamarin;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.GoogleMaps;
using EvleVia;
using EvleVia.Helpers;

using EvleVia.ViewModels;
using EvleVia.Models;
using EvleVia.Services;
using EvleVia.Views;

namespace EvleVia.Views
{
    /// <summary>
    /// Map view
    /// </summary>
    /// <seealso cref="Xamarin.Forms.ContentPage" />
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Replaced in OnAppearingExecution; the event lambdas read this field when they fire, so
        /// they always reach the current instance.
        /// </summary>
        MapViewModel viewModel;

        public MapPage()
        {
            InitializeComponent();

            // The null-conditional covers events raised before the view model is created below.
            _deviceMap.CameraIdled += (sender, e) => viewModel?.OnMapCameraIdled(sender, e);

            _deviceMap.PinClicked += (sender, e) => viewModel?.OnPinClicked(sender, e);

            _deviceMap.SelectedPinChanged += (sender, e) => viewModel?.OnSelectedPinChanged(sender, e);

            try
            {
                // A null or empty tracker list hides the layout; any exception here is swallowed
                // and leaves visibility unchanged.
                if (App.TrackersList != null && App.TrackersList.Count > 0)
                {
                    mapLayoutPage.IsVisible = true;
                }
                else
                {
                    mapLayoutPage.IsVisible = false;
                }
            }
            catch (Exception) { }

            viewModel = new MapViewModel(_deviceMap);
            BindingContext = viewModel;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Clear stored subscription to events
            MessagingCenter.Unsubscribe<AppDataMessaging, EvoDeviceModel>(this, AppDefines.AppTrackerUpdated);
            // Matches the two Subscribe calls in OnAppearing, so no messages reach the page while
            // it is hidden.
            MessagingCenter.Unsubscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired);

            viewModel?.OnDisappearingVm();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            MessagingCenter.Subscribe<AppDataMessaging, EvoDeviceModel>(this, AppDefines.AppTrackerUpdated, async (sender, args) =>
            {
                // Null payloads are ignored.
                if (args != null)
                {
                    // Add delay for avoiding bad position
                    await System.Threading.Tasks.Task.Delay(500);
                    viewModel?.OnTrackerUpdatedVm(args);
                }
            });

            MessagingCenter.Subscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired, async (sender) =>
            {
                await System.Threading.Tasks.Task.Delay(500);
                // A resume reruns the same setup as a normal appearance.
                OnAppearingExecution();
            });

            OnAppearingExecution();
        }

        private void OnAppearingExecution()
        {
            try
            {
                if (App.TrackersList != null && App.TrackersList.Count > 0)
                {
                    mapLayoutPage.IsVisible = true;
                }
                else
                {
                    mapLayoutPage.IsVisible = false;
                }
            }
            catch (Exception) { }

            // Check if the data are changed
            if (!string.IsNullOrWhiteSpace(App.TrackerSelectedUid))
            {
                EvoDeviceModel trackerSelected = null;

                try
                {
                    // First throws when no tracker matches, and the catch leaves trackerSelected
                    // null, which forces a new view model below.
                    trackerSelected = App.TrackersList.First(t => t.UID == App.TrackerSelectedUid);
                }
                catch (Exception) { }
                                
                // Setup view components
                if (viewModel == null || viewModel.Trk == null || trackerSelected == null || trackerSelected.UID != viewModel.Trk.UID || viewModel.receivedForegroundUpdate)
                {
                    // A new view model is built when none exists, it has no tracker, the selected
                    // tracker is missing or changed, or a foreground update was received.
                    viewModel = new MapViewModel(_deviceMap);
                    BindingContext = viewModel;
                }
                else if (viewModel.DeviceMap != _deviceMap)
                {
                    viewModel?.MapSetInitialCamera(_deviceMap);
                }

                // Runs on the reused or newly built view model alike.
                viewModel?.OnAppearingVm();
                return;
            }

            // Reached only when no tracker UID is selected.
            try
            {
                // Switch to vehicle list if item missing
                PageService navigation = new PageService();
                navigation.GoToShellRouteAsync("//vehicles");
            }
            catch (Exception) { }

            return;
        }
    }
}
