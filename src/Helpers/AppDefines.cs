/*
 * Holds the app's fixed settings in one static class: server and share URLs, service timeouts and
 * connection strings, push notification tags and template bodies, page event names, image name
 * tables and the supported phone prefixes. A few endpoint and storage values go through Setting,
 * so an environment variable can replace the built-in default without a rebuild. Every field
 * initializer runs once, when the class is first touched, so later changes to the environment or
 * to FileSystem.AppDataDirectory are not picked up. Several members are plain static fields or
 * settable properties rather than readonly, so any code can reassign them and every later reader
 * sees the new value.
 */
using System.Collections.Generic;
using Xamarin.Essentials;

namespace EvleVia.Helpers
{
    public static class AppDefines
    {
        /// <summary>
        /// The environment variable's value when set, else the default: points the app at another
        /// server.
        /// </summary>
        static string Setting(string variable, string defaultValue)
        {
            // Each caller is a static field initializer, so each variable is in effect read a
            // single time, during type initialization.
            var value = System.Environment.GetEnvironmentVariable(variable);
            // Unset, empty and whitespace-only values all count as missing. For example, with
            // EVLEVIA_FOTA_URL set to a single space, FotaFwUpdateJsonUrl keeps its built-in
            // default.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }

        //Debug
        public static readonly string AndroidDebugTag = "EvleVia";

        //Backend Endpoint
        public static readonly string BackendEvoUrl = Setting("EVLEVIA_BACKEND_URL", "https://backend.example/api");

        //Sharing Locations
        public static readonly string SharingLocationFrontendUrl = "https://share.example/mapshare";

        //Direct methods for fota service (using pnp ep iothub)
        public static readonly string FotaFwUpdateJsonUrl = Setting("EVLEVIA_FOTA_URL", "https://firmware.example/fwUpdate-versions.json");
        public static readonly int FotaMethodsTimeout = 200;
        public static readonly string IothubServiceConnStr = "HostName=iothub.example;SharedAccessKeyName=MobileAppFotaService;SharedAccessKey=<shared-access-key>";

        //Direct methods for remote service (using old sa Iothub)
        public static readonly int DirectMethodsTimeout = 200;

        //For fota update maintein sa access
        public static readonly string EvoAzureStorageConnectionString = Setting("EVLEVIA_STORAGE_CONNECTION", "DefaultEndpointsProtocol=https;AccountName=<account-name>;AccountKey=<account-key>;EndpointSuffix=core.windows.net");

        //Police emergency number
        public static readonly string PoliceCallNumber = "112";

        //Norribex Debug
        public static readonly int TrackerSpeedMinimum = 3;

        //Norribex Calls Logic
        public static readonly int AlarmCallsLeftDefaultValue = 5;

        //CicloRegistro request url
        public static readonly string CicloRegistroUrlRequest = Setting("EVLEVIA_CICLOREGISTRO_URL", "https://cicloregistro-api-v1-prod.azurewebsites.net/api/norribex");
        /// <summary>
        /// CicloRegistroHttpHelpers sends this unchanged as the whole Authorization header value,
        /// with no scheme word in front. Unlike the request URL, it cannot be replaced through the
        /// environment.
        /// </summary>
        public static readonly string CicloRegistroToken = "cicloregistro-token";

        //CicloRegistro landing page
        public static readonly string CicloRegistroLandingPage = "https://cicloregistro.it/norribex";
        public static readonly string CicloRegistroSupportPage = "https://help.cicloregistro.it";

        //Neosurance page url
        public static readonly string NeosurancePageUrl = "https://insurance.example/bike/?coupon=uno";


        //Push notifications section
        public static readonly string AndroidNotificationChannelName = "Norribex";



        //Push Notifiction tags
        public static string[] SubscriptionTags { get; set; } = {
          "default","debugTag"
        };

        /// <summary>
        /// The escaped quotes make the value the JSON text {"data":{"message":"$(messageParam)"}}.
        /// The string has no $ prefix, so $(messageParam) stays literal text and is not C#
        /// interpolation.
        /// </summary>
        public static string FCMTemplateBody { get; set; } = "{\"data\":{\"message\":\"$(messageParam)\"}}";
        public static string APNTemplateBody { get; set; } = "{\"aps\":{\"alert\":\"$(messageParam)\"}}";

        /// <summary>
        /// One FCM body carries both languages, each with its own placeholder. APN instead gets a
        /// separate body per language below, and both of those reuse messageParam.
        /// </summary>
        public static string FCMTemplateMultiLanguageBody { get; set; } = "{\"data\":{\"message_en\":\"$(message_en)\",\"message_it\":\"$(message_it)\"}}";
        public static string APNTemplateBodyEn { get; set; } = "{\"aps\":{\"alert_en\":\"$(messageParam)\"}}";
        public static string APNTemplateBodyIt { get; set; } = "{\"aps\":{\"alert_it\":\"$(messageParam)\"}}";

        /// <summary>
        /// There is one value per platform, and nothing in this class chooses between them.
        /// </summary>
        public static readonly string GmapApiAndroid = "<google-maps-api-key-android>";
        public static readonly string GmapApiiOs = "<google-maps-api-key-ios>";

        //MyBike specifics
        public static readonly int MyBikeDevicesMinimumLimit = 3;
        public static readonly int LockCommandExecutionPauseSeconds = 5;

        //Background tasks rate in seconds
        public static int AppBackgroundTimerSpan = 30;

        //Last test command
        public static int LastTestTimerSpan = 5;

        //Event string for page appearance handler
        public static string AppOnResumeFired = nameof(AppOnResumeFired);
        /// <summary>
        /// nameof yields each field's own identifier, so every event string equals its name; for
        /// example, AppOnSleepFired holds "AppOnSleepFired". These fields are not readonly, so an
        /// assignment changes the string for all later readers.
        /// </summary>
        public static string AppOnSleepFired = nameof(AppOnSleepFired);
        public static string AppBackgroundDataUpdated = nameof(AppBackgroundDataUpdated);
        public static string AppTrackerUpdated = nameof(AppTrackerUpdated);
        public static string AppTrackerRemoved = nameof(AppTrackerRemoved);
        public static string AppTrackerSelectedChanged = nameof(AppTrackerSelectedChanged);
        public static string AppTrackerImageUpdated = nameof(AppTrackerImageUpdated);
        public static string AppConnectivityChanged = nameof(AppConnectivityChanged);
        public static string AppPushNotificationTapped = nameof(AppPushNotificationTapped);

        //Photo storage defines
        public static string TrackerPhotoDefaultFolder = FileSystem.AppDataDirectory;
        public static int TrackerPhotoPixels = 250;

        /// <summary>
        /// Indexed by battery state as the inline notes give it, so several states share one
        /// prefix: states 3 and 4 both give battery_low. The array has six entries, so a state
        /// below 0 or above 5 throws IndexOutOfRangeException. The reference is readonly, but the
        /// elements can still be replaced.
        /// </summary>
        public static readonly string[] TrackerBatteryImagePrefixSrc = new string[]
        {
            "battery_ok",//Unknown = 0
            "battery_ok",//Above 70 % = 1
            "battery_ok",//41 to 70 % = 2
            "battery_low",//21 to 40 % = 3
            "battery_low",//20 % or less = 4
            "battery_c",//Charging = 5
        };

        //Vehicle type svg img/icon path
        public static readonly Dictionary<int, string> VehicleTypeImageSrc = new Dictionary<int, string>()
        {
            { 0, "city" },//City = 0
            { 1, "mtb"  },//Mountain = 1
            { 2, "e-folding"  },//FoldingBike = 2
            { 3, "cargo"  },//CargoBike = 3
            { 4, "city-woman"  },//CityBikeWoman = 4 
            { 5, "street"  },//StreetBike = 5
            { 6, "scooter"  },//ElectricScooter = 6
            { 7, "kickscooter"  },//KickScooter = 7
        };
    
    
        //API IOT Delivered return prefissi +
        public static readonly Dictionary<string, string> PhonePrefixesAvailable = new Dictionary<string, string>()
		{ 
			{ "43" , "Austria" },    
			{ "32" , "Belgium" },    
			{ "359", "Bulgaria" },    
			{ "385", "Croatia" },    
			{ "357", "Cyprus" }, 
			{ "420", "Czech Republic"},    
			{ "45" , "Denmark"},    
			{ "372", "Estonia"},    
			{ "358", "Finland" }, 
			{ "33" , "France" },    
			{ "49" , "Germany"},    
			{ "30" , "Greece" },    
			{ "36" , "Hungary" }, 
			{ "353", "Ireland"},    
			{ "39" , "Italy" },    
			{ "371", "Latvia" },    
			{ "370", "Lithuania"}, 
			{ "352", "Luxembourg" },    
			{ "356", "Malta"},    
			{ "31" , "Netherlands" },    
			{ "48" , "Poland" }, 
			{ "351", "Portugal" },    
			{ "40" , "Romania" },    
			{ "421", "Slovakia" },    
			{ "386", "Slovenia" }, 
			{ "34" , "Spain" },    
			{ "46" , "Sweden" },    
			{ "41" , "Switzerland" }, 
			{ "44" , "United Kingdom" }
	    };
    
    }
}
