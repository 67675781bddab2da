// Stand-in for the phone's push plug-in and the parts of the platform head that know the app:
// the push token the phone's push service gives, a tapped push, and the Rg popups on screen.
using System;
using System.Collections.Generic;
using System.Reflection;
using EvleVia.Helpers;
using EvleVia.Models.PushContent;
using EvleVia.Services;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PhonePlatform
{
    public static partial class Phone
    {
        /// <summary>Stores the token the phone's push service gave the app.</summary>
        static void SetPushToken(string token)
        {
            SecureStorage.SetAsync(StorageConstants.PushTokenKey, token).GetAwaiter().GetResult();
            Console.WriteLine("[push] token " + token);
        }

        /// <summary>Delivers a push notification the user tapped, as the app's push handler does.</summary>
        public static void TapPush(string title, string body)
        {
            Console.WriteLine($"[push] tapped {title} | {body}");
            var json = JsonConvert.SerializeObject(new PushContentModel { Body = body });
            Run(() => new AppDataMessaging().SendAppPushNotificationTapped(json));
        }

        static partial void InitApp() => DependencyService.RegisterSingleton<IPushNativeRegistrationService>(new PushRegistration());

        /// <summary>The push plug-in gets a token when the app launches and none is stored.</summary>
        static partial void AppLaunching() => DependencyService.Get<IPushNativeRegistrationService>().Register();

        private static partial Assembly GetAppAssembly() => typeof(EvleVia.App).Assembly;

        private static partial IReadOnlyList<Page> Popups() => PopupNavigation.Instance.PopupStack;

        /// <summary>The phone's push registration: a token kept in secure storage until unregistered.</summary>
        sealed class PushRegistration : IPushNativeRegistrationService
        {
            public void Register()
            {
                if (string.IsNullOrWhiteSpace(SecureStorage.GetAsync(StorageConstants.PushTokenKey).GetAwaiter().GetResult()))
                    SetPushToken(NewToken());
            }

            public void RefreshRegister() => SetPushToken(NewToken());

            public void Unregister()
            {
                SecureStorage.Remove(StorageConstants.PushTokenKey);
                Console.WriteLine("[push] unregistered");
            }

            static string NewToken() => "fcm-" + Guid.NewGuid().ToString("N");
        }
    }
}
