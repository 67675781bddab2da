/*
 * Wraps App Center start-up and reporting so the rest of the app can log errors and events without
 * checking setup first. AppCenterInit starts the Analytics and Crashes services once and records
 * success in the shared isInitOk flag. TrackError and TrackEvent call it lazily while that flag is
 * false, and drop the report if it still fails. Both reporters add the user id, device details
 * from Xamarin.Essentials and the app version and build to the caller's properties before handing
 * them to the SDK. They swallow any exception from that work.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;

using Xamarin.Essentials;

namespace EvleVia.Services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1052:Type is a static holder type but is neither static nor NotInheritable", Justification = "<In attesa>")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Stili di denominazione", Justification = "<In attesa>")]
    public class AppCenterHelpers
    {
        /// <summary>
        /// Per-platform app secrets, joined below into one "android=...;ios=..." string from which
        /// App Center takes the entry for the running platform.
        /// </summary>
        private static string AndroidSecret = "ANDROID_APP_SECRET_PLACEHOLDER";
        private static string iOsSecret = "IOS_APP_SECRET_PLACEHOLDER";

        /// <summary>
        /// Set only after AppCenter.Start returns without throwing; while it is false, each Track
        /// call tries initialization again.
        /// </summary>
        private static bool isInitOk = false;

        public static bool AppCenterInit()
        {
            // Once a start has succeeded, later calls return here at once, so Start is not called
            // again.
            if (isInitOk)
            {
                return true;
            }

            try
            {
                AppCenter.Start("android=" + AndroidSecret + ";" + "ios=" + iOsSecret,
                       typeof(Analytics), typeof(Crashes));

                isInitOk = true;
                return true;
            }
            catch (Exception)
            {

            }
            // Reached only when Start threw; the flag stays false so the next TrackError or
            // TrackEvent call retries.
            return false;
        }


        /// <summary>
        /// Register an exception with the analytics
        /// </summary>
        /// <param name="exception">the exception</param>
        /// <param name="properties">any additional properties to send</param>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null,
            params ErrorAttachmentLog[] attachments)
        {
            // check the initialization
            if (!isInitOk)
            {
                // A failed init here costs one Start attempt per report; the report itself is then
                // dropped without any signal to the caller.
                AppCenterInit();

                // if again not init... ignore
                if (!isInitOk)
                {
                    return;
                }
            }


            // Every failure from here on, including a duplicate key in Add or an SDK error, is
            // swallowed, so reporting cannot throw back into the caller's own catch block.
            try
            {

                // A null dictionary is replaced by a fresh one. A supplied dictionary is filled in
                // place, so the caller sees the added keys afterwards. If it already holds one of
                // them, for example "model", or is reused from an earlier call, Add throws and the
                // whole report is dropped.
                if (properties == null)
                {
                    properties = new Dictionary<string, string>();
                }

                // append application specific default value
                properties.Add("userid", App.UserId.ToString());


                // append device information
                properties.Add("manufacturer", DeviceInfo.Manufacturer);
                properties.Add("model", DeviceInfo.Model);
                properties.Add("name", DeviceInfo.Name);
                properties.Add("platform", DeviceInfo.Platform.ToString());
                properties.Add("version", DeviceInfo.VersionString);
                properties.Add("idiom", DeviceInfo.Idiom.ToString());

                //append version information
                properties.Add("appversion", VersionTracking.CurrentVersion + " build " + VersionTracking.CurrentBuild);

                // track the error
                Crashes.TrackError(exception, properties, attachments);

            }
            catch (Exception)
            {


            }



        }


        /// <summary>
        /// Trace a generic event in the application
        /// </summary>
        /// <param name="name">the name of the event</param>
        /// <param name="properties">any additional properties as a dictionary</param>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            // check the initialization
            if (!isInitOk)
            {
                // Same lazy initialization as TrackError: one retry, then the event is dropped if
                // App Center is still not started.
                AppCenterInit();

                // if again not init... ignore
                if (!isInitOk)
                {
                    return;
                }
            }



            try
            {
                // Same enrichment and in-place behaviour as TrackError: a caller's dictionary
                // gains the userid, device and appversion keys, and a key already present makes
                // Add throw and skips the event.
                if (properties == null)
                {
                    properties = new Dictionary<string, string>();
                }

                // append application specific default value
                properties.Add("userid", App.UserId.ToString());

                // append device information
                properties.Add("manufacturer", DeviceInfo.Manufacturer);
                properties.Add("model", DeviceInfo.Model);
                properties.Add("name", DeviceInfo.Name);
                properties.Add("platform", DeviceInfo.Platform.ToString());
                properties.Add("version", DeviceInfo.VersionString);
                properties.Add("idiom", DeviceInfo.Idiom.ToString());

                //append version information
                properties.Add("appversion", VersionTracking.CurrentVersion + " build " + VersionTracking.CurrentBuild);

                // track the event
                Analytics.TrackEvent(name, properties);

            }
            catch (Exception)
            {


            }

        }





    }
}
