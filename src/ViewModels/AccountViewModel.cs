/*
 * Backs an account settings screen. When the screen appears, it loads a copy of App.UserInfo into
 * UserAccountInfo, fills the password dots, and sets the language selection and the phone label
 * text. Each edit runs UserDataChangedCommand, which compares the copy with App.UserInfo and sets
 * ShouldSave and CanQuit to match. Saving, or leaving the tab, goes through PromptDataModified: it
 * asks for confirmation, sends the copy to the server through SaveChangesAsync, adopts it as
 * App.UserInfo on success, and then reloads the screen from App.UserInfo. Every comparison also
 * reapplies the app culture from the selected language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;

namespace EvleVia.ViewModels
{
    public class AccountViewModel : BaseViewModel
    {

        /// <summary>
        /// Working copy that the bindings edit. It is a separate object from App.UserInfo, so
        /// CheckIfDataIsModified can find differences until a save replaces App.UserInfo with it.
        /// </summary>
        private UserModel userAccountInfo = null;
        public UserModel UserAccountInfo { get => userAccountInfo; set => SetProperty(ref userAccountInfo, value); }
        /// <summary>
        /// Holds only a row of dot glyphs, one per character of the stored password, and never the
        /// password text itself.
        /// </summary>
        private string password = null;
        public string Password { get => password; set => SetProperty(ref password, value); }

        private string _phoneNumber = null;
        public string PhoneNumber { get => _phoneNumber; set => SetProperty(ref _phoneNumber, value); }

        /// <summary>
        /// Index 0 stands for language code "en" and index 1 for "it". OnAppearingVm and
        /// CheckIfDataIsModified pick entries by these positions, so the order set in the
        /// constructor must not change.
        /// </summary>
        private List<string> _appLanguageList = null;
        public List<string> AppLanguageList { get => _appLanguageList; set => SetProperty(ref _appLanguageList, value); }

        private string _appLanguageSelected = null;
        public string AppLanguageSelected { get => _appLanguageSelected; set => SetProperty(ref _appLanguageSelected, value); }

        private string _appVersionString;
        public string AppVersionString { get => _appVersionString; set => SetProperty(ref _appVersionString, value); }

        private string pushToken = null;
        public string PushToken { get => pushToken; set => SetProperty(ref pushToken, value); }

        private bool shouldSave = false;
        public bool ShouldSave { get => shouldSave; set => SetProperty(ref shouldSave, value); }

        private bool canQuit = true;
        public bool CanQuit { get => canQuit; set => SetProperty(ref canQuit, value); }

        /// <summary>
        /// Sets both flags together, so CanQuit is always the negation of ShouldSave. For example,
        /// PendingSave(true) gives ShouldSave true and CanQuit false.
        /// </summary>
        private void PendingSave(bool shouldSaveChanges)
        {
            ShouldSave = shouldSaveChanges;
            CanQuit = !shouldSaveChanges;
        }

        private string phoneChangeLabelText = null;
        public string PhoneChangeLabelText { get => phoneChangeLabelText; set => SetProperty(ref phoneChangeLabelText, value); }


        public ICommand OpenSupportTicketCommand { get; private set; }
        public ICommand LogoutAppCommand { get; private set; }
        public ICommand UserDataChangedCommand { get; private set; }
        public ICommand PasswordChangeCommand { get; private set; }
        public ICommand SaveChangesCommand { get; private set; }
        public ICommand PhoneNumberLabelTapCommand { get; private set; }

        public ICommand ChangePhoneNumberCommand { get; private set; }

        public ICommand AppVersionTappedCommand { get; private set; }
        public ICommand NeosuranceTapCommand { get; private set; }
        public ICommand AppCacheClearCommand { get; private set; }
        /// <summary>
        /// Counts taps on the version label. AppVersionTappedCommand sets it back to 0 when the
        /// push token refresh fires.
        /// </summary>
        private int appVersionTaps = 0;

        public AccountViewModel()
        {
            try
            {
                Title = "Account";
          
                //version
                AppVersionString = VersionTracking.CurrentVersion + " (build " + VersionTracking.CurrentBuild + ")";

                //fill language list
                AppLanguageList = new List<string>();
                // English must stay first and Italiano second, to match the "en" and "it" mapping
                // by index.
                AppLanguageList.Add("English");
                AppLanguageList.Add("Italiano");

                NeosuranceTapCommand = new Command(async () =>
                {
                    // Opens the external page only when the user picks Continue; Cancel closes the
                    // alert and does nothing else.
                    if (await PageServiceVm.DisplayAlert(TranslationResources.LearnMore, TranslationResources.NeosuranceAlertMsg, TranslationResources.Continue, TranslationResources.Cancel))
                    {
                        await BrowserUrlHelpers.OpenExternalBrowser(new Uri(AppDefines.NeosurancePageUrl));
                    }
                });

                OpenSupportTicketCommand = new Command(async () =>
                {
                    await BrowserUrlHelpers.OpenExternalBrowser(new Uri(TranslationResources.SupportTicketUri));
                });


                LogoutAppCommand = new Command(async () =>
                {
                    AppLoading = true;
                    // After the logout call, replaces the main page with a new LoginPage inside a
                    // NavigationPage and then navigates to the root.
                    App.RestCreateService().LogoutApp(true);
                    AppLoading = false;
                    PageServiceVm.AppChangeMainPage(new NavigationPage(new Views.LoginPage()));
                    await PageServiceVm.GoToRootAsync();
                });

                // Runs on each edit of a bound field. The boolean result is dropped here; only the
                // side effects on the flags, the label and the culture matter.
                UserDataChangedCommand = new Command(() =>
                {
                    //change command bar
                    CheckIfDataIsModified();
                });

                SaveChangesCommand = new Command(async () =>
                {
                    await PromptDataModified();
                });

                PhoneNumberLabelTapCommand = new Command(async () =>
                {                 
                    await Task.Delay(1);
                });

                ChangePhoneNumberCommand = new Command(async () =>
                {
                 await PageServiceVm.PushModalAsync(new Views.PhoneNumberVerificationPage());
                });

                PasswordChangeCommand = new Command(async () =>
                {
                    await PageServiceVm.PushModalAsync(new Views.PasswordChangePage());
                });

                AppCacheClearCommand = new Command(() =>
                {
                    try
                    {
                        // Deletes the whole temporary directory recursively and then recreates it
                        // empty. An IO error at either step is swallowed, so the command gives no
                        // feedback.
                        string tempPath = Path.GetTempPath();
                        if (Directory.Exists(tempPath))
                        {
                            Directory.Delete(tempPath, true);
                        }
                        if (!Directory.Exists(tempPath))
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });

                AppVersionTappedCommand = new Command(async () =>
                {
                    appVersionTaps++;
                    // The test is "greater than 3", so the refresh fires on the fourth tap, e.g.
                    // taps 1 to 3 only count and tap 4 resets the counter to 0.
                    if(appVersionTaps > 3)
                    {
                        appVersionTaps = 0;
                        //reset push token
                        SecureStorage.Remove(StorageConstants.LastSentPushTokenKey);
                        await PushNotificationsRegistrationService.PushRegisterUpdate(true);
                        var newToken = SecureStorage.GetAsync(StorageConstants.PushTokenKey).Result;
                        Acr.UserDialogs.UserDialogs.Instance.Alert("apptoken stored: "+ newToken, "Push Token", TranslationResources.Ok);
                    }
                });
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// A pending tapped push whose body parses to non-blank content takes priority: the method
        /// redirects there and returns without loading the account data.
        /// </summary>
        public async Task OnAppearingVm()
        {
            if(App.PushTappedLastContent != null )
            {
                if (App.PushTappedLastContent.Body?.Length > 0 && !string.IsNullOrWhiteSpace(App.PushContentParse(App.PushTappedLastContent.Body)))
                {
                    await App.PushContentExecuteRedirect();
                    return;
                }
            }

            AppLoading = true;

            try
            {
                //get clone of user object
                var uiSerialize = Newtonsoft.Json.JsonConvert.SerializeObject(App.UserInfo);
                UserAccountInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UserModel>(uiSerialize);

                //password dots
                var pass_length = (await SecureStorage.GetAsync(StorageConstants.PasswordKey)).Length;
                Password = "";
                for (int d = 0; d < pass_length; d++)
                {
                    Password += (string)ResourcesHelpers.GetResourceValue("PassDotIcon");
                }

                //set app language
                if(!string.IsNullOrWhiteSpace(UserAccountInfo?.Language))
                {                
                    if (UserAccountInfo.Language == "it")
                    {
                        AppLanguageSelected = AppLanguageList[1];
                    }
                    else
                    {
                        AppLanguageSelected = AppLanguageList[0];
                    }
                }
                else
                {
                    if (AppLanguageService.SetupLanguage(App.UserInfo?.Language) == "it")
                    {
                        AppLanguageSelected = AppLanguageList[1];
                    }
                    else
                    {
                        AppLanguageSelected = AppLanguageList[0];
                    }
                }

                //set account phone number change label
                if (string.IsNullOrWhiteSpace(UserAccountInfo?.PhoneNumber))
                {
                    PhoneChangeLabelText = TranslationResources.ProvideNumber;
                }
                else
                {
                    PhoneChangeLabelText = TranslationResources.ChangeNumber;
                }
            }
            catch (Exception)
            { 
            }

            AppLoading = false;
        }


        /// <summary>
        /// Leaving the tab with unsaved edits shows the same save prompt as the save command.
        /// </summary>
        public async Task OnDisappearingVm()
        {
            //prompt data modified when leaving tab
            await PromptDataModified();
        }

        /// <summary>
        /// Returns true when the name, surname, language or phone number in the copy differs from
        /// App.UserInfo, and sets ShouldSave and CanQuit to match.
        /// </summary>
        private bool CheckIfDataIsModified()
        {
            bool data_is_modified = false;
            bool language_has_modified = false;

            // Writes the picker choice into the copy before comparing, so the language check below
            // sees it. Any selection other than Italiano, including null, becomes "en".
            if (AppLanguageSelected == AppLanguageList[1])
            {
                UserAccountInfo.Language = "it";
            }
            else
            {
                UserAccountInfo.Language = "en";
            }

            try
            {
                // Uses ordinal string comparison, so "Anna" and "anna" count as a change.
                if ((App.UserInfo.Name != UserAccountInfo.Name) || (App.UserInfo.Surname != UserAccountInfo.Surname))
                {
                    data_is_modified = true;
                }
                if ((App.UserInfo.Language != UserAccountInfo.Language))
                {
                    language_has_modified = true;
                    data_is_modified = true;
                }

                //force culture from view models live, since this viewmodel is setted up at very init, so not using inside strings should be localized
                AppLanguageService.SetupLanguage(UserAccountInfo.Language);

                //phone number cleanup only,remove spaces before comparing
                var accountPhoneNumber = UserAccountInfo.PhoneNumber?.Replace(" ", "") ?? "";

                if ((App.UserInfo.PhoneNumber?.Replace(" ", "") ?? "") != accountPhoneNumber)
                {
                    data_is_modified = true;
                }

                if (string.IsNullOrWhiteSpace(UserAccountInfo?.PhoneNumber))
                {
                    PhoneChangeLabelText = TranslationResources.ProvideNumber;
                }
                else
                {
                    PhoneChangeLabelText = TranslationResources.ChangeNumber;
                }
            }
            catch (Exception)
            {
            }

            if (data_is_modified| language_has_modified)
            {
                PendingSave(true);
                return true;
            }
            else
            {
                PendingSave(false);
                return false;
            }
        }


        public async Task PromptDataModified()
        {
            // When nothing differs, the method skips the prompt and only reloads.
            if (CheckIfDataIsModified())
            {
                try
                {
                    // Yes saves. Cancel leaves the edits pending, and the reload below then
                    // discards them.
                    if (await PageServiceVm.DisplayAlert(TranslationResources.SaveData + "?", TranslationResources.AccountDataChanged + "\r\n"+ TranslationResources.SaveDataAnswer+"?", TranslationResources.Yes, TranslationResources.Cancel))
                    {
                        // The pending state set here is checked again after the reload below.
                        var save_status = await SaveChangesAsync();
                        try
                        {
                            if (save_status)
                            {
                                PendingSave(false);
                            }
                            else
                            {
                                PendingSave(true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Always reloads from App.UserInfo afterwards, so a declined or failed save discards
            // the edits on screen; the save bar and the app language then follow the reloaded data.
            await OnAppearingVm();
            CheckIfDataIsModified();
        }

        /// <summary>
        /// Returns true only if the server reply is non-null and its result contains "OK" in any
        /// letter case. A null reply or any other result counts as a failure.
        /// </summary>
        private async Task<bool> SaveChangesAsync()
        {
            bool saveOk = false;

            AppLoading = true;
            IRestService restService = App.RestCreateService();

            //check info changed for logout
            bool dataChangeShouldLogout = false;

            // Applies the new culture before the server call; if the update fails, the reload in
            // PromptDataModified switches it back.
            if (App.UserInfo?.Language != UserAccountInfo?.Language)
            {
                AppLanguageService.SetupLanguage(UserAccountInfo.Language);
            }

            // Sends the whole edited copy, not only the fields that changed.
            var infoUpdateResponse = await restService.UserInfoUpdate(UserAccountInfo);
            if (infoUpdateResponse != null)
            {
                if (infoUpdateResponse.result.ToUpper().Contains("OK"))
                {
                    saveOk = true;

                    // dataChangeShouldLogout is never set to true above, so this branch always runs
                    // and the forced logout below is not reached.
                    if (!dataChangeShouldLogout)
                    {
                        // App.UserInfo now refers to the same object as the copy. The reload that
                        // PromptDataModified runs afterwards makes a fresh copy, so later edits do
                        // not reach App.UserInfo directly.
                        App.UserInfo = UserAccountInfo;
                    }
                    else
                    {
                        //force app logout
                        await PageServiceVm.DisplayAlert(TranslationResources.LanguageChangeTitle, TranslationResources.LanguageChangeShouldLogout, TranslationResources.Ok);
                        restService.LogoutApp(false);
                        Application.Current.Quit();
                        PageServiceVm.AppChangeMainPage(new NavigationPage(new Views.LoginPage()));
                        await PageServiceVm.GoToRootAsync();
                    }
                }
            }
            AppLoading = false;
            if (!saveOk)
            {
                //restore data, as a copy, so the checks of the screen cannot change App.UserInfo
                UserAccountInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UserModel>(Newtonsoft.Json.JsonConvert.SerializeObject(App.UserInfo));
            }
            return saveOk;
        }
    }
}
