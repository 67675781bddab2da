/*
 * Publishes app-wide notifications through Xamarin.Forms MessagingCenter, each method sending one
 * message key from AppDefines with this instance as sender. Subscribers must register with
 * AppDataMessaging as the sender type. Where a payload is sent, they must also use the matching
 * argument type, or the message does not reach them.
 */
using System;

using Xamarin.Forms;
using EvleVia.Models;
using EvleVia.Helpers;

namespace EvleVia.Services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Stili di denominazione", Justification = "<In attesa>")]
    public class AppDataMessaging
    {
        public void SendAppTrackerListUpdated()
        {
            MessagingCenter.Send(this, AppDefines.AppBackgroundDataUpdated);

        }
        public void SendAppOnResume()
        {
            MessagingCenter.Send(this, AppDefines.AppOnResumeFired);

        }
        public void SendAppOnSleep()
        {
            MessagingCenter.Send(this, AppDefines.AppOnSleepFired);

        }
        /// <summary>
        /// Tracker messages carry the EvoDeviceModel as argument, so a subscriber needs
        /// Subscribe&lt;AppDataMessaging, EvoDeviceModel&gt; with the same message key to receive
        /// them.
        /// </summary>
        public void SendTrackerUpdated(EvoDeviceModel tracker)
        {
            MessagingCenter.Send(this, AppDefines.AppTrackerUpdated, tracker);
        }
        public void SendTrackerRemoved(EvoDeviceModel tracker)
        {
            MessagingCenter.Send(this, AppDefines.AppTrackerRemoved, tracker);
        }
        public void SendTrackerSelectedChanged(EvoDeviceModel tracker)
        {
            MessagingCenter.Send(this, AppDefines.AppTrackerSelectedChanged, tracker);
        }

        public void SendTrackerImageUpdated(EvoDeviceModel tracker)
        {
            MessagingCenter.Send(this, AppDefines.AppTrackerImageUpdated, tracker);
        }

        /// <summary>
        /// The payload is a bool, so subscribers must register with bool as the argument type.
        /// </summary>
        public void SendAppConnectivityChanged(bool isActuallyConnected)
        {
            MessagingCenter.Send(this, AppDefines.AppConnectivityChanged, isActuallyConnected);

        }

        /// <summary>
        /// The push content is forwarded as the raw string it was given; no parsing happens here.
        /// </summary>
        public void SendAppPushNotificationTapped(string jsonStringPushContent)
        {
            MessagingCenter.Send(this, AppDefines.AppPushNotificationTapped, jsonStringPushContent);

        }

    }
}
