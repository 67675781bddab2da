/*
 * Backs a popup that tells the user whether their phone number still needs verifying and lets them
 * dismiss it or go verify it. The constructor picks the alert text once from App.UserInfo, so that
 * must be set before the view model is created. The view binds the commands, and both OK and
 * Cancel close the popup through RefPage, which the owning page must assign before either command
 * runs. NoMoreAskChoosen is a toggle the view can bind to, and OK clears it.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using EvleVia.Resources;
using EvleVia.Views;
using Xamarin.Forms;

namespace EvleVia.ViewModels.Popups
{
    public class PhoneVerificationAlertPopupVM : BaseViewModel
    {
        // - Reference
        private Page refPage;
        public Page RefPage
        {
            get { return refPage; }
            set { SetProperty(ref refPage, value); }
        }

        // Models
        private string alertMessage;
        public string AlertMessage
        {
            get { return alertMessage; }
            set { SetProperty(ref alertMessage, value); }
        }

        // - Commands
        public Command CancelCommand { get; private set; }
        public Command OkCommand { get; private set; }
        public Command NoMoreAskChangeCommand { get; private set; }


        public bool noMoreAskChoosen;
        public bool NoMoreAskChoosen
        {
            get { return noMoreAskChoosen; }
            set { SetProperty(ref noMoreAskChoosen, value); }
        }


        // - Constructor

        public PhoneVerificationAlertPopupVM()
        {
            CancelCommand = new Command(async () =>  await CancelCommandAsync());
            OkCommand = new Command(async () => await OkCommandAsync());
            NoMoreAskChangeCommand = new Command(() =>
            {
                NoMoreAskChoosen = !NoMoreAskChoosen;
            });

            AlertMessage = TranslationResources.CheckPhoneNumberMissingAlertText;
            // The missing-number text stays unless the number is non-blank and longer than three
            // characters, so "+49" (3 chars) keeps the missing text and "+4912" switches to the
            // verified text.
            if (!string.IsNullOrWhiteSpace(App.UserInfo.PhoneNumber))
            {
                if(App.UserInfo.PhoneNumber.Length > 3)
                {
                    AlertMessage = TranslationResources.CheckPhoneNumberVerifiedAlertText;
                }
            }
        }

        private async Task PopPageAsync()
        {
            await RefPage?.Navigation.PopPopupAsync();
        }

        private async Task CancelCommandAsync()
        {
            await PopPageAsync();
        }

        private async Task OkCommandAsync()
        {
            NoMoreAskChoosen = false;
            // The verification page is pushed as a modal before the popup is removed, so the popup
            // closes only after the push completes.
            await PageServiceVm.PushModalAsync(new PhoneNumberVerificationPage());
            await RefPage?.Navigation.PopPopupAsync();
        }
    }

   

}
