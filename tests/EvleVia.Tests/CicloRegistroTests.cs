/*
 * Drives the CicloRegistro pairing screen from start to finish. Each test signs in through the
 * AppTest start-up, opens a tracker's info page from the vehicle list, and from there opens the
 * CicloRegistro page. It then works the view model inside Phone.Run, so each property set and
 * command runs on the app's thread. Results are checked on both sides: the panel flags and toasts
 * in the app, and the pairings and desired twin values in the fixture's BackendStore, which the
 * base constructor renews before every test. The theory instead checks the slide control on a test
 * page pushed over the login screen.
 */
using System.Linq;
using Acr.UserDialogs;
using EvleVia.Controls;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.ViewModels.CicloRegistro;
using EvleVia.Views;
using EvleVia.Views.CicloRegistro;
using PhonePlatform;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace EvleVia.Tests
{
    public class CicloRegistroTests : AppTest
    {
        public CicloRegistroTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>Signs in, opens the tracker's info screen and from there its CicloRegistro page.</summary>
        static CicloRegistroViewModel Open(string uid)
        {
            // OpenFromList fails here, with the uid as its message, if the list never holds the
            // tracker.
            var info = OpenFromList<DeviceInfoPage>(uid, list => list.OpenInfoCommand);
            Phone.Run(() => ((DeviceInfoViewModel)info.BindingContext).CicloRegistroTapCommand.Execute(null));
            var page = WaitForPage<CicloRegistroPage>();
            return Phone.Run(() => (CicloRegistroViewModel)page.BindingContext);
        }

        [Fact]
        public void FromDeviceInfoAnIdIsPairedAndTheTwinPatched()
        {
            // Toasts and the device request log are static and are not cleared by AppTest, so they
            // are emptied before anything this test checks is recorded.
            UserDialogs.Toasts.Clear();
            DeviceRequests.Clear();
            var vm = Open("NX3000102");
            // With no ID on the tracker, the three flags leave only the no-ID panel on.
            Assert.True(Phone.Run(() => vm.NoCicloIdEnabled && !vm.CicloIdOkEnabled && !vm.CicloIdErrorEnabled));
            Assert.Contains("COMINCIAMO!", Phone.ScreenText());

            // An empty ID only warns; an ID paired to another tracker is refused: the page stays.
            Phone.Run(() => vm.OkCommand.Execute(null));
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Any(d => d.Title == TranslationResources.Warning)));
            Phone.Run(() => vm.CicloIdEntry = "GRP30112");
            Phone.Run(() => vm.OkCommand.Execute(null));
            // GRP30112 is paired in the store to NX3000301, so the server refuses it and the app
            // shows a toast without leaving the page.
            Assert.True(Phone.WaitFor(() => UserDialogs.Toasts.Any(t => t.Message.Contains("another tracker"))));
            Assert.IsType<CicloRegistroPage>(Phone.Run(() => Phone.VisiblePage));
            // The refusal changes nothing on the server: the pairing still names the other
            // tracker, and this tracker's desired twin has no ID.
            Assert.Equal("NX3000301", Fixture.Store.CicloPairings["GRP30112"]);
            Assert.Null(Fixture.Store.Find("NX3000102").Desired.CicloID);

            Phone.Run(() => vm.OpenCicloRegistroLandingPageCommand.Execute(null));
            // The test phone logs each browser open as "[browser] " followed by the address.
            Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Contains("[browser] " + AppDefines.CicloRegistroLandingPage)));

            Phone.Run(() => vm.CicloIdEntry = "GRP41877");
            Phone.Run(() => vm.OkCommand.Execute(null));
            // A free ID is accepted: the page returns to the info page, and the store gets both
            // the pairing and the desired CicloID.
            WaitForPage<DeviceInfoPage>();
            Assert.Equal("NX3000102", Fixture.Store.CicloPairings["GRP41877"]);
            Assert.Equal("GRP41877", Fixture.Store.Find("NX3000102").Desired.CicloID);
            Assert.Contains(UserDialogs.Toasts, t => t.Message.Contains("verificata"));
            // The in-app tracker copy in App.TrackersList carries the new ID too, not only the
            // server.
            Assert.Equal("GRP41877", Phone.Run(() => App.TrackersList.First(t => t.UID == "NX3000102").DeviceTwinProps.CicloID));
        }

        [Fact]
        public void APairedIdIsCheckedOnAppearingAndAnEmptiedEntryUnpairs()
        {
            var vm = Open("NX3000101");
            // The check on appearing is asynchronous, so the test waits for AppLoading to clear
            // with only the OK panel on.
            Assert.True(Phone.WaitFor(() => Phone.Run(() => vm.CicloIdOkEnabled && !vm.NoCicloIdEnabled && !vm.AppLoading)));
            Assert.Equal("GRP25586", Phone.Run(() => vm.CicloIdEntry));
            Assert.Contains("OK!", Phone.ScreenText());

            // Confirming an emptied entry unpairs: the pairing key goes, and both the desired twin
            // and the cached tracker lose the ID.
            Phone.Run(() => vm.CicloIdEntry = "");
            Phone.Run(() => vm.OkCommand.Execute(null));
            WaitForPage<DeviceInfoPage>();
            Assert.False(Fixture.Store.CicloPairings.ContainsKey("GRP25586"));
            Assert.Null(Fixture.Store.Find("NX3000101").Desired.CicloID);
            Assert.True(string.IsNullOrEmpty(Phone.Run(() => App.TrackersList.First(t => t.UID == "NX3000101").DeviceTwinProps.CicloID)));
        }

        [Fact]
        public void AnIdNotPairedToTheTrackerShowsTheErrorPanelAndCanBeReplaced()
        {
            DeviceRequests.Clear();
            // The twin is given an ID that the store pairs with NX3000301, so the check on
            // appearing finds a mismatch.
            Fixture.Store.Find("NX3000102").Desired.CicloID = "GRP30112";
            var vm = Open("NX3000102");
            Assert.True(Phone.WaitFor(() => Phone.Run(() => vm.CicloIdErrorEnabled && !vm.CicloIdOkEnabled && !vm.AppLoading)));
            Assert.Contains("ATTENZIONE!", Phone.ScreenText());
            Phone.Run(() => vm.OpenCicloRegistroSupportPageCommand.Execute(null));
            Assert.True(Phone.WaitFor(() => DeviceRequests.Log.Contains("[browser] " + AppDefines.CicloRegistroSupportPage)));

            // Typing a free ID over the mismatched one pairs it and patches the twin, as for a
            // first ID.
            Phone.Run(() => vm.CicloIdEntry = "GRP52290");
            Phone.Run(() => vm.OkCommand.Execute(null));
            WaitForPage<DeviceInfoPage>();
            Assert.Equal("NX3000102", Fixture.Store.CicloPairings["GRP52290"]);
            Assert.Equal("GRP52290", Fixture.Store.Find("NX3000102").Desired.CicloID);
        }

        /// <summary>
        /// A share of 1.0 drags across the full width, while 0.3 stops short, where the control
        /// must not fire.
        /// </summary>
        [Theory]
        [InlineData(1.0, true)]
        [InlineData(0.3, false)]
        public void TheSlideControlCompletesOnlyAtTheRightEnd(double share, bool completes)
        {
            StartApp();
            WaitForPage<LoginPage>();
            var page = Phone.Run(() => new LottieTestPage());
            Phone.Run(() => Application.Current.MainPage.Navigation.PushModalAsync(page));
            WaitForPage<LottieTestPage>();
            var slide = Phone.Run(() => ((StackLayout)page.Content).Children.OfType<SlideToOpenView>().Single());
            // Width over 100 shows that layout has run, so the drag loop has a real width to
            // scale; the last of the four children carries the pan recognizer.
            Assert.True(Phone.Run(() => slide.Width > 100 && slide.Children.Count == 4));
            var completed = false;
            Phone.Run(() =>
            {
                slide.SlideCompleted += (s, e) => completed = true;
                var listener = slide.Children.Last();
                // Start, each move and completion are sent with the same gesture id 1, as one
                // finger would.
                IPanGestureController pan = listener.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
                pan.SendPanStarted(listener, 1);
                // Moves go in steps of 10 from 10 up to Width × share: for a 300-wide control, 0.3
                // stops at 90 and 1.0 at 300.
                for (var x = 10.0; x <= slide.Width * share; x += 10)
                    pan.SendPan(listener, x, 0, 1);
                pan.SendPanCompleted(listener, 1);
            });
            // A completion is given up to 5 s; the absence of one needs only 1 s to show that
            // nothing fired.
            Assert.Equal(completes, Phone.WaitFor(() => completed, completes ? 5000 : 1000));
            // The message label is set only on completion, and otherwise its text stays null.
            Assert.Equal(completes ? "Slider completed!" : null, Phone.Run(() => page.FindByName<Label>("MessageLbl").Text));
        }
    }
}
