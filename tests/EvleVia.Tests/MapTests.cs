/*
 * Drives the map tab and the pushed map page against the fake store. It covers the selected
 * tracker's pins and camera, the timed refresh, arming through the lock, the map type, sharing,
 * go-to, the police call and the bottom sheet. Helpers read the page's Map control by name and
 * render its pins and camera as invariant "lat,lon/value" strings, so assertions compare plain
 * text. Buttons are tapped by finding the single button bound to a view model command. Outside
 * actions such as opening maps, the dialer or a share are checked in DeviceRequests.Log, which
 * each test instance clears first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.Views;
using EvleVia.Views.Popups;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;
using Map = Xamarin.Forms.GoogleMaps.Map;

namespace EvleVia.Tests
{
    public class MapTests : AppTest
    {
        public MapTests(AppFixture fixture) : base(fixture)
        {
            // The log is shared by all tests, so each instance starts from empty to count only its
            // own requests.
            DeviceRequests.Clear();
        }

        /// <summary>Signs in, taps the tracker in the vehicle list and waits for the map tab to show its data.</summary>
        static MapBottomSheetPage OpenMap(string uid)
        {
            var page = OpenFromList<MapBottomSheetPage>(uid, list => list.OpenDeviceMapCommand);
            // Waits up to 15 s until the view model holds this tracker, loading has finished and
            // the pin list is built, so the callers' checks see loaded data.
            Assert.True(Phone.WaitFor(() => Vm(page).Trk?.UID == uid && !Vm(page).AppLoading && Vm(page).PinList != null, 15000));
            return page;
        }

        static MapViewModel Vm(Page page) => (MapViewModel)page.BindingContext;

        static Map MapOf(Page page) => page.FindByName<Map>("_deviceMap");

        /// <summary>Taps the page's button that runs this command; it must be shown and enabled.</summary>
        static void Tap(Page page, Func<MapViewModel, ICommand> command) => Phone.Run(() =>
        {
            var target = command(Vm(page));
            // Only Button and ImageButton are searched; Single throws unless exactly one of them
            // is bound to the command.
            var button = Descendants<VisualElement>(page).Single(v => (v as Button)?.Command == target || (v as ImageButton)?.Command == target);
            Assert.True(button.IsVisible && button.IsEnabled, "the button is not shown or not enabled");
            ((IButtonController)button).SendClicked();
        });

        /// <summary>
        /// Each pin becomes "position/transparency", joined with ';'. Invariant formatting keeps
        /// decimal dots, for example "45.4642,9.19/0".
        /// </summary>
        static string Pins(Page page) => Phone.Run(() => string.Join(";", MapOf(page).Pins.Select(p => FormattableString.Invariant($"{p.Position}/{p.Transparency}"))));

        /// <summary>
        /// Target and zoom as "target/zoom"; with no camera position both parts are empty and the
        /// result is just "/".
        /// </summary>
        static string Camera(Page page) => Phone.Run(() => FormattableString.Invariant($"{MapOf(page).CameraPosition?.Target}/{MapOf(page).CameraPosition?.Zoom}"));

        [Fact]
        public void MapTabShowsTheSelectedTrackerAndRefreshesOnlyWhileShown()
        {
            // AppDefines.AppBackgroundTimerSpan is static and shared, so it is saved, set to 1 to
            // make refreshes fast, and restored in finally.
            int span = AppDefines.AppBackgroundTimerSpan;
            AppDefines.AppBackgroundTimerSpan = 1;
            try
            {
                var page = OpenMap("NX3000101");
                var screen = Phone.ScreenText(page);
                Assert.Contains("Urban", screen);
                Assert.Contains("SN-3000101", screen);
                // The screen shows the newest telemetry's UTC time converted to local time, as
                // day/month/year hours:minutes.
                var seen = Fixture.Store.Find("NX3000101").Telemetries[0].DateTelemetry.ToLocalTime();
                Assert.Contains(seen.ToString("dd/MM/yyyy HH:mm"), screen);
                Assert.DoesNotContain("Police", screen);
                // One opaque pin at the last position, with the camera on it at zoom 17.5 and the
                // unlocked icon.
                Assert.Equal("45.4642,9.19/0", Pins(page));
                Assert.Equal("45.4642,9.19/17.5", Camera(page));
                Assert.EndsWith("map-unlocked.svg", Vm(page).LockUnlockImgSrc);

                // The server moves on: a new position, a new name, armed from elsewhere.
                var tracker = Fixture.Store.Find("NX3000101");
                // The new telemetry is prepended so it becomes index 0, the newest, which the map
                // then shows.
                tracker.Telemetries = tracker.Telemetries.Prepend(new Backend.Telemetry { DateTelemetry = DateTime.UtcNow, Latitude = 45.5, Longitude = 9.25 }).ToList();
                tracker.Device.FriendlyName = "Urban 2";
                tracker.Desired.AlarmArmed = true;
                Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("Urban 2") && Pins(page) == "45.5,9.25/0", 5000));
                Assert.Equal("45.5,9.25/17.5", Camera(page));
                Assert.EndsWith("map-locked.svg", Vm(page).LockUnlockImgSrc);

                // After switching to the list, a name change must not reach the view model within
                // 2.5 s, because the refresh runs only while the map tab is shown.
                Phone.Run(() => Shell.Current.GoToAsync("//main/vehicles"));
                WaitForPage<DevicesPage>();
                tracker.Device.FriendlyName = "Urban 3";
                Assert.False(Phone.WaitFor(() => Vm(page).Trk.FriendlyName == "Urban 3", 2500), "refreshed while hidden");

                // Without a selected tracker (as after unpairing it) the map tab goes back to the list.
                App.TrackerSelectedUid = string.Empty;
                Phone.Run(() => Shell.Current.GoToAsync("//main/map"));
                // The map route redirects to the vehicles tab when no tracker is selected.
                Assert.True(Phone.WaitFor(() => Phone.VisiblePage is DevicesPage && Shell.Current.CurrentState.Location.ToString().Contains("vehicles")));
                // The list, loaded again, selects a tracker again.
                Assert.True(Phone.WaitFor(() => App.TrackerSelectedUid != string.Empty));
            }
            finally
            {
                AppDefines.AppBackgroundTimerSpan = span;
            }
        }

        /// <summary>
        /// Columns are: tracker, value ORed into its alarm flag, expected pins, expected camera,
        /// and whether the police button is shown. NX3000104 shows an alarm trail: the newest pin
        /// is opaque and older ones have transparency 0.4, 0.5 and 0.6.
        /// </summary>
        [Theory]
        [InlineData("NX2000105", false, "", "49.684391,8.619998/3", false)]
        [InlineData("NX2000105", true, "", "49.684391,8.619998/3", false)]
        [InlineData("NX3000106", false, "45.4781,9.2254/0", "45.4781,9.2254/17.5", false)]
        [InlineData("NX3000101", null, "45.4642,9.19/0", "45.4642,9.19/17.5", false)]
        [InlineData("NX3000104", false, "45.4853,9.2041/0;45.4853,9.2041/0.4;45.4821,9.2003/0.5;45.479,9.1968/0.6", "45.4853,9.2041/17.5", true)]
        public void PositionsOnTheMap(string uid, bool? alarm, string pins, string camera, bool police)
        {
            // Lifted bool? OR: true on either side gives true, false|false stays false, and a null
            // argument turns a false flag into null. For example, NX3000101 with null keeps true
            // if its flag was true, and otherwise becomes null.
            Fixture.Store.Find(uid).Device.IsAlarm |= alarm;
            var page = OpenMap(uid);
            Assert.True(Phone.WaitFor(() => Pins(page) == pins && Camera(page) == camera), Pins(page) + " " + Camera(page));
            var screen = Phone.ScreenText(page);
            Assert.Equal(police, screen.Contains("Police"));
            // Share and Go to appear only when there is a position; the no-GPS image appears only
            // when there is none and the argument was not true.
            Assert.Equal(pins != "", screen.Contains("Share") && screen.Contains("Go to"));
            Assert.Equal(pins == "", Vm(page).PositionNotAvailable);
            Assert.Equal(pins == "" && alarm != true ? "parking_nogps2.png" : "", Vm(page).NoPositionImage);

            Phone.Run(() => Vm(page).MapGotoCommand.Execute(null));
            // Go-to logs a "[map]" request only with a position; without one WaitFor gives false
            // after 1 s.
            Assert.Equal(pins != "", Phone.WaitFor(() => DeviceRequests.Log.Any(r => r.StartsWith("[map]")), 1000));
        }

        [Fact]
        public void AnEncryptedPositionNotInFourPartsIsLeftOffTheAlarmTrail()
        {
            var tracker = Fixture.Store.Find("NX3000106");
            tracker.Device.IsAlarm = true;
            var oldest = tracker.Telemetries[2];
            // Cutting at the last ';' drops the oldest record's final field. That record is then
            // left off, so the trail ends at the 0.5 pin.
            oldest.EncryptedData = oldest.EncryptedData.Substring(0, oldest.EncryptedData.LastIndexOf(';'));
            var page = OpenMap("NX3000106");
            Assert.Equal("45.4781,9.2254/0;45.4781,9.2254/0.4;45.4779,9.2231/0.5", Pins(page));
        }

        [Fact]
        public void LockArmsAndDisarmsWithTheProgressPopupAndOnlyPausesTheRefresh()
        {
            int span = AppDefines.AppBackgroundTimerSpan;
            AppDefines.AppBackgroundTimerSpan = 1;
            try
            {
                var page = OpenMap("NX3000101");
                // Arms, then disarms. Each pass opens the progress popup with its title, waits for
                // the store's desired twin to match, waits for the popup to close back to the map,
                // and checks that the icon flipped and the lock can be tapped again.
                foreach (var (arm, title, icon) in new[] { (true, TranslationResources.AlarmActivation, "map-locked.svg"), (false, TranslationResources.AlarmDeactivation, "map-unlocked.svg") })
                {
                    Tap(page, vm => vm.LockImageTapCommand);
                    var popup = WaitForPage<LockUnlockPopupProgressPage>(3000);
                    Assert.Contains(title, Phone.ScreenText(popup));
                    Assert.True(Phone.WaitFor(() => Fixture.Store.Find("NX3000101").Desired.AlarmArmed == arm));
                    WaitForPage<MapBottomSheetPage>(10000);
                    Assert.True(Phone.WaitFor(() => Vm(page).LockUnlockImgSrc.EndsWith(icon) && Vm(page).LockImageTapCommand.CanExecute(null)));
                }

                // Refresh ticks fell while the popup was open; the map tab still refreshes after it.
                Fixture.Store.Find("NX3000101").Device.FriendlyName = "Urban Evening";
                Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("Urban Evening"), 5000));
            }
            finally
            {
                AppDefines.AppBackgroundTimerSpan = span;
            }
        }

        [Fact]
        public void ALockTappedWhileTheTwinIsUnknownStaysUsable()
        {
            var tracker = Fixture.Store.Find("NX3000101");
            // With no armed value in the twin the lock arms the tracker, as the list's switch does.
            tracker.Desired.AlarmArmed = null;
            var page = OpenMap("NX3000101");
            Tap(page, vm => vm.LockImageTapCommand);
            // Confirms the tracker was armed and loading has ended before the twin is removed.
            Assert.True(Phone.WaitFor(() => tracker.Desired.AlarmArmed == true && !Vm(page).AppLoading, 15000));
            // The server loses the tracker's twin (offline, so nothing brings it back).
            (tracker.Online, tracker.Desired) = (false, null);
            Phone.Run(() => Shell.Current.GoToAsync("//main/vehicles"));
            WaitForPage<DevicesPage>();
            Phone.Run(() => Shell.Current.GoToAsync("//main/map"));
            page = WaitForPage<MapBottomSheetPage>();
            // Back on the map tab the reloaded tracker has no twin properties.
            Assert.True(Phone.WaitFor(() => Vm(page).Trk.DeviceTwinProps == null && !Vm(page).AppLoading));
            Tap(page, vm => vm.LockImageTapCommand);
            // A lock tap with no twin must end with loading cleared and the command usable again
            // within 3 s.
            Assert.True(Phone.WaitFor(() => !Vm(page).AppLoading && Vm(page).LockImageTapCommand.CanExecute(null), 3000));
        }

        [Fact]
        public void AMapOfATrackerNoLongerListedCanBeMoved()
        {
            StartSignedIn();
            WaitForPage<DevicesPage>();
            Assert.True(Phone.WaitFor(() => App.TrackersList?.Count > 0, 15000));
            // The selected tracker is not in the list (as after unpairing it elsewhere); the user pans the map.
            App.TrackerSelectedUid = "NX3000201";
            Phone.Run(() => Shell.Current.GoToAsync("//main/map"));
            var page = WaitForPage<MapBottomSheetPage>();
            // Moving the camera raises the map's camera events with no tracker loaded; Trk stays
            // null.
            Phone.Run(() => MapOf(page).AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new Position(45.46, 9.19), 12))));
            Assert.Null(Vm(page).Trk);
        }

        [Fact]
        public void MapTypeSwitchesAndIsKeptAcrossPages()
        {
            var page = OpenMap("NX3000101");
            // Hybrid is the starting type. One tap switches to Street, shows the satellite icon
            // for the next switch and stores the type as an int preference.
            Assert.Equal(MapType.Hybrid, Phone.Run(() => MapOf(page).MapType));
            Tap(page, vm => vm.MapTypeChangeCommand);
            Assert.Equal(MapType.Street, Phone.Run(() => MapOf(page).MapType));
            Assert.EndsWith("map-sat.svg", Vm(page).MapTypeImgSrc);
            Assert.Equal((int)MapType.Street, Preferences.Get(StorageConstants.DetailMapTypeKey, -1));

            Phone.Run(() => Shell.Current.Navigation.PushAsync(new MapPage()));
            var other = WaitForPage<MapPage>();
            // A new MapPage starts from the stored preference, so it opens on Street.
            Assert.True(Phone.WaitFor(() => MapOf(other).MapType == MapType.Street && !Vm(other).AppLoading));
            Tap(other, vm => vm.MapTypeChangeCommand);
            Phone.Run(() => Shell.Current.Navigation.PopAsync());
            WaitForPage<MapBottomSheetPage>();
            // Switching on the pushed page returns to Hybrid, and the tab follows it after the
            // pop.
            Assert.True(Phone.WaitFor(() => MapOf(page).MapType == MapType.Hybrid));
        }

        [Fact]
        public void ShareOffersTheCurrentPositionOrATimedLink()
        {
            var page = OpenMap("NX3000101");
            Tap(page, vm => vm.MapShareLocationCommand);
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count == 1));
            // Action sheet buttons: Cancel, a null destruction button, then the three timed links
            // and the current-position choice.
            Assert.Equal(new[] { TranslationResources.Cancel, null, TranslationResources.Share15min, TranslationResources.Share1hour, TranslationResources.Share8hour, TranslationResources.ShareCurrentPositionOnly }, Phone.Dialogs[0].Buttons);

            Phone.Answer(TranslationResources.ShareCurrentPositionOnly);
            Tap(page, vm => vm.MapShareLocationCommand);
            Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Count == 1));
            // The current-position share logs a directions link with six decimals per coordinate.
            Assert.EndsWith(" https://maps.google.com/maps?daddr=45.464200,9.190000", DeviceRequests.Log[0]);

            foreach (var (choice, minutes) in new[] { (TranslationResources.Share15min, 15), (TranslationResources.Share1hour, 60), (TranslationResources.Share8hour, 480) })
            {
                Phone.Answer(choice);
                int shared = DeviceRequests.Log.Count;
                Tap(page, vm => vm.MapShareLocationCommand);
                Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Count == shared + 1));
                var sharing = Fixture.Store.Sharings.Last();
                // Each timed share adds a store sharing whose Stop minus Start is minutes × 60,
                // for example 8 hours → 28800. The logged link ends with "/token/stop".
                Assert.Equal(("NX3000101", minutes * 60L), (sharing.Uid, sharing.Stop - sharing.Start));
                Assert.EndsWith($" {AppDefines.SharingLocationFrontendUrl}/{sharing.Token}/{sharing.Stop}", DeviceRequests.Log.Last());
            }
            Assert.Equal(3, Fixture.Store.Sharings.Count);
            // Three sharings from the timed choices, plus the current-position share, give four
            // logged requests.
            Assert.Equal(4, DeviceRequests.Log.Count);
        }

        [Fact]
        public void GoToAndPoliceOpenTheMapAndTheDialer()
        {
            var page = OpenMap("NX3000104");
            Tap(page, vm => vm.MapGotoCommand);
            Tap(page, vm => vm.MapCallPoliceCommand);
            Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Count == 2));
            // Go-to logs first with the pin's position, then the police call logs the dialer
            // request.
            Assert.StartsWith("[map] 45.4853,9.2041 ", DeviceRequests.Log[0]);
            Assert.Equal("[dialer] 112", DeviceRequests.Log[1]);
        }

        [Fact]
        public void BottomSheetSlidesUpAndDownOnTapAndSwipe()
        {
            var page = OpenMap("NX3000104");
            var sheet = Phone.Run(() => page.FindByName<View>("BottomSheet"));
            var arrow = Phone.Run(() => page.FindByName<Label>("BottomSheetArrowLabel"));
            // Each direction has exactly one swipe recognizer on the sheet, which is found and
            // fired directly.
            void Swipe(SwipeDirection d) => sheet.GestureRecognizers.OfType<SwipeGestureRecognizer>().Single(g => g.Direction == d).SendSwiped(sheet, d);
            // State is "height/arrow rotation/map bottom padding". Collapsed it is 85/90/65 and
            // expanded it is 200/-90/185.
            Func<string> state = () => Phone.Run(() => $"{sheet.HeightRequest}/{arrow.Rotation}/{MapOf(page).Padding.Bottom}");
            Assert.True(Phone.WaitFor(() => state() == "85/90/65"), state());

            var steps = new (Action Gesture, string State)[]
            {
                (() => sheet.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(sheet), "200/-90/185"),
                (() => sheet.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(sheet), "85/90/65"),
                (() => Swipe(SwipeDirection.Up), "200/-90/185"),
                (() => Swipe(SwipeDirection.Down), "85/90/65"),
            };
            // A crash count unchanged over all gestures shows none of them threw.
            int crashes = Phone.Crashes.Count;
            foreach (var (gesture, expected) in steps)
            {
                Phone.Run(gesture);
                Assert.True(Phone.WaitFor(() => state() == expected, 3000), state());
            }
            Assert.Equal(crashes, Phone.Crashes.Count);
        }

        [Fact]
        public void MapPageShowsTheSameTracker()
        {
            var tab = OpenMap("NX3000104");
            Phone.Run(() => Shell.Current.Navigation.PushAsync(new MapPage()));
            var page = WaitForPage<MapPage>();
            // The pushed page must reach the same tracker and the same pins as the tab it was
            // opened from.
            Assert.True(Phone.WaitFor(() => Vm(page).Trk?.UID == "NX3000104" && !Vm(page).AppLoading && Pins(page) == Pins(tab)));
            Assert.Equal(Camera(tab), Camera(page));
            var screen = Phone.ScreenText(page);
            foreach (var text in new[] { "Scooter", "SN-3000104", Vm(tab).LastSeenDateString, "Police", "Share", "Go to" })
                Assert.Contains(text, screen);
            Assert.Equal(Vm(tab).LockUnlockImgSrc, Vm(page).LockUnlockImgSrc);
            Assert.True(Phone.Run(() => page.FindByName<Grid>("mapLayoutPage").IsVisible));

            // Its tracker is unpaired elsewhere: the reloaded list lacks it when the page shows again.
            Fixture.Store.Find("NX3000104").Device.IdUtente = 0;
            App.TrackersList = App.TrackersList.Where(t => t.UID != "NX3000104").ToList();
            int crashes = Phone.Crashes.Count;
            // Pushing and popping another page makes MapPage appear again. The crash count must
            // not change while it reloads without its tracker.
            Phone.Run(() => Shell.Current.Navigation.PushAsync(new ContentPage()));
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is not MapPage));
            Phone.Run(() => Shell.Current.Navigation.PopAsync());
            WaitForPage<MapPage>();
            Assert.Equal(crashes, Phone.Crashes.Count);
        }
    }
}
