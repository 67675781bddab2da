/*
 * Tests the vehicles tab after a sign-in on the login page. Each test checks the list, the cards
 * and the fake server's tracker state in Fixture.Store. OpenVehicles signs in, waits for
 * DevicesPage and its first non-empty load, and keeps the AppShell in the shell field for route
 * checks. Card polls the page for the DeviceCardControl whose command parameter carries a given
 * UID. Tap runs every tap recognizer of a chosen view on a card. AddDevice walks the add-device
 * page. Tests change tracker data on the fake server, then trigger the app action and wait for the
 * list, dialogs or popups to reflect it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using EvleVia.Controls;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.ViewModels.Popups;
using EvleVia.Views;
using EvleVia.Views.Popups;
using PhonePlatform;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class VehiclesTests : AppTest
    {
        public VehiclesTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Set only by OpenVehicles. Tests that sign in through StartSignedIn leave it null.
        /// </summary>
        AppShell shell;

        /// <summary>Signs in on the login page, which opens the vehicles tab, and waits for its list.</summary>
        DevicesPage OpenVehicles(string email = "demo@evlevia.example", string password = "demo1234")
        {
            StartApp();
            var login = (LoginViewModel)WaitForPage<LoginPage>().BindingContext;
            Phone.Run(() =>
            {
                login.UserEmail = email;
                login.Pass = password;
                login.LoginCommand.Execute(null);
            });
            var page = WaitForPage<DevicesPage>();
            shell = Phone.Run(() => (AppShell)Application.Current.MainPage);
            // Waits until the list is non-empty and no lock action is still loading, so tests
            // start from a settled list.
            Assert.True(Phone.WaitFor(() => Vm(page).DevicesList?.Count > 0 && !Vm(page).LockLoading), "the device list did not load");
            return page;
        }

        static DevicesViewModel Vm(DevicesPage page) => (DevicesViewModel)page.BindingContext;

        /// <summary>The card of the tracker with this uid, as the list shows it.</summary>
        static DeviceCardControl Card(Page page, string uid)
        {
            // Polls because cards appear only after the list has been laid out. The card is
            // matched by the UID of its EvoDeviceModel command parameter.
            DeviceCardControl card = null;
            Assert.True(Phone.WaitFor(() =>
            {
                Phone.ScreenText(page);
                card = Descendants<DeviceCardControl>(page).FirstOrDefault(c => (c.CommandDeviceInfoParameter as EvoDeviceModel)?.UID == uid);
                return card != null;
            }), "no card for " + uid);
            return card;
        }

        /// <summary>Taps the view of the card that shows this image (or, with none, the card's name).</summary>
        static void Tap(DeviceCardControl card, string image = null) => Phone.Run(() =>
        {
            // With no image name, the first StackLayout that contains a Label is tapped, which is
            // the card's name area. Otherwise, the first Image whose source text contains the name
            // is tapped.
            var view = Descendants<View>(card).First(v => image == null
                ? v is StackLayout s && s.Children.OfType<Label>().Any()
                : v is Image i && i.Source?.ToString().Contains(image) == true);
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.Command?.Execute(tap.CommandParameter);
        });

        [Fact]
        public void TheListShowsTheTrackersAndReloadsOnPull()
        {
            var page = OpenVehicles();
            string screen = Phone.ScreenText(page);
            foreach (var line in new[] { "Urban", "Protection off", "Trail", "Protection on", "Scooter", "Alarm!", "Road" })
                Assert.Contains(line, screen);
            // The demo account has six trackers, although the text check above lists only some of
            // them.
            Assert.Equal(6, App.TrackersList.Count);
            // The lock icon of each card follows its state: unlocked, locked or alarm.
            foreach (var (uid, icon) in new[] { ("NX3000101", "map-unlocked"), ("NX3000102", "map-locked"), ("NX3000104", "map-alarm") })
            {
                var card = Card(page, uid);
                Assert.Contains(icon, Phone.Run(() => card.LockIconSvgSource));
            }
            Assert.True(Phone.WaitFor(() => shell.MapTabIsEnabled));
            // After loading, the tracker with the alarm icon is the selected one, and the map tab
            // is enabled.
            Assert.Equal("NX3000104", App.TrackerSelectedUid);

            // Renames the tracker on the server, then starts a pull-to-refresh by setting
            // IsRefreshing on the RefreshView. The new name can only appear through that reload.
            Fixture.Store.Find("NX3000101").Device.FriendlyName = "Commuter";
            Phone.Run(() => Descendants<RefreshView>(page).Single().IsRefreshing = true);
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("Commuter")));
            Assert.True(Phone.WaitFor(() => !Vm(page).IsRefreshing));
        }

        /// <summary>Opens AddDevicePage from the list, types the uid and taps OK.</summary>
        static AddDevicePage AddDevice(DevicesPage page, string typed)
        {
            // Each step runs in its own Phone.Run, so the page has opened before the entry is
            // looked up.
            Phone.Run(() => Vm(page).AddDeviceCommand.Execute(null));
            var add = WaitForPage<AddDevicePage>();
            Phone.Run(() => Descendants<Entry>(add).Single().Text = typed);
            Phone.Run(() => ((AddDeviceViewModel)add.BindingContext).OkCommand.Execute(null));
            return add;
        }

        [Fact]
        public void AddDevicePairsDisarmsAndListsTheTracker()
        {
            var page = OpenVehicles();
            // The UID is typed in lower case; the view model is expected to hold it in upper case.
            var add = AddDevice(page, "nx3000201");
            Assert.Equal("NX3000201", Phone.Run(() => ((AddDeviceViewModel)add.BindingContext).UID));
            // The list grows from six trackers to seven once the page has returned to DevicesPage.
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is DevicesPage && Vm(page).DevicesList.Count == 7, 15000));
            var t = Fixture.Store.Find("NX3000201");
            // Pairing assigns the tracker to user 1001 and leaves its alarm disarmed.
            Assert.Equal(1001, t.Device.IdUtente);
            Assert.False(t.Desired.AlarmArmed);
            Assert.Equal(7, App.TrackersList.Count);
            Assert.Contains(Phone.Dialogs, d => d.Message == TranslationResources.PairingOkMessage);
            Assert.Contains("...201", Phone.ScreenText(page));
        }

        [Fact]
        public void AnItalianAccountPairsInItalianAndItsListStaysItalian()
        {
            Fixture.Store.FindUser("other@evlevia.example").PhoneVerified = true;
            var page = OpenVehicles("other@evlevia.example", "other1234");
            AddDevice(page, "NX3000201");
            // The Italian account starts with one tracker, so two are expected after pairing.
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is DevicesPage && Vm(page).DevicesList.Count == 2, 15000));
            // The pairing request ends in the account's language code.
            Assert.Contains("POST /api/device/NX3000201/pair/it", Fixture.Requests);
            Assert.Contains(Phone.Dialogs, d => d.Message == "Il dispositivo è stato associato al tuo account.");
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("...201")));
            foreach (var text in new[] { "Aggiungi dispositivo", "Protezione disattivata" })
                Assert.Contains(text, Phone.ScreenText(page));
        }

        [Fact]
        public void AddDeviceClosesAfterPairingWhenTheListReloadFails()
        {
            var page = OpenVehicles();
            // Requests under this path are dropped, so the list reload after pairing fails while
            // the pairing itself succeeds.
            Fixture.Store.DropPath = "/api/device/1000/";
            int crashes = Phone.Crashes.Count;
            var add = AddDevice(page, "NX3000201");
            WaitForPage<DevicesPage>();
            Assert.Equal(1001, Fixture.Store.Find("NX3000201").Device.IdUtente);
            Assert.False(Phone.Run(() => ((AddDeviceViewModel)add.BindingContext).AppLoading));
            // The failed reload leaves the add page not loading and records no new crash.
            Assert.Equal(crashes, Phone.Crashes.Count);
        }

        [Fact]
        public void AddDeviceRefusesUnknownForeignAndEmptyUids()
        {
            var page = OpenVehicles();
            // Cases: an unknown UID expects the pre-pairing message; a UID owned by user 1002
            // expects the invalid-device message; blank input must show no dialog within one
            // second. Each case cancels back to the list.
            foreach (var (uid, message) in new[] { ("NX9999999", TranslationResources.ServerErr_INVALID_DEVICE_Preaccoppiare), ("NX3000301", TranslationResources.ServerErr_INVALID_DEVICE), ("  ", null) })
            {
                Phone.Dialogs.Clear();
                var add = AddDevice(page, uid);
                if (message != null)
                    Assert.True(Phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message == message)), uid);
                else
                    Assert.False(Phone.WaitFor(() => Phone.Dialogs.Count > 0, 1000));
                Assert.Same(add, Phone.VisiblePage);
                Phone.Run(() => ((AddDeviceViewModel)add.BindingContext).CancelCommand.Execute(null));
                WaitForPage<DevicesPage>();
                Assert.True(Phone.WaitFor(() => !Vm(page).LockLoading));
            }
            // The tracker owned by the other account keeps its owner.
            Assert.Equal(1002, Fixture.Store.Find("NX3000301").Device.IdUtente);
        }

        [Fact]
        public void AtTheDeviceLimitAddShowsCantAddDeviceAndFleetTrackersDoNotCount()
        {
            // A limit of six equals the demo account's six trackers, so adding is refused.
            Fixture.Store.FindUser("demo@evlevia.example").DevicesMax = 6;
            var page = OpenVehicles();
            Phone.Run(() => Vm(page).AddDeviceCommand.Execute(null));
            // Both placeholders become 6, here the limit and the current count.
            string expected = TranslationResources.CantAddDevice.Replace("XXX", "6").Replace("YYY", "6");
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message == expected)));
            Assert.Same(page, Phone.VisiblePage);

            // Making one tracker a fleet type takes it out of the count, so after a refresh adding
            // is allowed again.
            Fixture.Store.Find("NX3000102").Desired.DeviceType = "FleetBike";
            Phone.Run(() => Vm(page).RefreshCommand.Execute(null));
            Assert.True(Phone.WaitFor(() => Vm(page).CanExecuteAddDevice));
            Phone.Run(() => Vm(page).AddDeviceCommand.Execute(null));
            WaitForPage<AddDevicePage>();
        }

        [Fact]
        public void WhenTheFirstListLoadFailsAddingADeviceStillOpens()
        {
            // The first list load is dropped; adding must still become possible.
            Fixture.Store.DropPath = "/api/device/1000/";
            StartSignedIn();
            var page = WaitForPage<DevicesPage>();
            Assert.True(Phone.WaitFor(() => Vm(page).CanExecuteAddDevice));
            Phone.Run(() => Vm(page).AddDeviceCommand.Execute(null));
            WaitForPage<AddDevicePage>();
        }

        [Fact]
        public void TheAlarmSwitchArmsAndDisarmsWithTheProgressPopup()
        {
            var page = OpenVehicles();
            // Arms the unlocked tracker and disarms the one in alarm, each through the card's
            // switch.
            foreach (var (uid, arm) in new[] { ("NX3000101", true), ("NX3000104", false) })
            {
                var card = Card(page, uid);
                Phone.Run(() => Descendants<Switch>(card).Single().IsToggled = arm);
                var popup = WaitForPage<LockUnlockPopupProgressPage>();
                Assert.Contains(arm ? TranslationResources.AlarmActivation : TranslationResources.AlarmDeactivation, Phone.ScreenText(popup));
                Assert.True(Phone.WaitFor(() => Fixture.Store.Find(uid).Desired.AlarmArmed == arm));
                Assert.True(Phone.WaitFor(() => Phone.VisiblePage is DevicesPage && !Vm(page).LockLoading, 15000));
                // The progress popup has closed by the time the list is back.
                Assert.True(Phone.Run(() => popup.PopupClosedTask.IsCompleted));
                card = Card(page, uid);
                Assert.Equal(arm, Phone.Run(() => card.AlarmArmed));
                Assert.Contains(arm ? "map-locked" : "map-unlocked", Phone.Run(() => card.LockIconSvgSource));
            }
            // Disarming the tracker in alarm removes its alarm text from the list.
            Assert.DoesNotContain("Alarm!", Phone.ScreenText(page));
        }

        [Fact]
        public void ArmingATrackerWithNoArmedValueReloadsTheList()
        {
            var tracker = Fixture.Store.Find("NX3000101");
            // The tracker starts with no armed value. The rename below happens after its card is
            // shown, so the new name appears only if arming reloads the list.
            tracker.Desired.AlarmArmed = null;
            var page = OpenVehicles();
            var card = Card(page, "NX3000101");
            tracker.Device.FriendlyName = "Commuter";
            Phone.Run(() => Descendants<Switch>(card).Single().IsToggled = true);
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("Commuter"), 15000));
            Assert.True(tracker.Desired.AlarmArmed);
        }

        [Fact]
        public void TransportModeIsSetOnceAndThenReportedAsAlreadyActive()
        {
            // Clears earlier toasts so the check below sees only this test's toast.
            UserDialogs.Toasts.Clear();
            var page = OpenVehicles();
            var folding = Card(page, "NX2000105");
            // The transport icon is hidden on this tracker's card.
            Assert.False(Phone.Run(() => Descendants<Image>(folding).First(i => i.Source.ToString().Contains("transport_ico")).IsVisible));
            Tap(Card(page, "NX3000101"), "transport_ico");
            var popup = WaitForPage<TransportModePopupPage>();
            Phone.Run(() => ((TransportModeViewModel)popup.BindingContext).OkCommand.Execute(null));
            Assert.True(Phone.WaitFor(() => UserDialogs.Toasts.Any(t => t.Message == TranslationResources.TransportToastMessageOk), 15000));
            // The server now holds transport mode 1 for the tracker.
            Assert.Equal(1, Fixture.Store.Find("NX3000101").Desired.TransportMode);
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage is DevicesPage && !Vm(page).LockLoading));

            Tap(Card(page, "NX3000101"), "transport_ico");
            // A second tap reports the mode as already active and stays on the list.
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message.StartsWith(TranslationResources.TransportAlertAlreadyActive))));
            Assert.Same(page, Phone.VisiblePage);
        }

        [Fact]
        public void ACardOpensTheMapOfItsTrackerOrItsInfoPage()
        {
            var page = OpenVehicles();
            // Tapping the name area opens the map tab for that tracker and selects it.
            Tap(Card(page, "NX3000102"));
            WaitForPage<MapBottomSheetPage>();
            Assert.Equal("NX3000102", App.TrackerSelectedUid);
            Assert.Equal("//main/map", Phone.Run(() => shell.CurrentState.Location.ToString()));

            Phone.Run(() => shell.GoToAsync("//main/vehicles"));
            page = WaitForPage<DevicesPage>();
            // Tapping the info icon opens the tracker's info page, which shows its name.
            Tap(Card(page, "NX3000103"), "info_ico");
            var info = WaitForPage<DeviceInfoPage>();
            Assert.Contains("Cargo", Phone.ScreenText(info));
        }
    }
}
