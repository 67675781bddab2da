using System;
using System.Threading;
using System.Threading.Tasks;
using EvleVia.Helpers;
using EvleVia.Services;
using EvleVia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
    /// <summary>
    /// Startup screen. It waits for internet access, then tries an automatic login and shows either
    /// the app shell or the login page.
    /// </summary>
    public class MainLoadingViewModel : BaseViewModel
    {
        #region VM Properties
        /// <summary>
        /// Never read.
        /// </summary>
        bool shouldDelayDueToPopup = false;

        bool nowOffline;
        public bool NowOffline
        {
            get => nowOffline;
            set => SetProperty(ref nowOffline, value);
        }
        #endregion

        public MainLoadingViewModel()
        {
            try
            {
                NowOffline = Connectivity.NetworkAccess != NetworkAccess.Internet;
            }
            catch (Exception crashEx)
            {
                AppCenterHelpers.TrackError(crashEx);
            }
        }

        public void OnAppearingVM()
        {
            // The payload of the connectivity message is ignored; the current network state is
            // read again instead.
            MessagingCenter.Subscribe<AppDataMessaging, bool>(this, AppDefines.AppConnectivityChanged, (sender, isActuallyConnected) =>
                          {
                              ConnectivityCheck();
                          });
            MessagingCenter.Subscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired, (sender) =>
                          {
                              NowOffline = Connectivity.NetworkAccess != NetworkAccess.Internet;
                              if (!NowOffline)
                              {
                                  try
                                  {
                                      AppStartupInit();
                                  }
                                  catch (Exception) { /* Just Ignore */ }
                              }
                          });
            // Not awaited: AppStartupInit handles its own failures. Offline, the page waits for the
            // connectivity change instead.
            if (!NowOffline)
                AppStartupInit();
        }

        /// <summary>
        /// Unsubscribes both handlers so this page does not go on reacting after it is hidden.
        /// </summary>
        public void OnDisappearingVM()
        {
            MessagingCenter.Unsubscribe<AppDataMessaging, bool>(this, AppDefines.AppConnectivityChanged);
            MessagingCenter.Unsubscribe<AppDataMessaging>(this, AppDefines.AppOnResumeFired);

            return;
        }

        #region Logic

        /// <summary>Set while a startup runs, so further events start no other one meanwhile.</summary>
        static int startupRunning;

        /// <summary>
        /// Builds a LoginViewModel only to reuse its login. Automatic login runs only when email,
        /// password and token are all stored; otherwise, or when they cannot be read, the session
        /// is cleared and the login page is shown.
        /// </summary>
        private static async Task AppStartupInit()
        {
            if (Interlocked.Exchange(ref startupRunning, 1) == 1)
                return;
            bool loggedIn = false;
            try
            {
                LoginViewModel loginViewModel = new()
                {
                    UserEmail = await SecureStorage.GetAsync(StorageConstants.EmailKey),
                    Pass = await SecureStorage.GetAsync(StorageConstants.PasswordKey)
                };
                var token = await SecureStorage.GetAsync(StorageConstants.WebToken);

                if (!string.IsNullOrWhiteSpace(loginViewModel.UserEmail) && !string.IsNullOrWhiteSpace(loginViewModel.Pass) && !string.IsNullOrWhiteSpace(token))
                {
                    loggedIn = await loginViewModel.LoginAsync();
                }
            }
            catch (Exception cEx)
            {
                AppCenterHelpers.TrackError(cEx);
            }

            // On success LoginAsync has set the shell, as on a typed login.
            if (!loggedIn)
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        // Push registration is kept while logging out, so a later login can
                        // refresh it.
                        App.RestCreateService().LogoutApp(UnregisterPushToken: false);
                    }
                    catch (Exception cEx)
                    {
                        AppCenterHelpers.TrackError(cEx);
                    }

                    try
                    {
                        PageService pageService = new();
                        pageService.AppChangeMainPage(new NavigationPage(new LoginPage()));
                    }
                    catch (Exception cEx)
                    {
                        AppCenterHelpers.TrackError(cEx);
                    }
                });
            }
            startupRunning = 0;
        }

        /// <summary>
        /// Called on every connectivity change. Each time the device is online, another startup
        /// login is started, unless one is still running.
        /// </summary>
        void ConnectivityCheck()
        {
            NowOffline = Connectivity.NetworkAccess != NetworkAccess.Internet;
            if (!NowOffline)
            {
                try
                {
                    AppLoading = true;
                    AppStartupInit();
                }
                catch (Exception crashEx)
                {
                    AppCenterHelpers.TrackError(crashEx);
                }
            }
            else
            {
                AppLoading = false;
            }
            return;
        }
        #endregion
    }
}
