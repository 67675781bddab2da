/*
 * Shows one tracker's details and binds them by path to a DeviceInfoViewModel: its type icons,
 * battery, last-seen time, test notification, alarm calls, UID, firmware, self-test and unpair
 * controls. The constructor loads the XAML and sets a parameterless view model as binding context,
 * which is not kept in the field. It then binds the eight XAML type icons by index and builds the
 * details section in code. A tracker passed in, or found when the page appears, replaces that
 * context with a tracker view model kept in the field. Page lifecycle, back presses and image taps
 * are forwarded to that view model.
 */
using Rg.Plugins.Popup.Pages;
using System;
using System.Linq;
using EvleVia.Controls;
using EvleVia.Models;
using EvleVia.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EvleVia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceInfoPage : ContentPage
    {
        /// <summary>
        /// Set only by VMInit. It stays null for a page built without a tracker until OnAppearing
        /// finds one, so every later use checks for null.
        /// </summary>
        DeviceInfoViewModel viewModel;

        public DeviceInfoPage()
        {
            InitializeComponent();
            // The bindings made next and in BuildDeviceDetails are string paths, so they follow
            // any later BindingContext change, including the one VMInit makes.
            BindingContext = new DeviceInfoViewModel();
            ApplyBindings();
            // deviceDetails comes from the XAML; only its content is built in code.
            deviceDetails.Content = BuildDeviceDetails();
        }

        /// <summary>
        /// The parameterless constructor builds the layout and its bindings; the tracker's view
        /// model then replaces its binding context.
        /// </summary>
        public DeviceInfoPage(EvoDeviceModel tracker) : this()
        {
            VMInit(tracker);
        }
        /// <summary>
        /// Replacing BindingContext re-resolves every path binding on the page and its children
        /// against the tracker's view model.
        /// </summary>
        void VMInit(EvoDeviceModel trk)
        {
            viewModel = new DeviceInfoViewModel(trk);

            this.BindingContext = viewModel;
        }

        private void ApplyBindings()
        {
            this.SetBinding(TitleProperty, nameof(DeviceInfoViewModel.Title));

            // The array position is the TypeIcons index used in the paths, so devType0 binds
            // TypeIcons[0] and devType7 binds TypeIcons[7]. Null entries are skipped.
            DeviceTypeIcon[] typeIcons = { devType0, devType1, devType2, devType3, devType4, devType5, devType6, devType7 };
            for (int i = 0; i < typeIcons.Length; i++)
            {
                if (typeIcons[i] == null)
                    continue;

                typeIcons[i].SetBinding(DeviceTypeIcon.IsSelectedProperty, $"TypeIcons[{i}].IsSelected");
                typeIcons[i].SetBinding(DeviceTypeIcon.ImageSrcNameProperty, $"TypeIcons[{i}].ImageSrcName");
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // Looks for the tracker whose UID equals App.TrackerSelectedUid, but only uses it
                // when no view model exists yet. Any exception from the lookup or from VMInit is
                // swallowed, and the page stays without a view model.
                var tracker = App.TrackersList.FirstOrDefault(trk => trk.UID == App.TrackerSelectedUid);

                if (viewModel == null && tracker != null)
                {
                    VMInit(tracker);
                }
            }
            catch (Exception) { }

            if (viewModel != null)
            {
                // Gives each view model entry its XAML icon, in the same index order as
                // ApplyBindings, on every appearance. TypeIcons must hold at least eight entries.
                viewModel.TypeIcons[0].innerView = devType0;
                viewModel.TypeIcons[1].innerView = devType1;
                viewModel.TypeIcons[2].innerView = devType2;
                viewModel.TypeIcons[3].innerView = devType3;
                viewModel.TypeIcons[4].innerView = devType4;
                viewModel.TypeIcons[5].innerView = devType5;
                viewModel.TypeIcons[6].innerView = devType6;
                viewModel.TypeIcons[7].innerView = devType7;
            }

            // Runs after innerView is assigned, so the view model already holds the icon views.
            viewModel?.OnAppearingVm();
        }
        protected override void OnDisappearing()
        {
            // The view model is notified before the base page handling runs.
            viewModel?.OnDisappearingVm();
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the page is closed only by
            // ClosePageAsync, run on the main thread; without a view model a new PageService
            // closes it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await (viewModel?.ClosePageAsync() ?? new PageService().PopModalAsync());
            });
            return true;
        }


        /// <summary>
        /// Because this is an async void handler, its awaits run after the event returns. Photo
        /// selection and cropping start only when ImageTapAsync returns true, and a tap does
        /// nothing without a view model.
        /// </summary>
        protected async void ImageTappedEvent(object sender, EventArgs e)
        {
            if (viewModel != null && await viewModel.ImageTapAsync())
                await viewModel.SelectPhotoSourceAndCrop();
        }

        /// <summary>
        /// The image starts dimmed at 0.4 opacity. The trigger sets 1.0 while
        /// TypeIcons[index].IsSelected is true and restores 0.4 when it turns false; for index 6
        /// the source path is TypeIcons[6].ImageSrcName.
        /// </summary>
        private View BuildTypeIcon(int index)
        {
            var icon = new Image { Opacity = 0.4 };
            icon.SetBinding(Image.SourceProperty, $"TypeIcons[{index}].ImageSrcName");

            var selectedTrigger = new DataTrigger(typeof(Image))
            {
                Binding = new Binding($"TypeIcons[{index}].IsSelected"),
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1.0 });
            icon.Triggers.Add(selectedTrigger);

            return icon;
        }

        private View BuildDeviceDetails()
        {
            var typeIcons = new StackLayout { Orientation = StackOrientation.Horizontal };
            // Only entries 6 and 7 get icons built here. They bind the same TypeIcons entries as
            // devType6 and devType7.
            typeIcons.Children.Add(BuildTypeIcon(6));
            typeIcons.Children.Add(BuildTypeIcon(7));

            var batteryLabel = new Label();
            batteryLabel.SetBinding(Label.TextProperty, "BattLabel");
            batteryLabel.SetBinding(Label.TextColorProperty, "BattLabelColor");

            var lastSeenLabel = new Label();
            lastSeenLabel.SetBinding(Label.TextProperty, "LastSeenDateString");

            var pushTestButton = new Button { Text = "Test notification" };
            // Visibility and enabled state both follow PushCanBeSent, so the button is shown only
            // when it can be used.
            pushTestButton.SetBinding(VisualElement.IsVisibleProperty, "PushCanBeSent");
            pushTestButton.SetBinding(VisualElement.IsEnabledProperty, "PushCanBeSent");
            pushTestButton.SetBinding(Button.CommandProperty, "PushNotificationTestCommand");

            var alarmCallsLabel = new Label();
            // Paths beginning with Tracker. read properties of the view model's Tracker object
            // rather than of the view model itself.
            alarmCallsLabel.SetBinding(Label.TextProperty, "Tracker.AlarmCallsMonthLeft");

            var uidLabel = new Label();
            uidLabel.SetBinding(Label.TextProperty, "UidLabel");
            var uidTap = new TapGestureRecognizer();
            uidTap.SetBinding(TapGestureRecognizer.CommandProperty, "UidRevealCommand");
            uidLabel.GestureRecognizers.Add(uidTap);

            var firmwareLabel = new Label();
            firmwareLabel.SetBinding(Label.TextProperty, "Tracker.FirmwareVersion");
            // The underline appears only while FotaShouldBeExecuted is true. The tap command is
            // attached whether or not the label is underlined.
            var fotaTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("Tracker.FotaShouldBeExecuted"),
                Value = true
            };
            fotaTrigger.Setters.Add(new Setter { Property = Label.TextDecorationsProperty, Value = TextDecorations.Underline });
            firmwareLabel.Triggers.Add(fotaTrigger);
            var firmwareTap = new TapGestureRecognizer();
            firmwareTap.SetBinding(TapGestureRecognizer.CommandProperty, "FwVerTapCommand");
            firmwareLabel.GestureRecognizers.Add(firmwareTap);

            var selftestReportButton = new Button { Text = "Self-test report" };
            selftestReportButton.SetBinding(VisualElement.IsVisibleProperty, "Tracker.HasSelftestReport");
            selftestReportButton.SetBinding(Button.CommandProperty, "SelftestReportTapCommand");

            // The separator shares the report button's visibility, so it shows only when a report
            // exists. The whole section is hidden when SelftestAvailable is false.
            var selftestSeparator = new BoxView { HeightRequest = 1 };
            selftestSeparator.SetBinding(VisualElement.IsVisibleProperty, "Tracker.HasSelftestReport");

            var selftestStartButton = new Button { Text = "Start self-test" };
            selftestStartButton.SetBinding(Button.CommandProperty, "SelftestStartTapCommand");

            var selftestSection = new StackLayout();
            selftestSection.SetBinding(VisualElement.IsVisibleProperty, "Tracker.SelftestAvailable");
            selftestSection.Children.Add(selftestReportButton);
            selftestSection.Children.Add(selftestSeparator);
            selftestSection.Children.Add(selftestStartButton);

            var unpairButton = new Button { Text = "Unpair" };
            unpairButton.SetBinding(Button.CommandProperty, "UnpairTrackerCommand");

            var loadingIndicator = new ActivityIndicator();
            loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "AppLoading");

            // Order of insertion sets the top-to-bottom order of the section.
            var details = new StackLayout();
            details.Children.Add(typeIcons);
            details.Children.Add(batteryLabel);
            details.Children.Add(lastSeenLabel);
            details.Children.Add(pushTestButton);
            details.Children.Add(alarmCallsLabel);
            details.Children.Add(uidLabel);
            details.Children.Add(firmwareLabel);
            details.Children.Add(selftestSection);
            details.Children.Add(unpairButton);
            details.Children.Add(loadingIndicator);

            return details;
        }
    }
}
