/*
 * Backs a modal page that pairs a tracker by its UID. The entry is upper-cased as it changes, OK
 * sends the pair request, and Cancel closes the modal. A non-empty reply without "ERROR" or
 * "INVALID DEVICE" counts as success: the device is set disarmed, App.TrackersList is refreshed
 * and the modal closes. Otherwise the reply is mapped to an error text, the shared server error
 * alerts are tried, and a raw error alert is shown as a fallback.
 */
using System;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.Services;
using Xamarin.Forms;

namespace EvleVia.ViewModels
{
    public class AddDeviceViewModel : BaseViewModel
    {
        private string uid = null;
        public string UID { get => uid; set => SetProperty(ref uid, value); }

        public ICommand CancelCommand { get; private set; }
        public ICommand OkCommand { get; private set; }
        public ICommand UidEntryChangedCommand { get; private set; }


        public AddDeviceViewModel()
        {
            Title = "Add new Tracker";

            CancelCommand = new Command(async () =>
            {
                await PageServiceVm.PopModalAsync();
            });

            OkCommand = new Command(async () =>
            {
                await PairDeviceAsync(); //change page
            });


            UidEntryChangedCommand = new Command(() =>
            {
                if (!string.IsNullOrWhiteSpace(UID))
                {
                    // Upper-cases with the invariant culture on each change, e.g. "ab12f" becomes
                    // "AB12F".
                    UID = UID.ToUpperInvariant();
                }
            });
        }

        private async System.Threading.Tasks.Task PairDeviceAsync()
        {
            // A blank UID returns at once, with no request and no alert.
            if (string.IsNullOrWhiteSpace(UID))
                return;

            AppLoading = true;
            bool success = false;
            Models.StringMessageRequest res = null;
            IRestService restService = App.RestCreateService();

            try
            {
                res = await restService.DevicePair(UID, AppLanguageService.GetCurrentLanguage());
                AppLoading = false;

                if (res != null)
                {
                    // Null Content and error become empty strings, so the checks below and the
                    // error text in the failure branch work on non-null values.
                    if (res.Content == null)
                        res.Content = string.Empty;
                    if (res.error == null)
                        res.error = string.Empty;

                    if (res.Content.Length > 0)
                    {
                        // The check ignores case, e.g. "Paired" succeeds while "invalid device"
                        // fails. An empty Content always counts as failure.
                        success = !res.Content.ToUpper().Contains("ERROR") && !res.Content.ToUpper().Contains("INVALID DEVICE");
                    }

                    if (success)
                    {
                        // A newly paired device is set disarmed; the result of this call is not
                        // checked.
                        await restService.DeviceAlarmArmedSet(UID, false);
                    }
                }
            }
            catch (Exception)
            {
                AppLoading = false;
            }


            if (success)
            {
                
                await PageServiceVm.DisplayAlert(TranslationResources.Success + "!" , TranslationResources.PairingOkMessage, TranslationResources.Continue);
                AppLoading = true;
                //update device list
                try
                {
                    App.TrackersList = await restService.DeviceListGet(1000, 1);
                }
                catch (Exception)
                {
                    // The list page reloads the list when it shows again.
                }
                AppLoading = false;
                // The modal is closed on the main thread.
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await PageServiceVm.PopModalAsync();
                });

            }
            else
            {
                string errMsg = "";
                if (res != null)
                {
                    // "ERROR" is tested first, so a reply that contains both texts maps to
                    // "INVALID DEVICE". Status 400 is checked only when neither text appears.
                    if (res.Content.ToUpper().Contains("ERROR"))
                    {
                        errMsg = "INVALID DEVICE";
                    }
                    else if (res.Content.ToUpper().Contains("INVALID DEVICE"))
                    {
                        errMsg = "INVALID DEVICE - (Preaccoppiare)";
                    }
                    else if (res.statusCode == 400)
                    {
                        /* BAD REQUEST */
                        errMsg = "INVALID DEVICE";
                    }
                    else
                    {
                        errMsg = res.error;
                    }
                }

                // If the shared helper recognizes the text and shows its own alert, the method
                // stops here. Otherwise it shows the raw result and error, which are empty when
                // there was no reply.
                if (await ServerCommonErrorsAlerts.DisplayCommonErrorAlert(errMsg, "", ""))
                {
                    return;
                }

                await PageServiceVm.DisplayAlert(TranslationResources.Error + "!", "[Error] > result:" + res?.result + "\r\nerror:" + res?.error, TranslationResources.Ok);
            }
        }
    }
}
