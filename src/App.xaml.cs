/*
 * Holds the app's session state in static fields and handles its lifecycle. The constructor
 * restores the saved user id and token from secure storage, shows the loading page and subscribes
 * to push-tap messages. Sleep and resume save and restore the keep-screen-on flag, and resume goes
 * back to the loading page when there is no session. Lifecycle and connectivity events are
 * broadcast through AppDataMessaging. A tapped push is kept in PushTappedLastContent:
 * PushContentParse turns its body into a tracker selection and a shell route, and
 * PushContentExecuteRedirect navigates to that route and then clears the push.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Models.PushContent;
using EvleVia.Services;
using EvleVia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia
{
    public partial class App : Application
    {
        /// <summary>
        /// Written by OnSleep and read by OnResumeAsync, so the screen returns to the keep-on state
        /// it had before the app slept.
        /// </summary>
        static bool PreviousKeepScreen = false;

        public static double ScreenWidth;
        public static double ScreenHeight;
        public static List<string> PictureSyncWithBlobStorageExecuted = new List<string>();

        /// <summary>
        /// An empty token together with UserId -1 means logged out; OnResumeAsync treats an empty
        /// token or any UserId &lt;= 0 as no session.
        /// </summary>
        static string _webApiToken = string.Empty;

        static int _userId = -1;

        public static string WebApiToken
        {
            get => _webApiToken;
            set => _webApiToken = value;
        }

        public static int UserId
        {
            get => _userId;
            set => _userId = value;
        }

        public static UserModel UserInfo = null;

        /// <summary>
        /// While this is null, PushContentParse can match no tracker, so only an autotest push
        /// still yields a route.
        /// </summary>
        public static List<EvoDeviceModel> TrackersList = null;

        /// <summary>
        /// Set from the constructor argument or from a push match, and appended to the autotest
        /// route by PushContentParse.
        /// </summary>
        public static string TrackerSelectedUid = string.Empty;
        public static PushContentModel PushTappedLastContent = null;

        /// <summary>
        /// Each call returns a new RestApiEvo instance.
        /// </summary>
        public static IRestService RestCreateService()
        {
            return new RestApiEvo();
        }

        public App(string selectedTrackerUid = null)
        {

            // All setup is in one try, so an exception before MainPage is assigned is only
            // reported and leaves the app with no main page.
            try
            {
                Device.SetFlags(new[] { "Shapes_Experimental", "CarouselView_Experimental" });
                XF.Material.Forms.Material.Init(this);
                InitializeComponent();

                XF.Material.Forms.Material.Use("Material.Configuration");

                VersionTracking.Track();

                // Both values are read synchronously, and both must be present and readable, or the
                // app stays logged out with UserId -1 and an empty token.
                try
                {
                    string userId = SecureStorage.GetAsync(StorageConstants.UserId).Result;
                    string userToken = SecureStorage.GetAsync(StorageConstants.WebToken).Result;
                    if (!string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(userToken))
                    {
                        // int.Parse throws on a non-numeric id before anything is assigned, and
                        // the inner catch then leaves the session logged out.
                        UserId = int.Parse(userId);
                        WebApiToken = userToken;
                    }
                }
                catch (Exception ex)
                {
                    AppCenterHelpers.TrackError(ex);
                }

                Connectivity.ConnectivityChanged += OnConnectivity_ConnectivityChanged;

                // A null or blank argument keeps the current TrackerSelectedUid.
                if (!string.IsNullOrWhiteSpace(selectedTrackerUid))
                {
                    TrackerSelectedUid = selectedTrackerUid;
                }

                MainPage = new MainLoadingPage();

                // The handler stores the push and parses its body at once, which selects and
                // broadcasts the matching tracker. The returned route is dropped here;
                // PushContentExecuteRedirect parses the stored push again to navigate.
                MessagingCenter.Subscribe<AppDataMessaging, string>(this, AppDefines.AppPushNotificationTapped, async (sender, jsonStringPushData) =>
                {
                    PushTappedLastContent = JsonConvert.DeserializeObject<PushContentModel>(jsonStringPushData);


                    if (!string.IsNullOrWhiteSpace(PushTappedLastContent?.Body))
                    {
                        PushContentParse(PushTappedLastContent.Body);

                    }
                });

            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
        }

        protected override void OnStart()
        {

            try
            {

                // Any failure in App Center setup is swallowed so that start-up continues.
                AppCenterHelpers.AppCenterInit();
            }
            catch (Exception)
            { 
            }
        }

        protected override void OnSleep()
        {            
            // Read before the main-thread call switches it off, so the saved value is the one the
            // user had.
            PreviousKeepScreen = DeviceDisplay.KeepScreenOn;

            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceDisplay.KeepScreenOn = false;
                });
            }
            catch (Exception)
            {}
            

            try
            {
                AppDataMessaging appDataMessaging = new AppDataMessaging();
                appDataMessaging.SendAppOnSleep();
            }
            catch (Exception) { }
        }

        protected override void OnResume()
        {
            OnResumeAsync();
        }

        private void OnConnectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            AppDataMessaging appDataMessaging = new AppDataMessaging();
            // Only full Internet access counts as connected; local or constrained access sends
            // false.
            bool result = e.NetworkAccess == NetworkAccess.Internet;
            appDataMessaging.SendAppConnectivityChanged(result);

        }

        public static async Task OnResumeAsync()
        {

            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceDisplay.KeepScreenOn = PreviousKeepScreen;
                });
            }
            catch (Exception) { }

            try
            {
                if (string.IsNullOrWhiteSpace(WebApiToken) || UserId <= 0)
                {
                    // Without a session, the main page is replaced by the loading page.
                    var pageService = new ViewModels.PageService();
                    pageService.AppChangeMainPage(new MainLoadingPage());

                }

            }
            catch (Exception) { }


            try
            {
                AppDataMessaging appDataMessaging = new AppDataMessaging();
                appDataMessaging.SendAppOnResume();
            }
            catch (Exception) { }

        }


        /// <summary>
        /// Tests the body against four patterns in order, and the first one that matches extracts
        /// the tracker key. Only the autotest case fixes a route by itself. It returns an empty
        /// string when no route results.
        /// </summary>
        public static string PushContentParse(string pushBodyContent)
        {
            string trackerQueryKey = string.Empty;
            string goToPage = "";
            if (pushBodyContent.Contains("Autotest ") || pushBodyContent.Contains("autotest "))
            {
                // The key is the body with the prefix removed, so "Autotest Car1" gives "Car1".
                trackerQueryKey = pushBodyContent.Replace("Autotest ", "").Replace("autotest ", "");
                goToPage = "//main/vehicles/autotest?uid=";
            }
            else if (pushBodyContent.Contains("Notifica di test da ") || pushBodyContent.Contains("Notificación de prueba de ") || pushBodyContent.Contains("Test notification from "))
            {
                // These test pushes set no route, so they only lead to the map when a tracker
                // matches and the root page is Shell.
                trackerQueryKey = pushBodyContent.Replace("Notifica di test da ", "").Replace("Notificación de prueba de ", "").Replace("Test notification from ", "");
            }
            else if (pushBodyContent.Contains("Test ("))
            {
                // The key is the text between the first ") (" and the last ")". For "Test (a)
                // (B1)", start is 7 + 3 = 10 and end is 12, so the key is "B1". Without a ")"
                // after the start there is no key.
                int startIndex = pushBodyContent.IndexOf(") (") + ") (".Length;
                int endIndex = pushBodyContent.LastIndexOf(")");
                if (endIndex >= startIndex)
                {
                    trackerQueryKey = pushBodyContent.Substring(startIndex, endIndex - startIndex);
                }
            }
            else if (pushBodyContent.Contains(" ("))
            {
                // The key is the text between the first " (" and the last ")". For "Car (X9)",
                // start is 3 + 2 = 5 and end is 7, so the key is "X9". Without a ")" after the
                // start there is no key.
                int startIndex = pushBodyContent.IndexOf(" (") + " (".Length;
                int endIndex = pushBodyContent.LastIndexOf(")");
                if (endIndex >= startIndex)
                {
                    trackerQueryKey = pushBodyContent.Substring(startIndex, endIndex - startIndex);
                }
            }

            if (trackerQueryKey != string.Empty)
            {
                // The counts only pick the branch below. Matching uses Contains on the key, so a
                // tracker whose FriendlyName is empty matches every key.
                int trackerFriendlyFound = 0;
                int trackerUIDFound = 0;
                if (TrackersList != null)
                {
                    trackerFriendlyFound = TrackersList.Count(t => trackerQueryKey.Contains(t.FriendlyName));
                    trackerUIDFound = TrackersList.Count(t => trackerQueryKey.Contains(t.UID));
                }
                EvoDeviceModel selectedTracker = null;
                // A friendly-name match takes precedence over a UID match. Both look for the name
                // or UID inside the key, as the counts do.
                if (trackerFriendlyFound > 0)
                {
                    try
                    {
                        selectedTracker = TrackersList.First(t => trackerQueryKey.Contains(t.FriendlyName));
                    }
                    catch (Exception) { }

                }
                else if (selectedTracker == null && trackerUIDFound > 0)
                {
                    try
                    {
                        selectedTracker = TrackersList.First(t => trackerQueryKey.Contains(t.UID));
                    }
                    catch (Exception) { }
                }

                if (selectedTracker != null)
                {
                    // The match is broadcast and becomes the selected tracker before the route is
                    // chosen, so the autotest suffix below uses the new UID.
                    AppDataMessaging appDataMessaging = new AppDataMessaging();
                    appDataMessaging.SendTrackerSelectedChanged(selectedTracker);
                    TrackerSelectedUid = selectedTracker.UID;


                    var pageService = new ViewModels.PageService();
                    // A route that is already set, as for autotest, is kept; otherwise the map is
                    // used, but only when the root page is Shell.
                    if (string.IsNullOrWhiteSpace(goToPage) && pageService.RootPageIsShell())
                    {
                        goToPage = "//main/map";
                    }
                }

            }
            // The self-test report is that of the tracker the push names, once it is selected.
            if (goToPage.EndsWith("?uid="))
            {
                // With no match, the previously selected UID is appended, and it may be empty.
                goToPage += TrackerSelectedUid;
            }
            return goToPage;
        }





        /// <summary>
        /// Navigates only when the stored push yields a non-empty route and then returns true. The
        /// push is cleared only after navigation, so otherwise it stays stored for a later call and
        /// false is returned. Parsing again re-broadcasts the tracker selection.
        /// </summary>
        public static async Task<bool> PushContentExecuteRedirect()
        {
            if (PushTappedLastContent != null)
            {
                if (PushTappedLastContent.Body?.Length > 0)
                {
                    var goToPage = PushContentParse(PushTappedLastContent.Body);

                    if (!string.IsNullOrWhiteSpace(goToPage))
                    {
                        var pageService = new ViewModels.PageService();
                        await pageService.GoToShellRouteAsync(goToPage);
                        PushTappedLastContent = null;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
