/*
 * Backs the registration page. It collects profile fields, two password entries, the chosen
 * language and two acceptance switches, then sends them as one RegisterRequest. The constructor
 * wires the commands and picks the language entry from AppLanguageService. RegisterAsync checks
 * the inputs in a fixed order, stops at the first failure with an alert, and only then calls
 * Register. A positive UserId stores the email and password in SecureStorage and returns to the
 * previous page. The show and hide flags for both password fields drive their icons through
 * resource keys.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.Generic;

using Xamarin.Essentials;

using EvleVia.Models;
using EvleVia.Helpers;
using EvleVia.Services;
using EvleVia.Resources;

using Xamarin.Forms;
using EvleVia.Views;

using XF.Material.Forms.UI.Dialogs;
using XF.Material.Forms.UI.Dialogs.Configurations;


namespace EvleVia.ViewModels
{
    public class RegisterViewModel : BaseViewModel
	{
        /// <summary>
        /// Bound directly to the form; RegisterAsync sends this same instance as the User of the
        /// request.
        /// </summary>
        private UserModel userRegistrationInfo;
        public UserModel UserRegistrationInfo
        {
            get { return userRegistrationInfo; }
            set { SetProperty(ref userRegistrationInfo, value); }
        }

        private string _pass = "";
        public string Pass
        {
            get { return _pass; }
            set { SetProperty(ref _pass, value); }
        }

        private string _passConfirm = "";
        public string PassConfirm
        {
            get { return _passConfirm; }
            set { SetProperty(ref _passConfirm, value); }
        }

        /// <summary>
        /// True hides the password text. The setter also picks the matching icon: PassHideIcon for
        /// true, PassShowIcon for false.
        /// </summary>
        private bool hidePass = true;
        public bool HidePass
        {
            get { return hidePass; }
            set
            {
                // The icon is assigned after SetProperty whether or not the value changed, so
                // setting the current value again still refreshes the icon.
                SetProperty(ref hidePass, value);
                if (value == true) HideIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
                else HideIcon = (string)ResourcesHelpers.GetResourceValue("PassShowIcon");
            }
        }
        private string hideIcon;
        public string HideIcon
        {
            get { return hideIcon; }
            private set { SetProperty(ref hideIcon, value); }
        }

        /// <summary>
        /// Follows the same rule as HidePass, for the confirmation field.
        /// </summary>
        private bool hideConfirmPass = true;
        public bool HideConfirmPass
        {
            get { return hideConfirmPass; }
            set
            {
                SetProperty(ref hideConfirmPass, value);
                if (value == true) HideConfirmIcon = (string)ResourcesHelpers.GetResourceValue("PassHideIcon");
                else HideConfirmIcon = (string)ResourcesHelpers.GetResourceValue("PassShowIcon");
            }
        }
        private string hideConfirmIcon;
        public string HideConfirmIcon
        {
            get { return hideConfirmIcon; }
            private set { SetProperty(ref hideConfirmIcon, value); }
        }

        /// <summary>
        /// Order matters: index 1 is read as Italian both here and when building the request; any
        /// other entry counts as English.
        /// </summary>
        List<string> _appLanguageList;
        public List<string> AppLanguageList
        {
            get => _appLanguageList;
            set => SetProperty(ref _appLanguageList, value);
        }

        string _appLanguageSelected;
        public string AppLanguageSelected
        {
            get => _appLanguageSelected;
            set => SetProperty(ref _appLanguageSelected, value);
        }

        bool _endUserAccepted;
        public bool EndUserLicenseFlag
        {
            get => _endUserAccepted;
            set => SetProperty(ref _endUserAccepted, value);
        }

        bool _privacyAccepted;
        public bool PrivacyAccepted
        {
            get => _privacyAccepted;
            set => SetProperty(ref _privacyAccepted, value);
        }

        public ICommand RegisterCommand { get; private set; }
        public ICommand LicenseAgreementBrowserOpenCommand { get; private set; }
        public ICommand PrivacyInfoBrowserOpenCommand { get; private set; }
        public ICommand OpenSupportTicketCommand { get; private set; }
        public ICommand ChangeShowHideCommand { get; private set; }
        public ICommand ChangeShowHideConfirmCommand { get; private set; }


        public RegisterViewModel()
        {
            Title = "Registration";

            // The fields already start true, but these assignments are what set HideIcon and
            // HideConfirmIcon, which would otherwise stay null.
            HidePass = true;
            HideConfirmPass = true;

            ChangeShowHideCommand = new Command(() =>
            {
                HidePass = !HidePass;
            });
            ChangeShowHideConfirmCommand = new Command(() =>
            {
                HideConfirmPass = !HideConfirmPass;
            });

            UserRegistrationInfo = new UserModel();

            RegisterCommand = new Command(async () =>
            {
                await RegisterAsync();
            });
            LicenseAgreementBrowserOpenCommand = new Command(async () =>
            {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(TranslationResources.LicenseAgreementUri));
            });
            PrivacyInfoBrowserOpenCommand = new Command(async () =>
            {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(TranslationResources.PrivacyInfoUri));
            });
            OpenSupportTicketCommand = new Command(async () =>
            {
                await BrowserUrlHelpers.OpenExternalBrowser(new Uri(TranslationResources.SupportTicketUri));
            });

            AppLanguageList = new List<string>();
            AppLanguageList.Add("English");
            AppLanguageList.Add("Italiano");
            // English is the default; the Italian entry is chosen only when the current language
            // code is exactly "it".
            AppLanguageSelected = AppLanguageList[0];

            if (AppLanguageService.GetCurrentLanguage() == "it")
            {
                AppLanguageSelected = AppLanguageList[1];
            }
        }

        /// <summary>
        /// Hides both passwords each time the page appears, so a password shown earlier is hidden
        /// again on return.
        /// </summary>
        public void OnAppearingVm()
        {
            try
            {
                HidePass = true;
                HideConfirmPass = true;
            }
            catch (Exception) { }
        }

        async Task RegisterAsync()
        {
            //Controlliamo qui che le due password corrispondano
            if (PassConfirm != Pass)
            {
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PassMismatch, TranslationResources.Retry);
                return;
            }

            // Example: "12345" stops here. Six spaces pass this step and are caught by the blank
            // check below.
            if (Pass.Length < 6 || PassConfirm.Length < 6)
            {
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PassLengthError, TranslationResources.Retry);
                return;
            }

            if (string.IsNullOrWhiteSpace(UserRegistrationInfo.Name) || string.IsNullOrWhiteSpace(UserRegistrationInfo.Surname))
            {
                AppLoading = false;
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.FillBothNameSurname, TranslationResources.Retry);
                return;
            }

            // The Pass test here only catches whitespace-only passwords of six or more characters,
            // since shorter ones stopped above.
            if (string.IsNullOrWhiteSpace(UserRegistrationInfo.WebapiEmail) || string.IsNullOrWhiteSpace(Pass))
            {
                AppLoading = false;
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.FillBothEmailPass, TranslationResources.Retry);
                return;
            }

            // A loose format check only: "a@b" fails for lack of a dot, while "a.b@" passes.
            if (!UserRegistrationInfo.WebapiEmail.Contains("@") || !UserRegistrationInfo.WebapiEmail.Contains("."))
            {
                AppLoading = false;
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.CheckEmailFormat, TranslationResources.Retry);
                return;
            }

            // Both the license switch and the privacy switch must be on.
            if (!EndUserLicenseFlag || !PrivacyAccepted)
            {
                await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.AcceptanceErrorText, TranslationResources.Retry);
                return;
            }



            try
            {
                AppLoading = true;
                var model = new RegisterRequest
                {
                    User = UserRegistrationInfo,
                    Password = Pass,
                    Language = AppLanguageSelected == AppLanguageList[1] ? "it" : "en"
                };

                var response = await App.RestCreateService().Register(model);

                AppLoading = false;

                if (response == null)
                {
                    await ServerCommonErrorsAlerts.DisplayCommonErrorAlert("error", "", TranslationResources.Cancel);
                    return;
                }

                if (response != null && response.UserId > 0)
                {
                    // Credentials are kept under the StorageConstants keys only after a positive
                    // UserId.
                    await SecureStorage.SetAsync(StorageConstants.PasswordKey, Pass);
                    await SecureStorage.SetAsync(StorageConstants.EmailKey, UserRegistrationInfo.WebapiEmail);

                    await PageServiceVm.DisplayAlert(TranslationResources.RequestSent, TranslationResources.RegistrationEmailAlertText, TranslationResources.Ok);
                    // PopAsync, not a modal pop, returns to the page underneath.
                    await PageServiceVm.PopAsync();
                    return;
                }
                else
                {
                    // A zero or negative UserId gets the same generic alert as a missing response.
                    await ServerCommonErrorsAlerts.DisplayCommonErrorAlert("error", "", TranslationResources.Cancel);
                    AppLoading = false;
                    return;
                }
            }
            catch (NullReferenceException) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert("error", "", TranslationResources.Cancel); }
            catch (Exception) { await ServerCommonErrorsAlerts.DisplayCommonErrorAlert("error", "", TranslationResources.Cancel); }
            
            AppLoading = false;
        }
    }
}
