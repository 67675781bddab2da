/*
 * Keeps the server's push registration in step with the device's push token. PushRegisterUpdate
 * compares the current token with the last token the server accepted, both read from secure
 * storage. If they differ, if a refresh is forced, or on the first call after a new build, it
 * unregisters the old token and registers the new one with device, app and language details. The
 * token is stored as last-sent only when the server reply contains "OK". PushUnregisterAll
 * unregisters the last-sent token on the server, clears it and unregisters natively, so both
 * methods share the LastSentPushTokenKey entry.
 */
using Acr.UserDialogs;
using System;
using System.Threading;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia.Services
{
    public static class PushNotificationsRegistrationService
    {
        /// <summary>
        /// The flag makes the first-launch reset run only once per process, because
        /// IsFirstLaunchForCurrentBuild stays true for the whole session.
        /// </summary>
        static bool FirstCheckBuildExecuted = false;//false when app starts; to be set on first Check with true

        public static async Task PushUnregisterAll()
        {
            var restService = App.RestCreateService();

            var lastSentToken = SecureStorage.GetAsync(StorageConstants.LastSentPushTokenKey).Result;

            // The reply text is not acted on. The stored token is removed whatever the reply says,
            // unless this call throws, so a later PushRegisterUpdate treats the device as
            // unregistered.
            _ = (await restService.SmartphoneUnRegister(new StringMessageRequest { Content = lastSentToken })).result.ToUpper().Contains("OK");
            SecureStorage.Remove(StorageConstants.LastSentPushTokenKey);

            //actual unregister
            DependencyService.Get<IPushNativeRegistrationService>().Unregister();
        }

        /// <summary>
        /// Unregisters the last token sent and if different from the new one re-sets the information on the server
        /// </summary>
        /// <param name="forceRefresh">make it true if you want to resend the token again</param>
        public static async Task<bool> PushRegisterUpdate(bool forceRefresh = false)
        {
            var restService = App.RestCreateService();
            // Clearing the last-sent token and forcing a refresh makes the device register again
            // after an install or an upgrade.
            if (VersionTracking.IsFirstLaunchForCurrentBuild && !FirstCheckBuildExecuted)//first launch, even on upgrade
            {
                FirstCheckBuildExecuted = true;
                forceRefresh = true;
                SecureStorage.Remove(StorageConstants.LastSentPushTokenKey);//so we remove last sent token to be sure to resend the push info
            }
            // After the first-launch reset this read returns null, which counts as a token change
            // below.
            var lastSentToken = SecureStorage.GetAsync(StorageConstants.LastSentPushTokenKey).Result;

            string toBeSentToken = null;
            toBeSentToken = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
            if (string.IsNullOrWhiteSpace(toBeSentToken))
            {
                toBeSentToken = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
            }

            // With no push token yet, nothing is sent and the method returns false.
            if (!string.IsNullOrWhiteSpace(toBeSentToken))
            {
                // String != compares by value, so a missing last-sent token against a real token
                // counts as a change.
                if( (lastSentToken != toBeSentToken )/*a token refresh occourred*/ ||  forceRefresh)
                {
                    {
                        // The old token is unregistered first, and any failure is swallowed so
                        // that registration still goes ahead. The stored copy is removed only on
                        // an "OK" reply.
                        if (!string.IsNullOrWhiteSpace(lastSentToken))
                        {
                                {
                                    try
                                    {
                                        if ((await restService.SmartphoneUnRegister(new StringMessageRequest { Content = lastSentToken })).result.ToUpper().Contains("OK"))
                                            SecureStorage.Remove(StorageConstants.LastSentPushTokenKey);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                        }
                    }
                    SmartphoneRegisterRequest device;
                    // DeviceInfo joins model and manufacturer with commas, followed by the
                    // platform and OS version separated by a space.
                    device = new SmartphoneRegisterRequest()
                    {
                        DeviceInfo = DeviceInfo.Model + "," + DeviceInfo.Manufacturer + "," + Device.RuntimePlatform + " " + DeviceInfo.VersionString,
                        Token = toBeSentToken,
                        AppVersion = VersionTracking.CurrentVersion ?? "",
                        AppLanguage = AppLanguageService.GetCurrentLanguage(),
                        DeviceLanguage = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant(),
                    };

                    // Only iOS and Android set Os, so on other platforms it is left unset.
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            device.Os = "apns";
                            break;
                        case Device.Android:
                            device.Os = "fcm";
                            break;
                    }

                    // The reply is matched case-insensitively against "OK". On any other reply the
                    // method returns false without storing the token, so the next call tries
                    // again, while exceptions from this request reach the caller.
                    if ((await restService.SmartphoneRegister(device)).result.ToUpper().Contains("OK"))
                    {
                        await SecureStorage.SetAsync(StorageConstants.LastSentPushTokenKey, toBeSentToken);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
