/*
 * Lets the user change, verify or remove the phone number on the shared App.UserInfo profile from
 * a modal page. The constructor builds the prefix picker from AppDefines.PhonePrefixesAvailable,
 * sorted by value, and splits the stored number into a prefix and a local part. OkCommand removes
 * the number when the local part is blank. Otherwise it saves the combined number with
 * UserInfoUpdate, registers it, asks for the SMS code in a dialog and verifies it. Both paths
 * change App.UserInfo before the server call and put the old number back when the update fails.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading.Tasks;
using Xamarin.Forms;

using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Services;
using EvleVia.Resources;

using XF.Material.Forms.UI.Dialogs;
using XF.Material.Forms.UI.Dialogs.Configurations;

namespace EvleVia.ViewModels
{
    public class PhoneNumberVerificationViewModel : BaseViewModel
    {
        /// <summary>
        /// Picker entries, each built as key + " (" + value + ")" in value order.
        /// PromptPhoneVerification rebuilds the same format to find the chosen entry, so the two
        /// places must stay in step.
        /// </summary>
        List<string> _phonePrefixList;
        public List<string> PhonePrefixList
        {
            get => _phonePrefixList;
            set => SetProperty(ref _phonePrefixList, value);
        }

        /// <summary>
        /// Holds one of the PhonePrefixList strings, not a bare prefix.
        /// </summary>
        string _phonePrefixSelected;
        public string PhonePrefixSelected
        {
            get => _phonePrefixSelected;
            set => SetProperty(ref _phonePrefixSelected, value);
        }

        /// <summary>
        /// Bare prefix key without the plus sign, for example "39".
        /// </summary>
        string phonePrefix;
        public string PhonePrefix
        {
            get { return phonePrefix; }
            set { SetProperty(ref phonePrefix, value); }
        }

        /// <summary>
        /// Local part of the number with spaces removed; a blank value means the number is to be
        /// removed.
        /// </summary>
        string _phoneNoPrefix;
        public string PhoneNoPrefix
        {
            get => _phoneNoPrefix;
            set => SetProperty(ref _phoneNoPrefix, value);
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand OkCommand { get; private set; }
        public ICommand RemovePhoneTappedCommand { get; private set; }

        public PhoneNumberVerificationViewModel()
        {
            string phoneNumberFromServer = App.UserInfo.PhoneNumber;

            PhonePrefixList = new List<string>();
            var orderedList = AppDefines.PhonePrefixesAvailable.ToList();
            // Sorted by the prefix value text in the current culture, so the list order follows
            // that text rather than the numeric key.
            orderedList.Sort((pair1, pair2) => string.Compare(pair1.Value, pair2.Value, StringComparison.CurrentCulture));

            foreach (var prefixEntry in orderedList)
            {
                var desc = prefixEntry.Key + " (" + prefixEntry.Value + ")";
                PhonePrefixList.Add(desc);

                if (!string.IsNullOrWhiteSpace(phoneNumberFromServer))
                {
                    // Example: a stored "+39 333 1234567" matches key "39", giving the entry "39
                    // (value)", PhonePrefix "39" and PhoneNoPrefix "3331234567". The loop does not
                    // stop on a match, so when more than one key fits the start of the number, the
                    // last one in sorted order is kept.
                    if (phoneNumberFromServer.StartsWith("+" + prefixEntry.Key, StringComparison.InvariantCulture))
                    {
                        PhonePrefixSelected = desc;
                        PhonePrefix = prefixEntry.Key ?? "";
                        PhoneNoPrefix = phoneNumberFromServer.Substring(("+" + prefixEntry.Key).Length).Replace(" ", "");
                    }
                }
            }

            // With no stored number, or no matching key, key "39" is preselected. First throws
            // InvalidOperationException if that key is not in AppDefines.PhonePrefixesAvailable.
            // PhoneNoPrefix stays null in this case.
            if (string.IsNullOrWhiteSpace(PhonePrefix))
            {
                var first = orderedList.First(p => p.Key == "39");
                PhonePrefix = first.Key;
                PhonePrefixSelected = first.Key + " (" + first.Value + ")";
            }


            CancelCommand = new Command(async () =>
            {
                await PageServiceVm.PopModalAsync();
            });
            OkCommand = new Command(async () =>
            {
                await PromptPhoneVerification();
            });
            RemovePhoneTappedCommand = new Command(async () =>
            {
                await RemovePhoneTappedAsync();
            });
        }

        /// <summary>
        /// The blank string " " is sent as the number to clear it on the server. The old value is
        /// restored locally if the reply lacks "OK" or the request fails.
        /// </summary>
        public async Task RemovePhoneTappedAsync()
        {
            AppLoading = true;

            string oldPhone = App.UserInfo.PhoneNumber;
            // The profile is changed in place and sent whole, so UserInfoUpdate carries the blank
            // number along with the other fields.
            App.UserInfo.PhoneNumber = " ";
            BaseApiResponseModel response = null;
            try
            {
                response = await App.RestCreateService().UserInfoUpdate(App.UserInfo);
            }
            catch (Exception ex)
            {
                // A failed request leaves response null, which the check below treats as a
                // failure.
                AppCenterHelpers.TrackError(ex);
            }

            AppLoading = false;

            // Any reply containing "OK" in any letter case counts as success; no reply or no result
            // is a failure.
            if (response?.result?.ToUpper().Contains("OK") == true)
            {
                await PageServiceVm.PopModalAsync();
            }
            else
            {
                App.UserInfo.PhoneNumber = oldPhone;
                await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.PhoneNumberRemoveError, TranslationResources.Retry);
            }
        }

        /// <summary>
        /// Runs save, register and verify in that order. The page stays open only when the save
        /// fails; once the number is saved, the page closes whatever the verification outcome.
        /// </summary>
        public async Task PromptPhoneVerification()
        {
            AppLoading = true;

            // An empty local part turns OK into a removal. RemovePhoneTappedAsync clears
            // AppLoading itself and closes the page on success.
            if (string.IsNullOrWhiteSpace(PhoneNoPrefix) || (PhoneNoPrefix.Length == 0))
            {
                await RemovePhoneTappedAsync();
                return;
            }

            var orderedList = AppDefines.PhonePrefixesAvailable.ToList();
            orderedList.Sort((pair1, pair2) => string.Compare(pair1.Value, pair2.Value, StringComparison.CurrentCulture));

            // Maps the picker text back to its key; throws InvalidOperationException if
            // PhonePrefixSelected matches no entry.
            var first = orderedList.First(p => PhonePrefixSelected == p.Key + " (" + p.Value + ")");
            PhonePrefix = first.Key;

            // Example: prefix "39" and local part "333 1234" give "+393331234".
            string newPhoneNumber = ("+" + PhonePrefix + PhoneNoPrefix).Replace(" ", "");

            string cloudNumber = string.Empty;
            if (!string.IsNullOrWhiteSpace(App.UserInfo.PhoneNumber))
            {
                // Kept as the fallback value, already stripped of spaces.
                cloudNumber = App.UserInfo.PhoneNumber.Replace(" ", "");
            }

            // The profile is changed before the update is sent. On failure it falls back to the
            // spaced-stripped cloud number, or to empty if there was none, and the page stays
            // open with an alert.
            App.UserInfo.PhoneNumber = newPhoneNumber;

            IRestService restApi = App.RestCreateService();
            BaseApiResponseModel response = null;
            try
            {
                response = await restApi.UserInfoUpdate(App.UserInfo);
            }
            catch (Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }

            // True for a null response, a null result, or a result without "OK" in any letter
            // case.
            if (response?.result?.ToUpper().Contains("OK") != true)
            {
                App.UserInfo.PhoneNumber = cloudNumber;
                AppLoading = false;
                await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Retry);
                return;
            }
            else
            {
                try
                {
                    // Asks the server to send the SMS code in the current app language; the
                    // returned value is not checked.
                    await restApi.PhoneNumberRegister(AppLanguageService.GetCurrentLanguage());

                    // A dismissed or empty dialog skips verification and goes straight to closing
                    // the page.
                    string verificationCode = await PromptSmsVerifyCode();

                    if (!string.IsNullOrEmpty(verificationCode))
                    {
                        var verifyResponse = await restApi.PhoneNumberVerify(verificationCode);
                        // A null verifyResponse or result throws here and lands in the catch
                        // below.
                        if (verifyResponse.result.ToUpper().Contains("OK"))
                        {
                            await PageServiceVm.DisplayAlert(TranslationResources.Success, TranslationResources.PhoneVerificationOK, TranslationResources.Ok);
                        }
                        else
                        {
                            await PageServiceVm.DisplayAlert(TranslationResources.Error, TranslationResources.PhoneVerificationError, TranslationResources.Ok);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The number is saved; only its SMS verification could not run.
                    AppCenterHelpers.TrackError(ex);
                    await PageServiceVm.DisplayAlert(TranslationResources.ServerError, TranslationResources.ServerErr_ERROR, TranslationResources.Ok);
                }
            }

            // Reached after every outcome of registration and verification, so the page closes
            // once the number is saved.
            AppLoading = false;
            await PageServiceVm.PopModalAsync();
        }

        /// <summary>
        /// Shows a numeric Material input dialog limited to four characters and returns its text.
        /// The caller treats a null or empty value as a cancel.
        /// </summary>
        private async Task<string> PromptSmsVerifyCode()
        {
            Color CustomCardBgColor = Color.White;
            Color CustomTextColor = (Color)ResourcesHelpers.GetResourceValue("TextColor");
           
            MaterialInputDialogConfiguration configurationInput = new MaterialInputDialogConfiguration
            {
                InputMaxLength = 4,
                BackgroundColor = CustomCardBgColor,
                CornerRadius = 8,
                ButtonAllCaps = true,
                ButtonFontFamily = "OpenSansBoldFontFamily",

                InputType = XF.Material.Forms.UI.MaterialTextFieldInputType.Numeric,

                TintColor = CustomTextColor,

                InputPlaceholderFontFamily = "OpenSansRegularFontFamily",
                InputTextFontFamily = "OpenSansBoldFontFamily",

                InputPlaceholderColor = CustomTextColor,
                InputTextColor = CustomTextColor,

                Margin = new Thickness(15, 0, 15, 40),

                MessageFontFamily = "OpenSansRegularFontFamily",
                MessageTextColor = CustomTextColor,
            };

            var result = await MaterialDialog.Instance.InputAsync(
                TranslationResources.PhoneSmsVerificationTitle, 
                TranslationResources.PhoneSmsVerification, 
                configuration: configurationInput, 
                inputPlaceholder: TranslationResources.PhoneSmsVerificationInputPlaceholder, 
                confirmingText: TranslationResources.Verify, 
                dismissiveText: TranslationResources.Cancel);

            // Waits half a second after the dialog closes before handing the code back.
            await Task.Delay(500);
            return result;
        }
    }
}
