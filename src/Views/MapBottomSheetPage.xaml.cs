/*
 * Shows a device map with a bottom sheet that slides between a collapsed and an expanded height.
 * The page creates a MapViewModel bound to the map, forwards the map's camera, pin-click and
 * pin-selection events to it, and listens for tracker-update and app-resume messages only between
 * OnAppearing and OnDisappearing. Each appearance shows the map layout only when App.TrackersList
 * has entries. It then reuses, rebuilds or re-targets the view model for the selected tracker, or
 * goes to the vehicles route when none is selected, and re-applies the sheet's current state. Tap
 * and swipe gestures share the ResizeIsRunning flag, so a gesture that arrives while another is
 * still being dispatched is dropped.
 */
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Microsoft.AppCenter.Analytics;
using XF.Material.Forms.UI;
using System.Threading.Tasks;
using Xamarin.Forms.GoogleMaps;
using System;
using System.Linq;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapBottomSheetPage : ContentPage
    {
        /// <summary>
        /// Replaced in OnAppearingExecution when the selected tracker changes; the map event
        /// lambdas read this field each time they fire, so they always reach the current instance.
        /// </summary>
        private MapViewModel viewModel;

        /// <summary>
        /// Set before a resize is dispatched to the main thread and cleared once the slide has been
        /// committed, not when its animation finishes.
        /// </summary>
        private bool ResizeIsRunning = false;

        /// <summary>
        /// Duration in milliseconds shared by both slide animations.
        /// </summary>
        private uint AnimationLength = 150;
        /// <summary>
        /// Expanded sheet height; the expanded map bottom padding is derived from it as 200 - 15 =
        /// 185.
        /// </summary>
        private double BottomSheetUpHeightValue = 200;
        private double SlideControlsDeltaValue = 15;
        /// <summary>
        /// Collapsed map bottom padding; the collapsed sheet height is this value plus 20, which is
        /// 85.
        /// </summary>
        private double MapBottomPaddingRef = 65;
        private double DownYConstraint = 0.9;
        private double UpYConstraint = 0.5;
        /// <summary>
        /// Each slide method reads this flag to return early when the sheet is already in its
        /// target state, and sets it right after committing.
        /// </summary>
        private bool BottomSheetIsUp = false;

        public MapBottomSheetPage()
        {
            InitializeComponent();

            // These handlers are attached before viewModel is assigned; an event raised before
            // then is ignored through the null-conditional call.
            _deviceMap.CameraIdled += (sender, e) => viewModel?.OnMapCameraIdled(sender, e);
            _deviceMap.PinClicked += (sender, e) => viewModel?.OnPinClicked(sender, e);
            _deviceMap.SelectedPinChanged += (sender, e) => viewModel?.OnSelectedPinChanged(sender, e);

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

            // Built after InitializeComponent so that _deviceMap already exists when the view
            // model receives it.
            viewModel = new MapViewModel(_deviceMap);
            BindingContext = viewModel;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Removes the handlers added in OnAppearing, so they don't stack up over repeated
            // appearances and don't run while the page is hidden.
            MessagingCenter.Unsubscribe<AppDataMessaging, Models.EvoDeviceModel>(this, AppDefines.AppTrackerUpdated);
            MessagingCenter.Unsubscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired);
            viewModel?.OnDisappearingVm();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Null payloads are ignored, and each update waits 500 ms before reaching the view
            // model; nothing awaits this async lambda.
            MessagingCenter.Subscribe<AppDataMessaging, Models.EvoDeviceModel>(this, AppDefines.AppTrackerUpdated, async (sender, args) => {
                if (args != null)
                {
                    await Task.Delay(500);
                    viewModel?.OnTrackerUpdatedVm(args);
                }
            });

            // On resume, the full appearance logic runs again after a 500 ms delay.
            MessagingCenter.Subscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired, async (sender) => {
                await Task.Delay(500);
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
        
            if (!string.IsNullOrWhiteSpace(App.TrackerSelectedUid))
            {
                Models.EvoDeviceModel device = null;
                try
                {
                    // First throws when no tracker matches or the list is null; the catch leaves
                    // device null, which makes the finally block build a new view model.
                    device = App.TrackersList.First(t => t.UID == App.TrackerSelectedUid);

                }
                catch (Exception) { }
                finally
                {
                    // A fresh view model is built when there is none, when it has no tracker, when
                    // the selected device is missing, or when its UID differs, for example Trk.UID
                    // "A" with "B" selected. One is also built after receivedForegroundUpdate is
                    // set. Otherwise the model is kept and only its camera is reset if it holds a
                    // different map instance.
                    if (viewModel == null || viewModel.Trk == null || device == null || device.UID != viewModel.Trk.UID || viewModel.receivedForegroundUpdate)
                    {
                        viewModel = new MapViewModel(_deviceMap);
                        BindingContext = viewModel;

                    }
                    else if (viewModel.DeviceMap != _deviceMap)
                    {
                        viewModel?.MapSetInitialCamera(_deviceMap);
                    }

                    // Runs in both branches, so a reused model and a new one both get their
                    // appearance hook.
                    viewModel?.OnAppearingVm();
                }
            }
            else
            {
                try
                {
                    var pageService = new PageService();
                    // The navigation task is not awaited, so failures after the call starts are
                    // not caught here.
                    pageService.GoToShellRouteAsync("//vehicles");
                }
                catch (Exception) { }
            }

            // The flag is flipped before each slide call so that its early-return guard passes.
            // The net effect re-applies the current state from the present sizes: if the flag is
            // true, it becomes false, SlideUpBottomSheet runs and sets it true again. On first
            // appearance the flag is false, so the sheet collapses.
            Device.InvokeOnMainThreadAsync(() => {
                try
                {
                    if (BottomSheetIsUp)
                    {
                        BottomSheetIsUp = false;
                        SlideUpBottomSheet();
                    }
                    else
                    {
                        BottomSheetIsUp = true;
                        SlideDownBottomSheet();
                    }
                }
                catch (Exception) { }
            });
        }



        private void SlideUpBottomSheet()
        {
            if (BottomSheetIsUp)
            {
                return;
            }


            // The child animations are all added over the full 0..1 span, so they run together for
            // AnimationLength.
            Animation parentAnimation = new Animation();

            //Icon Animation
            Animation ArrowIconAnimation = new Animation(
            v =>
            {
                // Rotates linearly from the arrow's present angle to -90 degrees.
                BottomSheetArrowLabel.Rotation = v;
            },
            BottomSheetArrowLabel.Rotation, -90, Easing.Linear);

            //MapBalance Animation
            Animation MapBalanceAnimation = new Animation(
            v =>
            {
                // Only the bottom padding changes; the other sides are copied from the current
                // padding on every tick.
                _deviceMap.Padding = new Thickness(left: _deviceMap.Padding.Left, top: _deviceMap.Padding.Top, right: _deviceMap.Padding.Right, bottom: v);
            },
            _deviceMap.Padding.Bottom, BottomSheetUpHeightValue - SlideControlsDeltaValue, Easing.CubicInOut);

            //Card Animation
            Animation CardAnimation = new Animation(
            v =>
            {
                // Starts from the laid-out Height rather than the last HeightRequest, so an
                // interrupted slide continues from what is on screen.
                BottomSheet.HeightRequest = v;
            },
            BottomSheet.Height, BottomSheetUpHeightValue, Easing.CubicInOut);

            //Controls Bar Animation
            Animation ControlsBarAnimation = null;
            // The controls bar moves only when its laid-out Y is not 0. Its target offset is 200 -
            // HeightRequest + 15, so a HeightRequest of 60 gives 155.
            if (controlsContainer?.Y != 0)
            {
                ControlsBarAnimation = new Animation(
                v =>
                {
                    controlsContainer.TranslationY = v;
                },
                controlsContainer.TranslationY, BottomSheetUpHeightValue - controlsContainer.HeightRequest + SlideControlsDeltaValue, Easing.CubicInOut);
            }

            parentAnimation.Add(0, 1, ArrowIconAnimation);
            parentAnimation.Add(0, 1, MapBalanceAnimation);
            parentAnimation.Add(0, 1, CardAnimation);
            if (ControlsBarAnimation != null)
            {
                parentAnimation.Add(0, 1, ControlsBarAnimation);
            }
                
            // Ticks every 10 ms (the default rate is 16 ms) for a length of 150 ms; a new commit
            // under the same name replaces a running slide-up.
            parentAnimation.Commit(this, "SlideUpAnimation", 10, length: AnimationLength, easing: null, null);
            // The flag changes as soon as the animation is committed, so the next request sees the
            // new state before the motion ends.
            BottomSheetIsUp = true;
        }

        private void SlideDownBottomSheet()
        {
            if (!BottomSheetIsUp)
            {
                return;
            }


            Animation parentAnimation = new Animation();

            //Icon Animation
            Animation ArrowIconAnimation = new Animation(
            v =>
            {
                // Rotates linearly from the present angle to 90 degrees.
                BottomSheetArrowLabel.Rotation = v; 
            },
            BottomSheetArrowLabel.Rotation, 90, Easing.Linear);

            //MapBalance Animation
            Animation MapBalanceAnimation = new Animation(
            v =>
            {          
                _deviceMap.Padding = new Thickness(left: _deviceMap.Padding.Left, top: _deviceMap.Padding.Top, right: _deviceMap.Padding.Right, bottom: v);
            },
            _deviceMap.Padding.Bottom, MapBottomPaddingRef, Easing.CubicInOut);

            //Card Animation
            Animation CardAnimation = new Animation(
            v => 
            {
                BottomSheet.HeightRequest = v;
            },
            BottomSheet.Height, (MapBottomPaddingRef + 20), Easing.CubicInOut);

            //Controls Bar Animation
            Animation ControlsBarAnimation = null;
            if (controlsContainer?.Y != 0)
            {
                ControlsBarAnimation = new Animation(
                v =>
                {
                    controlsContainer.TranslationY = v;
                },
                controlsContainer.TranslationY, 0, Easing.CubicInOut);
            }

            parentAnimation.Add(0, 1, ArrowIconAnimation);
            parentAnimation.Add(0, 1, MapBalanceAnimation);
            parentAnimation.Add(0, 1, CardAnimation);
            if (ControlsBarAnimation != null)
            {
                parentAnimation.Add(0, 1, ControlsBarAnimation);
            }

            // Uses a different animation name from the slide-up, so committing it does not replace
            // a running slide-up.
            parentAnimation.Commit(this, "SlideDownAnimation", 10, length: AnimationLength, easing: null, null);
            BottomSheetIsUp = false;
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Drops the tap while a previous resize is still being dispatched.
            if (ResizeIsRunning)
            {
                return;
            }
            ResizeIsRunning = true;


            Device.InvokeOnMainThreadAsync(() => {
                try
                {
                    if (!BottomSheetIsUp)
                    {
                        SlideUpBottomSheet();           
                    }
                    else
                    {
                        SlideDownBottomSheet();
                    }
                }
                catch (Exception) { }

                // Reached even when a slide throws, because the catch swallows the exception, so
                // the flag cannot stay set.
                ResizeIsRunning = false;
            });
        }

        private void SwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {     
            if (ResizeIsRunning)
            {
                return;
            }
            ResizeIsRunning = true;

            Device.InvokeOnMainThreadAsync(() => {
                try
                {
                    // Left and right swipes change nothing, but they still clear the flag below.
                    switch (e.Direction)
                    {
                        case SwipeDirection.Up:
                            SlideUpBottomSheet();
                            break;
                        case SwipeDirection.Down:
                            SlideDownBottomSheet();
                            break;
                    }
                }
                catch (Exception) { }


                ResizeIsRunning = false;
            });
        }

        private void PanGestureRecognizer_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
        }
    }
}
