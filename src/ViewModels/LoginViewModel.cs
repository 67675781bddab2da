/*
 * Backs the login page: it holds the email and password fields, switches the password between
 * hidden and shown, and signs the user in. LoginAsync checks the fields, calls the login service,
 * stores the returned token and user id with the email and password in SecureStorage, loads the
 * user's info and language, refreshes the push registration and then replaces the main page with
 * the shell. OnAppearingVm reads the stored credentials and runs LoginAsync by itself when email,
 * password and token are all present. The remaining commands open the registration and password
 * recovery pages.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using XF.Material.Forms.UI;

namespace EvleVia.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        #region > Private Variables
        private string _userEmail = "";
        private string _pass = "";
        #endregion

        #region > Public Properties

        public string UserEmail { get => _userEmail; set => SetProperty(ref _userEmail, value); }
        public string Pass { get => _pass; set => SetProperty(ref _pass, value); }


        MaterialTextFieldInputType passType;
        public MaterialTextFieldInputType PassType
        {
            get => passType;
            set => SetProperty(ref passType, value);
        }

        bool hidePass;
        /// <summary>
        /// The setter updates icon and input type on every assignment, even an unchanged one: true
        /// gives PassHideIcon with a password field, false gives PassShowIcon with plain text.
        /// </summary>
        public bool HidePass
        {
            get => hidePass;
            set
            {
                SetProperty(ref hidePass, value);
                if (value)
                {
                    HideIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
                    PassType = MaterialTextFieldInputType.Password;
                }
                else
                {
                    HideIcon = (string)ResourcesHelpers.GetResourceValue("PassShowIcon");
                    PassType = MaterialTextFieldInputType.Text;
                }
            }
        }


        private string hideIcon;
        /// <summary>
        /// Only the HidePass setter writes this through the property; the constructor writes the
        /// backing field directly.
        /// </summary>
        public string HideIcon
        {
            get => hideIcon;
            private set => SetProperty(ref hideIcon, value);
        }

        #endregion

        #region > Commands
        /// <summary>
        /// Gets the Login Command.
        /// </summary>
        public ICommand LoginCommand { private set; get; }
        public ICommand PasswordRecoveryCommand { private set; get; }
        public ICommand RegisterCommand { private set; get; }
        public ICommand ChangeShowHideCommand { private set; get; }
        #endregion
        #region > Constructor
        /// <summary>
        /// Initialize a Instance of the class View Model.
        /// Link the commands.
        /// </summary>
        public LoginViewModel()
        {
            Title = "Login";
            // The icon field is set before HidePass = true, whose setter then also sets PassType
            // to Password.
            hideIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
            HidePass = true;

            // The command discards LoginAsync's result; success shows only as the page change.
            LoginCommand = new Command(async () => await LoginAsync());
            PasswordRecoveryCommand = new Command(async () => await PassRecoveryAsync());
            RegisterCommand = new Command(async () => await RegisterNavigateAsync());
            // Each tap flips HidePass, and its setter swaps icon and input type.
            ChangeShowHideCommand = new Command(() => HidePass = !HidePass);
        }
        #endregion
        #region > Methods
        public async Task OnAppearingVm()
        {
            try
            {
                // SecureStorage.GetAsync returns null for a missing key; the checks below turn
                // null or blank values into empty strings for the fields.
                Pass = await SecureStorage.GetAsync(StorageConstants.PasswordKey);
                UserEmail = await SecureStorage.GetAsync(StorageConstants.EmailKey);
                var token = await SecureStorage.GetAsync(StorageConstants.WebToken);

                // Hides the password again each time the page appears.
                HidePass = true;

                if (string.IsNullOrWhiteSpace(Pass))
                {
                    Pass = "";
                }
                if (string.IsNullOrWhiteSpace(UserEmail))
                {
                    UserEmail = "";
                }

                // Automatic login needs all three stored values; otherwise the form stays for the
                // user to fill.
                if (!string.IsNullOrWhiteSpace(Pass) && !string.IsNullOrWhiteSpace(UserEmail) && !string.IsNullOrWhiteSpace(token))
                {
                    await LoginAsync();
                }
            }
            catch (Exception)
            {
                // Possible that device doesn't support secure storage on device.
            }
        }

        /// <summary>
        /// Returns true only after the token, user id, email and password are stored and the shell
        /// is shown. Any failure, including exceptions, shows an alert and ends with AppLoading
        /// cleared and false returned.
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            try
            {
                AppLoading = true;

                #region > Field Check
                // A missing or blank email or password stops before any request is sent.
                if (string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(Pass))
                {
                    AppLoading = false;
                    await PageServiceVm.DisplayAlert(TranslationResources.LoginError, TranslationResources.FillBothEmailPass, TranslationResources.Ok);
                    return false;
                }
                else if (!UserEmail.Contains("@") || !UserEmail.Contains("."))
                {
                    // The format check only needs an @ and a dot anywhere, so "a.b@c" passes and
                    // "user@host" fails.
                    AppLoading = false;
                    await PageServiceVm.DisplayAlert(TranslationResources.LoginError, TranslationResources.CheckEmailFormat, TranslationResources.Ok);
                    return false;
                }
                #endregion

                LoginResponse loginRes;

                #region > Request Login, and Handle response.
                var restService = App.RestCreateService();
                loginRes = await restService.Login(new LoginRequest()
                {
                    Email = UserEmail,
                    Password = Pass
                });

                if (loginRes != null)
                {
                    // Both Id and Token must be non-null to count as success; any other response,
                    // such as a token without an id, goes to the error branch.
                    if (loginRes.Id != null && loginRes.Token != null)
                    {

                        // A blank token is not stored, yet the login still goes on.
                        if (!string.IsNullOrWhiteSpace(loginRes.Token))
                        {
                            App.WebApiToken = loginRes.Token;
                            await SecureStorage.SetAsync(StorageConstants.WebToken, App.WebApiToken);
                        }
                        if (loginRes.Id != null)
                        {
                            App.UserId = loginRes.Id.Value;
                            await SecureStorage.SetAsync(StorageConstants.UserId, App.UserId.ToString());
                        }
                        await SecureStorage.SetAsync(StorageConstants.EmailKey, UserEmail);
                        try
                        {
                            // Rewrites the stored password only when it differs from the one just
                            // used.
                            var storedPassword = SecureStorage.GetAsync(StorageConstants.PasswordKey).Result;
                            if (Pass != storedPassword)
                            {
                                await SecureStorage.SetAsync(StorageConstants.PasswordKey, Pass);
                            }

                            try
                            {
                                // A failure from here until the shell is shown brings up the
                                // common error alert, with token, user id and email already
                                // stored.
                                App.UserInfo = await restService.UserInfoGet();

                                try
                                {
                                    if (App.UserInfo != null && App.UserInfo.Language != null)
                                    {
                                        // Applies the user's language only when the server
                                        // returned one; a failure here is ignored and login
                                        // continues.
                                        AppLanguageService.SetupLanguage(App.UserInfo.Language);
                                    }
                                }
                                catch (Exception) { /* Just Ignore */ }

                                //Refresh the push registration when a push token is already stored
                                string tokenStored = string.Empty;
                                try
                                {
                                    tokenStored = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;

                                    if (!string.IsNullOrWhiteSpace(tokenStored))
                                    {
                                        // Forces a refresh only when a push token is already
                                        // stored; after a successful refresh the token is read
                                        // again so an error report carries the current value.
                                        if (await PushNotificationsRegistrationService.PushRegisterUpdate(forceRefresh: true))
                                        {
                                            tokenStored = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Push failures are reported with the selected device and the
                                    // token, but do not stop the login.
                                    AppCenterHelpers.TrackError(ex, new System.Collections.Generic.Dictionary<string, string>
                                    {
                                        {"method" , "Login - PushRegisterUpdate"},
                                        {"device_uid" , App.TrackerSelectedUid },
                                        {"pushToken" , tokenStored}
                                    });
                                }


                                // The shell becomes the main page first, so the absolute route is
                                // resolved inside it.
                                PageServiceVm.AppChangeMainPage(new AppShell());
                                await PageServiceVm.GoToShellRouteAsync("//main/vehicles");

                                return true;
                            }
                            catch (Exception) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: "error", title: TranslationResources.LoginError); }
                        }
                        catch (Exception) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: "error", title: TranslationResources.LoginError); }
                    }
                    else
                    {
                        // Maps status 404 and 400 to the keys ServerErr_UserNotFound and
                        // ServerErr_WrongPassword, replacing any error text the server sent.
                        if (loginRes.statusCode == 404)
                        {
                            loginRes.error = "ServerErr_UserNotFound";
                        }
                        else if (loginRes.statusCode == 400)
                        {
                            loginRes.error = "ServerErr_WrongPassword";
                        }

                        string loginError = loginRes.error;
                        if (string.IsNullOrWhiteSpace(loginError))
                        {
                            // Falls back to the response's result text when no error key is set.
                            loginError = loginRes.result;
                        }

                        // When the common alert recognizes the key it returns true and login ends
                        // here; otherwise a plain alert shows the error on a new line.
                        if (await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: loginError, title: TranslationResources.LoginError))
                        {
                            AppLoading = false;
                            return false;
                        }

                        var message = "";
                        if (!string.IsNullOrEmpty(loginRes.error))
                        {
                            message = message + "\r\n" + loginRes.error;
                        }
                        // The message is empty when the response has no error text, so the alert
                        // then shows only its title.
                        await PageServiceVm.DisplayAlert(TranslationResources.LoginError, message, TranslationResources.Ok);
                    }
                }
                else
                {
                    // A null login response is reported with the key ERR-AUTH.
                    await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: "ERR-AUTH", title: TranslationResources.LoginError);
                }
                #endregion
            }
            catch (NullReferenceException) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: "error", title: TranslationResources.LoginError); }
            catch (Exception) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errorString: "error", title: TranslationResources.LoginError); }

            // Every path that did not return earlier ends here, from the error branches as well as
            // from caught exceptions.
            AppLoading = false;
            return false;
        }

        private async Task RegisterNavigateAsync()
        {
            try
            {
                // Pushes the registration page animated; any navigation exception is swallowed and
                // the login page stays.
                await PageServiceVm.PushAsync(new RegisterPage(), true);
            }
            catch (NullReferenceException) {; }
            catch (Exception) {; }
        }

        private async Task PassRecoveryAsync()
        {
            try
            {
                // Pushes the password recovery page animated; failures are swallowed in the same
                // way.
                await PageServiceVm.PushAsync(new PasswordRecoveryPage(), true);
            }
            catch (NullReferenceException) {; }
            catch (Exception) {; }
        }
        #endregion
    }
}
