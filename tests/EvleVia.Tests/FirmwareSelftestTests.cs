/*
 * Drives the tracker firmware-update and self-test popups end to end on the simulated phone
 * against the fixture's fake server store. Each test signs in, opens a tracker's info from the
 * vehicle list and taps one of its links to reach a popup. It then steers that popup's view model
 * inside Phone.Run and polls with Phone.WaitFor. Results are checked in three places: the screen
 * text, the newest alert dialog, and the server methods the store logged, counted with Calls.
 * Store state such as the online flag, the firmware list or the hardware version is changed before
 * or between steps to force each path.
 */
using System;
using System.Linq;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.ViewModels.Selftest;
using EvleVia.Views;
using EvleVia.Views.Selftest;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class FirmwareSelftestTests : AppTest
    {
        /// <summary>
        /// The base class keeps the fixture as Fixture, whose Store every test here reads and
        /// changes.
        /// </summary>
        public FirmwareSelftestTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>Signs in, opens the tracker's info from the vehicle list and returns its view model.</summary>
        static DeviceInfoViewModel OpenInfo(string uid) =>
            (DeviceInfoViewModel)OpenFromList<DeviceInfoPage>(uid, list => list.OpenInfoCommand).BindingContext;

        /// <summary>Taps a link of the tracker's info and returns the popup it opens.</summary>
        static T Tap<T>(DeviceInfoViewModel info, Func<DeviceInfoViewModel, ICommand> link) where T : Page
        {
            // The command runs on the phone's UI thread; WaitForPage then returns the page it
            // opened, whose BindingContext is the popup's view model.
            Phone.Run(() => link(info).Execute(null));
            return WaitForPage<T>();
        }

        /// <summary>
        /// Counts logged server methods with this name. A status of 0 means any status; otherwise
        /// only calls that ended with that status count. For example, Calls("fwUpdate") counts
        /// refused and accepted updates, and Calls("fwUpdate", 200) counts only accepted ones.
        /// ToArray copies the log first, so the count runs over a fixed list while the app may
        /// still be adding calls.
        /// </summary>
        int Calls(string name, int status = 0) =>
            Fixture.Store.Methods.ToArray().Count(m => m.Name == name && (status == 0 || m.Status == status));

        /// <summary>
        /// Any open dialog meets the wait, and the last one in the list is the one read; if none
        /// opens within WaitFor's limit the result is null.
        /// </summary>
        static string Alert() => Phone.WaitFor(() => Phone.Dialogs.Count > 0) ? Phone.Run(() => Phone.Dialogs.Last().Message) : null;

        [Fact]
        public void FirmwareUpdateWaitsForTheTrackerThenSendsItsFirmware()
        {
            var page = Tap<FirmwareUpdatePage>(OpenInfo("NX3000101"), i => i.FwVerTapCommand);
            var vm = (FirmwareUpdateViewModel)page.BindingContext;

            // Position 1 is the popup's second step: the online tracker answered the ping, so the
            // popup moved past the wait and shows the update label.
            Assert.True(Phone.WaitFor(() => vm.CurrentViewSelectedPosition == 1 && vm.UpdateLabelVisible));
            Assert.Contains(TranslationResources.FotaStep2, Phone.ScreenText(page));

            Phone.Run(() => vm.UpdateStartCommand.Execute(null));
            Assert.Equal(TranslationResources.FotaUpdateStarted, Alert());
            Assert.Contains(TranslationResources.FotaStep3, Phone.ScreenText(page));
            Assert.False(Phone.Run(() => vm.UpdateLabelVisible));
            // The update must be the last method logged, with status 200; the store then reports
            // the tracker on 3.9.0, the firmware it offers.
            var call = Fixture.Store.Methods.Last();
            Assert.Equal(("fwUpdate", 200), (call.Name, call.Status));
            Assert.Equal("3.9.0", Fixture.Store.Find("NX3000101").Device.FirmwareVersion);
        }

        [Fact]
        public void FirmwareUpdateShownAgainKeepsItsSteps()
        {
            var page = Tap<FirmwareUpdatePage>(OpenInfo("NX3000101"), i => i.FwVerTapCommand);
            var vm = (FirmwareUpdateViewModel)page.BindingContext;
            Assert.True(Phone.WaitFor(() => vm.CurrentViewSelectedPosition == 1));
            // Baseline taken on step 1, so only pings sent after the page reappears are counted.
            int pings = Calls("PING", 200);
            // The app goes to the background and back: the page disappears and appears again.
            Phone.Run(() => { ((IPageController)page).SendDisappearing(); ((IPageController)page).SendAppearing(); });
            Assert.True(Phone.WaitFor(() => Calls("PING", 200) > pings));
            // WaitFor returning false after 2000 ms means the step list held exactly three entries
            // for the whole wait, so appearing again added no steps.
            Assert.False(Phone.WaitFor(() => vm.FotaSteps.Count != 3, 2000));
        }

        /// <summary>
        /// NX3000103 as seeded is expected to be refused for low battery. The other two cases leave
        /// NX3000101 with no matching firmware, either by removing the 3.9.0 entry or by setting
        /// hardware 2.1, and expect the wrong-version message.
        /// </summary>
        [Theory]
        [InlineData("NX3000103", "", nameof(TranslationResources.FotaUpdateFailLowBattery))]
        [InlineData("NX3000101", "no firmware", nameof(TranslationResources.FotaUpdateFailWrongVersionDetected))]
        [InlineData("NX3000101", "hardware 2", nameof(TranslationResources.FotaUpdateFailWrongVersionDetected))]
        public void FirmwareUpdateRefusedStaysOnTheUpdateStep(string uid, string change, string message)
        {
            if (change == "no firmware")
                Fixture.Store.Firmwares.RemoveAll(f => f.FwVersion == "3.9.0");
            if (change == "hardware 2")
                Fixture.Store.Find(uid).Device.HwVersion = "2.1";
            var page = Tap<FirmwareUpdatePage>(OpenInfo(uid), i => i.FwVerTapCommand);
            var vm = (FirmwareUpdateViewModel)page.BindingContext;
            Assert.True(Phone.WaitFor(() => vm.UpdateLabelVisible));

            Phone.Run(() => vm.UpdateStartCommand.Execute(null));
            // The case passes a resource name, so the text is looked up in the current culture
            // before it is compared with the alert.
            Assert.Equal(TranslationResources.ResourceManager.GetString(message, TranslationResources.Culture), Alert());
            Assert.Equal(1, Phone.Run(() => vm.CurrentViewSelectedPosition));
            Assert.True(Phone.Run(() => vm.UpdateLabelVisible));
            // Only a tracker that got a firmware entry was asked, and it refused.
            Assert.Equal(change == "" ? 1 : 0, Calls("fwUpdate"));
            Assert.Equal(0, Calls("fwUpdate", 200));
            Assert.Equal("3.8.2", Fixture.Store.Find(uid).Device.FirmwareVersion);
        }

        [Fact]
        public void FirmwareUpdateKeepsPingingAnOfflineTrackerUntilClosed()
        {
            // Offline before the popup opens, so no ping can succeed and the popup stays on step
            // 0.
            Fixture.Store.Find("NX3000101").Online = false;
            var page = Tap<FirmwareUpdatePage>(OpenInfo("NX3000101"), i => i.FwVerTapCommand);
            var vm = (FirmwareUpdateViewModel)page.BindingContext;

            // Once on appearing, then again on its timer.
            Assert.True(Phone.WaitFor(() => Calls("PING") >= 2, 15000));
            Assert.Equal(0, Phone.Run(() => vm.CurrentViewSelectedPosition));
            Assert.False(Phone.Run(() => vm.UpdateLabelVisible));
            Assert.Contains(TranslationResources.FotaStep1, Phone.ScreenText(page));

            // Cancel closes the popup back to the info page. No new ping within 7.5 s shows that
            // its timer stopped with it.
            Phone.Run(() => vm.CancelCommand.Execute(null));
            WaitForPage<DeviceInfoPage>();
            int pings = Calls("PING");
            Assert.False(Phone.WaitFor(() => Calls("PING") > pings, 7500));
        }

        [Fact]
        public void FirmwareUpdatePingsAgainBackOnTheFirstStep()
        {
            var page = Tap<FirmwareUpdatePage>(OpenInfo("NX3000101"), i => i.FwVerTapCommand);
            var vm = (FirmwareUpdateViewModel)page.BindingContext;
            Assert.True(Phone.WaitFor(() => vm.CurrentViewSelectedPosition == 1));

            // Taken offline only after step 1 was reached, so the first step waits again.
            Fixture.Store.Find("NX3000101").Online = false;
            int pings = Calls("PING");
            Phone.Run(() =>
            {
                // Setting position 0 and running ItemChangedCommand acts like swiping back to the
                // first step, which must restart the pinging.
                vm.CurrentViewSelectedPosition = 0;
                vm.ItemChangedCommand.Execute(null);
            });
            Assert.True(Phone.WaitFor(() => Calls("PING") > pings, 10000), "no ping after going back");
            // Closes the popup, which stops its pinging (see the offline test above).
            Phone.Run(() => vm.CancelCommand.Execute(null));
        }

        [Fact]
        public void SelftestRunPingsThenStartsAndOffersTheStartAgainWhenItFails()
        {
            var page = Tap<SelftestExecutionPage>(OpenInfo("NX3000101"), i => i.SelftestStartTapCommand);
            var vm = (SelfTestExecutionVm)page.BindingContext;
            Assert.True(Phone.WaitFor(() => vm.StartLabelVisible));
            Assert.Contains(TranslationResources.AutotestStep2, Phone.ScreenText(page));

            // The tracker drops off before the start: the server cannot start the test.
            var tracker = Fixture.Store.Find("NX3000101");
            tracker.Online = false;
            // The start runs while the tracker is offline, so the server's start fails and the
            // error alert shows.
            Phone.Run(() => vm.StartTestCommand.Execute(null));
            Assert.Equal(TranslationResources.AutotestErrorMessage, Alert());
            Assert.True(Phone.WaitFor(() => vm.StartLabelVisible));
            // The failed start still leaves test 10001 as the tracker's last test in the store.
            Assert.Equal(10001, tracker.LastTest.IdTest);

            tracker.Online = true;
            Phone.Run(() => vm.StartTestCommand.Execute(null));
            // With the tracker online the start succeeds and the popup moves to position 2. The
            // store's next test is 10002, with an expected duration of 300.
            Assert.True(Phone.WaitFor(() => vm.CurrentViewSelectedPosition == 2));
            Assert.Contains(TranslationResources.AutotestStep4, Phone.ScreenText(page));
            Assert.False(Phone.Run(() => vm.StartLabelVisible));
            Assert.Equal((10002, 300), (tracker.LastTest.IdTest, tracker.LastTest.DurataPrevista));
        }

        [Fact]
        public void SelftestReportRefreshesFromInProgressToTheResults()
        {
            Fixture.Store.SelfTestSeconds = 4;
            var info = OpenInfo("NX3000101");
            // Started straight in the store after the info page opened, so the report's first load
            // finds test 10002 in progress.
            Fixture.Store.StartSelfTest(Fixture.Store.Find("NX3000101"), 300);
            var page = Tap<SelftestResultsPage>(info, i => i.SelftestReportTapCommand);
            var vm = (SelftestVm)page.BindingContext;

            // The statuses resource is a comma-separated list. Index 2 is expected while the test
            // runs and index 3 once results arrive.
            var statuses = TranslationResources.SelftestStatusesValues.Split(',');
            Assert.True(Phone.WaitFor(() => vm.TestTitle == TranslationResources.SelftestReportInProgressTitle && vm.Tracker.LastTest.IdTest == 10002));
            Assert.Contains(statuses[2], Phone.ScreenText(page));

            // The test ends on the tracker; the next refresh of the shown report has its results.
            Assert.True(Phone.WaitFor(() => vm.TestTitle == TranslationResources.SelftestReportTitle, 15000));
            var screen = Phone.ScreenText(page);
            Assert.StartsWith($"== SelftestResultsPage \"{TranslationResources.SelftestReportTitle}\"", screen);
            Assert.Contains(statuses[3], screen);
            Assert.Contains("10002", screen);
            // Satellite count taken from the refreshed test's results.
            Assert.Equal(9, Phone.Run(() => vm.Tracker.LastTest.Results.SatNumber));

            // Start opens the run above the report; each Close goes back one step.
            Phone.Run(() => vm.StartTestCommand.Execute(null));
            // Start from the report pushes the run popup above it, and Cancel there returns to the
            // report.
            var run = WaitForPage<SelftestExecutionPage>();
            Phone.Run(() => ((SelfTestExecutionVm)run.BindingContext).CancelCommand.Execute(null));
            WaitForPage<SelftestResultsPage>();
            // The report's PopupClosedTask completes only when the report itself closes, not when
            // a popup above it does.
            Assert.False(page.PopupClosedTask.IsCompleted, "closed while shown");
            Phone.Run(() => vm.CancelCommand.Execute(null));
            WaitForPage<DeviceInfoPage>();
            Assert.True(page.PopupClosedTask.IsCompleted);
        }

        [Fact]
        public void SelftestReportRefreshesATrackerWithNoAlarmFlagWhenTheListFails()
        {
            var info = OpenInfo("NX3000101");
            var tracker = Fixture.Store.Find("NX3000101");
            // A null alarm flag together with a failing request under DropPath, which by this
            // test's name is the list load, must still let the report refresh.
            tracker.Device.IsAlarm = null;
            Fixture.Store.StartSelfTest(tracker, 300);
            Fixture.Store.DropPath = "/api/device/1000/";
            var vm = (SelftestVm)Tap<SelftestResultsPage>(info, i => i.SelftestReportTapCommand).BindingContext;
            Assert.True(Phone.WaitFor(() => vm.Tracker.LastTest.IdTest == 10002 && vm.TestTitle == TranslationResources.SelftestReportInProgressTitle));
        }

        [Fact]
        public void TappedAutotestPushOpensThatTrackersReport()
        {
            // Email, password and token are stored before StartApp, so the app starts from a saved
            // session.
            SecureStorage.SetAsync(StorageConstants.EmailKey, "demo@evlevia.example").Wait();
            SecureStorage.SetAsync(StorageConstants.PasswordKey, "demo1234").Wait();
            SecureStorage.SetAsync(StorageConstants.WebToken, "stored-token").Wait();
            StartApp();
            // The push body names the tracker by its friendly name, and tapping it must open that
            // tracker's report.
            Phone.TapPush("EvleVia", "Autotest Urban");

            var page = WaitForPage<SelftestResultsPage>();
            // WaitFor returning false after 1 s means the report remained the visible page.
            Assert.False(Phone.WaitFor(() => Phone.VisiblePage != page, 1000), "the report did not stay");
            var vm = (SelftestVm)page.BindingContext;
            Assert.Equal("NX3000101", Phone.Run(() => vm.Tracker.UID));
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(page).Contains("10001")));
        }
    }
}
