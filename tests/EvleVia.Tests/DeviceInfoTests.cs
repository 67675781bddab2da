/*
 * Exercises the tracker info page and what it changes elsewhere: the vehicle list's cards, the map
 * sheet, stored and uploaded photos, test pushes, firmware and self-test links, and unpairing.
 * Card signs in once per test and moves to the vehicle list, then waits for the card whose
 * parameter is the tracker with the given uid. OpenInfo taps that card's info icon and returns the
 * page with its view model, and later calls in the same test reuse the session. Tap, Click and
 * Back raise the events a user would, on the app's thread via Phone.Run. Checks read the app's
 * state, the fixture's BackendStore and, for photos, a blob container reached through
 * EVLEVIA_STORAGE_CONNECTION.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using EvleVia.Controls;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.ViewModels;
using EvleVia.Views;
using EvleVia.Views.Selftest;
using PhonePlatform;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using XF.Material.Forms.UI;
using Xunit;

namespace EvleVia.Tests
{
    public class DeviceInfoTests : AppTest
    {
        public DeviceInfoTests(AppFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so only the first Card call of a test signs
        /// in.
        /// </summary>
        bool started;

        /// <summary>The card of the tracker on the vehicle list, once the list shows it.</summary>
        DeviceCardControl Card(string uid)
        {
            if (!started)
                started = StartSignedIn() != null;
            // Going to the vehicles route each time returns to the list from wherever the test is,
            // such as the map or after Back.
            Phone.Run(() => Shell.Current.GoToAsync("//main/vehicles"));
            var list = WaitForPage<DevicesPage>();
            DeviceCardControl card = null;
            // The wait first needs the screen text to be readable, then keeps the first card whose
            // info parameter has this uid; the assignment inside the lambda carries the card out.
            // On a timeout the uid becomes the failure message.
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(list) != null && (card = Descendants<DeviceCardControl>(list).FirstOrDefault(c => (c.CommandDeviceInfoParameter as EvoDeviceModel)?.UID == uid)) != null), uid);
            return card;
        }

        /// <summary>Taps the info icon on the tracker's card.</summary>
        (DeviceInfoPage, DeviceInfoViewModel) OpenInfo(string uid)
        {
            var card = Card(uid);
            // The command gets the card's own parameter, as the card's icon would pass it.
            Phone.Run(() => card.InfoIconTapCommand.Execute(card.CommandDeviceInfoParameter));
            var page = WaitForPage<DeviceInfoPage>();
            return (page, Phone.Run(() => (DeviceInfoViewModel)page.BindingContext));
        }

        /// <summary>
        /// Only the first recognizer is used, so the view must have a TapGestureRecognizer there or
        /// the cast throws.
        /// </summary>
        static void Tap(View view) => Phone.Run(() => ((TapGestureRecognizer)view.GestureRecognizers[0]).SendTapped(view));

        /// <summary>
        /// Takes the first button in tree order with this text, so on a page with repeated texts
        /// the first one wins.
        /// </summary>
        static void Click(Page page, string text) => Phone.Run(() => Descendants<Button>(page).First(b => b.Text == text).SendClicked());

        /// <summary>
        /// Presses the back button and fails if the same page is still shown when the wait ends.
        /// </summary>
        static void Back(Page page)
        {
            Phone.Run(() => page.SendBackButtonPressed());
            Assert.True(Phone.WaitFor(() => Phone.VisiblePage != page), "the page stayed");
        }

        /// <summary>
        /// This is the server-side record in the store renewed for each test, so changing it acts
        /// as a change on the backend.
        /// </summary>
        Backend.Tracker Tracker(string uid) => Fixture.Store.Trackers.First(t => t.Uid == uid);

        [Fact]
        public void EditedNamePlateAndTypeAreSentOnBackAndListed()
        {
            var (page, vm) = OpenInfo("NX3000101");
            Phone.Run(() =>
            {
                // The first two text fields in tree order are the name and the plate.
                var fields = Descendants<MaterialTextField>(page).ToList();
                fields[0].Text = "Commuter";
                fields[1].Text = "AB-123";
            });
            Tap(Phone.Run(() => Descendants<DeviceTypeIcon>(page).Single(i => i.ImageSrcName == "scooter")));
            // Picking scooter must leave it as the only selected type icon.
            Assert.Equal(new[] { "scooter" }, Phone.Run(() => Descendants<DeviceTypeIcon>(page).Where(i => i.IsSelected).Select(i => i.ImageSrcName).ToArray()));

            // The edits reach the server only on Back; the store then has all three values, with
            // scooter stored as model type 6.
            Back(page);
            var list = WaitForPage<DevicesPage>();
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(list).Contains("Commuter")), Phone.ScreenText(list));
            var device = Tracker("NX3000101").Device;
            Assert.Equal(("Commuter", "AB-123", 6), (device.FriendlyName, device.SerialNumber, device.ModelType));
        }

        [Fact]
        public void ARefusedUpdateSaysSoAndPutsTheSavedValuesBack()
        {
            var (page, vm) = OpenInfo("NX3000101");
            // Giving the server record another owner id makes the update be refused, which shows
            // the server error dialog.
            Tracker("NX3000101").Device.IdUtente = 1002;
            Phone.Run(() => Descendants<MaterialTextField>(page).First().Text = "Commuter");
            Back(page);

            WaitForPage<DevicesPage>();
            Assert.Equal(TranslationResources.ServerError, Phone.Dialogs.Single().Message);
            // Both the view model and the server keep the saved name, not the edit.
            Assert.Equal("Urban", vm.Tracker.FriendlyName);
            Assert.Equal("Urban", Tracker("NX3000101").Device.FriendlyName);
        }

        [Fact]
        public void APickedPhotoIsCroppedStoredUploadedAndShownOnCardAndMap()
        {
            var connection = Environment.GetEnvironmentVariable("EVLEVIA_STORAGE_CONNECTION");
            // This test needs a blob service reachable through that connection string and fails at
            // once without one.
            Assert.False(string.IsNullOrEmpty(connection), "blob storage needs Azurite (./test.sh)");
            // The blob name joins the tracker uid and the user id 1001 with an underscore.
            var blob = new BlobContainerClient(connection, "evo-mobile-app-pics").GetBlobClient("NX3000106_1001");
            var stored = Path.Combine(AppDefines.TrackerPhotoDefaultFolder, "NX3000106");
            var photo = Path.Combine(Directory.CreateTempSubdirectory("photo").FullName, "bike.png");
            // Writes a 400×200 PNG of one colour over the same file, so each call replaces the
            // picked photo.
            void Save(SKColor color)
            {
                using var bitmap = new SKBitmap(400, 200);
                bitmap.Erase(color);
                using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                using var file = File.Create(photo);
                png.SaveTo(file);
            }
            Save(SKColors.Blue);
            // The picked file is passed to the app through EVLEVIA_MEDIA_FILE; the finally block
            // clears it and deletes the stored file and the blob so no other test sees them.
            Environment.SetEnvironmentVariable("EVLEVIA_MEDIA_FILE", photo);
            try
            {
                var (page, vm) = OpenInfo("NX3000106");
                var picture = Phone.Run(() => Descendants<Image>(page).First());

                // Cancelling the choice of source leaves everything as it was.
                Tap(picture);
                Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count == 1));
                // The source sheet offers cancel, a null destructive button, take and pick; with
                // no answer queued, nothing is stored or uploaded.
                Assert.Equal(new[] { TranslationResources.Cancel, null, TranslationResources.PhotoTake, TranslationResources.PhotoPick }, Phone.Dialogs[0].Buttons);
                Assert.False(File.Exists(stored) || blob.Exists().Value);

                // Queuing the pick answer before the tap makes the next dialog choose the library.
                Phone.Answer(TranslationResources.PhotoPick);
                Tap(picture);
                Assert.True(Phone.WaitFor(() => vm.Tracker.PhotoPath == stored && !vm.AppLoading));
                // The 400×200 pick is stored under the tracker uid as 250×250, and the upload is
                // 250 wide.
                using (var saved = SKBitmap.Decode(stored))
                    Assert.Equal((250, 250), (saved.Width, saved.Height));
                using (var uploaded = SKBitmap.Decode(blob.DownloadContent().Value.Content.ToArray()))
                    Assert.Equal(250, uploaded.Width);
                Assert.Equal(stored, Phone.Run(() => ((FileImageSource)picture.Source).File));

                // Another photo replaces the uploaded one.
                Save(SKColors.Red);
                Phone.Answer(TranslationResources.PhotoPick);
                Tap(picture);
                Assert.True(Phone.WaitFor(() =>
                {
                    using var uploaded = SKBitmap.Decode(blob.DownloadContent().Value.Content.ToArray());
                    var pixel = uploaded.GetPixel(125, 125);
                    return pixel.Red > 200 && pixel.Blue < 50;
                }));

                Back(page);
                var card = Card("NX3000106");
                // The card and then the map sheet opened from the card's picture both show the
                // stored file.
                Assert.Equal(stored, Phone.Run(() => card.ImageSource));
                Phone.Run(() => card.PictureTapCommand.Execute(card.CommandDeviceInfoParameter));
                var map = WaitForPage<MapBottomSheetPage>();
                Assert.True(Phone.WaitFor(() => ((MapViewModel)map.BindingContext).Trk?.UID == "NX3000106"));
                Assert.Equal(stored, Phone.Run(() => ((MapViewModel)map.BindingContext).Trk.PhotoPath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVLEVIA_MEDIA_FILE", null);
                File.Delete(stored);
                blob.DeleteIfExists();
            }
        }

        [Fact]
        public void ADownloadedPhotoReplacesAWholeLargerStoredOne()
        {
            var blob = new BlobContainerClient(Environment.GetEnvironmentVariable("EVLEVIA_STORAGE_CONNECTION"), "evo-mobile-app-pics").GetBlobClient("NX3000104_1001");
            var stored = Path.Combine(AppDefines.TrackerPhotoDefaultFolder, "NX3000104");
            var photo = new byte[] { 1, 2, 3, 4 };
            // The local file holds 100 bytes and the blob 4. After the sync the file must equal
            // the blob exactly, so the larger file is replaced whole, with no bytes left over.
            File.WriteAllBytes(stored, new byte[100]);
            blob.Upload(new BinaryData(photo), true);
            // Dropping the uid from the set of synced trackers makes the app sync this photo again
            // when its card shows.
            App.PictureSyncWithBlobStorageExecuted.Remove("NX3000104");
            try
            {
                Card("NX3000104");
                Assert.True(Phone.WaitFor(() => App.PictureSyncWithBlobStorageExecuted.Contains("NX3000104")));
                Assert.Equal(photo, File.ReadAllBytes(stored));
            }
            finally
            {
                File.Delete(stored);
                blob.DeleteIfExists();
            }
        }

        [Fact]
        public void TheUidShowsShortenedUntilTapped()
        {
            var (page, vm) = OpenInfo("NX3000101");
            // The label shows "..." plus the uid's last three characters, and each tap toggles
            // between that and the full uid.
            var uid = Phone.Run(() => Descendants<Label>(page).Single(l => l.Text == "...101"));
            Tap(uid);
            Assert.Equal("NX3000101", Phone.Run(() => uid.Text));
            Tap(uid);
            Assert.Equal("...101", Phone.Run(() => uid.Text));
        }

        [Fact]
        public void TheTestPushReachesEveryPhoneOfTheAccountInItsLanguage()
        {
            var (page, vm) = OpenInfo("NX3000101");
            // The account's own phone token comes from secure storage; a second phone with Italian
            // is added, and the push must reach both, in order, each in its phone's language.
            string token = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
            Fixture.Store.Smartphones.Add(new Backend.Smartphone { UserId = 1001, Token = "fcm-it", AppLanguage = "it" });
            Assert.True(Phone.WaitFor(() => vm.PushCanBeSent));

            Click(page, "Test notification");
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count == 1));
            Assert.Equal(TranslationResources.RequestSent, Phone.Dialogs[0].Message);
            Assert.Equal(new[] { token + ": Test notification from Urban", "fcm-it: Notifica di test da Urban" },
                Fixture.Store.Pushes.Select(p => $"{p.Token}: {p.Text}"));
        }

        [Fact]
        public void WithoutAPushTokenNoTestPushCanBeSent()
        {
            // Card runs first so the sign-in is done before the push token is removed; the info
            // page opened next finds no token.
            Card("NX3000101");
            SecureStorage.Remove(StorageConstants.PushTokenKey);
            var (page, vm) = OpenInfo("NX3000101");
            // A one-second wait shows the command never becomes executable, and the button text is
            // absent.
            Assert.False(Phone.WaitFor(() => vm.PushNotificationTestCommand.CanExecute(null), 1000));
            Assert.DoesNotContain("Test notification", Phone.ScreenText(page));
        }

        [Fact]
        public void ATappedTestPushSelectsItsTrackerAndTheNextTabShowsItsMap()
        {
            Card("NX3000102");
            // A push naming the tracker "Trail" selects NX3000102; the next tab switch shows that
            // tracker's map, and the tapped content is null afterwards.
            Phone.TapPush("EvleVia", "Test notification from Trail");
            Assert.Equal("NX3000102", App.TrackerSelectedUid);
            Phone.Run(() => Shell.Current.GoToAsync("//main/account"));
            var map = WaitForPage<MapBottomSheetPage>();
            Assert.True(Phone.WaitFor(() => ((MapViewModel)map.BindingContext).Trk?.UID == "NX3000102"));
            Assert.Null(App.PushTappedLastContent);
        }

        [Fact]
        public void APushSelectsTheTrackerItsBodyNamesAndABrokenBodyIsIgnored()
        {
            Card("NX3000102");
            // A body ending in a uid in parentheses selects that uid.
            Phone.TapPush("EvleVia", "Test notification from Urban (NX3000101)");
            Assert.Equal("NX3000101", App.TrackerSelectedUid);

            // An autotest push routes to the report of the tracker it names, not of the one selected before.
            Phone.Run(() => App.TrackerSelectedUid = "NX3000102");
            Assert.Equal("//main/vehicles/autotest?uid=NX3000101", Phone.Run(() => App.PushContentParse("Autotest Urban")));

            // Bodies with an unclosed parenthesis must be ignored; the crash counts before and
            // after are compared.
            int crashes = Phone.Crashes.Count;
            Phone.TapPush("EvleVia", "Alarm (Urban");
            Phone.TapPush("EvleVia", "Test (Urban");
            Assert.Equal(crashes, Phone.Run(() => Phone.Crashes.Count));
        }

        [Fact]
        public void FirmwareFourOffersTransportModeAndTheSelftest()
        {
            // With firmware 4.0.1 the card shows the transport-mode icon and the info page offers
            // a self-test start.
            Tracker("NX3000102").Device.FirmwareVersion = "4.0.1";
            var card = Card("NX3000102");
            Assert.True(Phone.Run(() => Descendants<Image>(card).First(i => i.Source.ToString().Contains("transport_ico")).IsVisible));
            var (page, _) = OpenInfo("NX3000102");
            Assert.Contains("Start self-test", Phone.ScreenText(page));
        }

        [Fact]
        public void FirmwareAndSelftestLinksOpenTheirPagesForTheTracker()
        {
            var (page, vm) = OpenInfo("NX3000101");
            var links = new (Action, Type)[]
            {
                (() => Tap(Phone.Run(() => Descendants<Label>(page).Single(l => l.Text == "3.8.2"))), typeof(FirmwareUpdatePage)),
                (() => Click(page, "Self-test report"), typeof(SelftestResultsPage)),
                (() => Click(page, "Start self-test"), typeof(SelftestExecutionPage)),
            };
            // Each link must show its page, which is then popped from the popup stack; the info
            // page must come back before the next link.
            foreach (var (tap, type) in links)
            {
                tap();
                Assert.True(Phone.WaitFor(() => Phone.VisiblePage?.GetType() == type), type.Name);
                Phone.Run(() => PopupNavigation.Instance.PopAsync());
                WaitForPage<DeviceInfoPage>();
            }

            // Without a pending update the firmware version opens nothing.
            Back(page);
            (page, vm) = OpenInfo("NX3000102");
            // For NX3000102 the version label reads 3.4.1; tapping it must leave the info page
            // shown for a full second.
            Tap(Phone.Run(() => Descendants<Label>(page).Single(l => l.Text == "3.4.1")));
            Assert.False(Phone.WaitFor(() => Phone.VisiblePage is not DeviceInfoPage, 1000));
        }

        [Fact]
        public void UnpairingAsksFirstThenRemovesTheTrackerAndCloses()
        {
            var (page, vm) = OpenInfo("NX3000101");
            // A queued false answers the confirm with no, so the page stays and the owner stays
            // 1001. True then unpairs: the owner becomes 0 and the app's list drops the tracker.
            Phone.Answer(false);
            Click(page, "Unpair");
            Assert.True(Phone.WaitFor(() => Phone.Dialogs.Count == 1));
            Assert.Equal(TranslationResources.UnpairConfirm, Phone.Dialogs[0].Message);
            Assert.Same(page, Phone.VisiblePage);
            Assert.Equal(1001, Tracker("NX3000101").Device.IdUtente);

            Phone.Answer(true);
            Click(page, "Unpair");
            var list = WaitForPage<DevicesPage>();
            Assert.Equal(0, Tracker("NX3000101").Device.IdUtente);
            Assert.DoesNotContain(App.TrackersList, t => t.UID == "NX3000101");
            Assert.True(Phone.WaitFor(() => Phone.ScreenText(list).Contains("Trail") && !Phone.ScreenText(list).Contains("Urban")));
        }

        [Fact]
        public void BatteryAndLastSeenLabelsFollowTheTrackerData()
        {
            // Clearing the last-message dates makes those trackers show the no-data message;
            // NX3000103's date is formatted in local time as dd/MM/yyyy HH:mm.ss to match its
            // label.
            Tracker("NX3000101").Device.DateLastMessage = null;
            Tracker("NX3000102").Device.DateLastMessage = null;
            var lastCargo = Tracker("NX3000103").Device.DateLastMessage.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm.ss");
            var expected = new[]
            {
                ("NX3000101", "Battery OK (86%)", "OkColor", TranslationResources.PairingNoDataMessage),
                ("NX3000103", "Battery low (14%)", "ErrorColor", lastCargo),
            };
            foreach (var (uid, battery, color, lastSeen) in expected)
            {
                var (page, vm) = OpenInfo(uid);
                var screen = Phone.ScreenText(page);
                Assert.Contains(battery, screen);
                Assert.Contains(lastSeen, screen);
                // The battery label must use the OkColor or ErrorColor resource, matching its
                // text.
                Assert.Equal(ResourcesHelpers.GetResourceValue(color), Phone.Run(() => Descendants<Label>(page).Single(l => l.Text == battery).TextColor));
                Back(page);
            }
            // Without a last message date a tracker still gets the map pin icon of its type and state.
            Assert.Equal("lock_mtb.png", App.TrackersList.Single(t => t.UID == "NX3000102").MapIconDescriptor.BundleName);
        }

        [Fact]
        public void PagesBuiltWithoutTheirTrackerIgnoreTapsAndClose()
        {
            // Card signs in first; the selected uid then names a tracker missing from the list, so
            // the pages built next have none.
            Card("NX3000101");
            // The selected tracker was unpaired elsewhere: the list no longer has it.
            App.TrackerSelectedUid = "NX3000199";
            var page = Phone.Run(() => new DeviceInfoPage());
            Phone.Run(() => Shell.Current.Navigation.PushModalAsync(page));
            WaitForPage<DeviceInfoPage>();
            int crashes = Phone.Crashes.Count;
            // The picture tap and Back must not crash, and the crash count is compared at the end.
            Tap(Phone.Run(() => Descendants<Image>(page).First()));
            Back(page);

            // The self-test popup also opens without a tracker and pops back to the list.
            Phone.Run(() => PopupNavigation.Instance.PushAsync(new SelftestExecutionPage()));
            WaitForPage<SelftestExecutionPage>();
            Phone.Run(() => PopupNavigation.Instance.PopAsync());
            WaitForPage<DevicesPage>();
            Assert.Equal(crashes, Phone.Crashes.Count);
        }
    }
}
