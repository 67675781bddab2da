/*
 * Drives the firmware-over-the-air page, made of a carousel of steps, a repeating ping to the
 * tracker and the update request itself. A TimerTaskService built in the constructor calls
 * SendPingMethod until the tracker answers. The first answer stops the timer, adds the second and
 * third carousel steps and moves to step 1. UpdateStartCommand then runs FwUpdateExecutionAsync,
 * which picks the firmware entry matching the tracker's current version, checks it against the
 * hardware version, sends it as a fwUpdate direct method and reports the outcome in a dialog.
 * Until Tracker is set, each ping fails quietly and the next tick retries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using Xamarin.Forms;
using XF.Material.Forms.UI.Dialogs;
using XF.Material.Forms.UI.Dialogs.Configurations;

namespace EvleVia.ViewModels
{
    public class FirmwareUpdateViewModel : BaseViewModel
    {
        /// <summary>
        /// Assigned last in the constructor; the command lambdas built earlier read this field only
        /// when they run, not when they are built.
        /// </summary>
        private readonly TimerTaskService TimerService;
        /// <summary>
        /// Used as both the connection and the response timeout of the PING request, and, plus one,
        /// as the second timer argument (6 for 5).
        /// </summary>
        private readonly int pingConnTimeout = 5;
        /// <summary>
        /// Set for the length of one SendPingMethod call, so a timer tick and the direct call from
        /// OnAppearingVm cannot overlap; the later one returns at once.
        /// </summary>
        private bool PingIsRunning;
        /// <summary>
        /// Guards against a second update request while the first one is still running.
        /// </summary>
        private bool UpdateIsRunning;

        #region ViewModel Properties
        private EvoDeviceModel tracker;
        /// <summary>
        /// Device the page works on: its UID addresses both direct methods, and its hardware and
        /// firmware versions decide which firmware entry is accepted.
        /// </summary>
        public EvoDeviceModel Tracker
        {
            get => tracker;
            set => SetProperty(ref tracker, value);
        }

        bool updateLabelVisible;
        /// <summary>
        /// True whenever the carousel shows step 1, whether set by ItemChangedCommand or by a
        /// successful ping.
        /// </summary>
        public bool UpdateLabelVisible
        {
            get => updateLabelVisible;
            set => SetProperty(ref updateLabelVisible, value);
        }

        private ObservableCollection<CarouselStepsModel> fotaSteps;
        /// <summary>
        /// Starts with one step; SendPingMethod adds the second and third, so positions 1 and 2
        /// exist only after the tracker has answered once.
        /// </summary>
        public ObservableCollection<CarouselStepsModel> FotaSteps
        {
            get => fotaSteps;
            set => SetProperty(ref fotaSteps, value);
        }

        private int currentViewSelected;
        /// <summary>
        /// Carousel position from 0 to 2: 0 waits for the tracker, 1 offers the update, 2 follows a
        /// successful update request.
        /// </summary>
        public int CurrentViewSelectedPosition
        {
            get => currentViewSelected;
            set => SetProperty(ref currentViewSelected, value);
        }
        #endregion

        #region > Commands
        public ICommand UpdateStartCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ItemChangedCommand { get; private set; }
        #endregion

        #region > Constructor
        /// <summary>
        /// FirmwareUpdateViewModel
        /// </summary>
        public FirmwareUpdateViewModel()
        {
            UpdateLabelVisible = false;
            // Runs on each carousel position change. Going back to step 0 restarts the ping timer
            // if it is stopped; with a null TimerService the null bool? never equals false, so
            // nothing starts.
            ItemChangedCommand = new Command(() =>
            {
                UpdateLabelVisible = CurrentViewSelectedPosition == 1;
                if (CurrentViewSelectedPosition == 0 && TimerService?.IsStarted == false)
                {
                    TimerService?.OnStart();
                }
            });

            FotaSteps = new ObservableCollection<CarouselStepsModel>
            {
                new CarouselStepsModel
                {
                    DescriptionText = TranslationResources.FotaStep1,
                    ImagePath = null,
                    AnimationPath = "24748_bike.json",
                }
            };

            // Firing the command again before the previous run finishes does nothing.
            UpdateStartCommand = new Command(async () =>
            {
                if (UpdateIsRunning)
                {
                    return;
                }
                UpdateIsRunning = true;
                try
                {
                    await FwUpdateExecutionAsync();
                }
                finally
                {
                    UpdateIsRunning = false;
                }
            });
            // Stops the ping timer before closing the popup; the close is started without being
            // awaited.
            CancelCommand = new Command(() =>
            {
                TimerService?.SetStopTimer();
                _ = PageServiceVm.PopRgPopupAsync();
            });

            // Passes the ping timeout plus one, 6 here, and -1, and starts the timer at once;
            // OnAppearingVm also sends one ping directly.
            TimerService = new TimerTaskService(SendPingMethod, pingConnTimeout + 1, -1);
            TimerService.OnStart();
        }
        #endregion

        #region > Start/Stop

        public async Task OnAppearingVm()
        {
            // Resumes the timer and pings at once instead of waiting for the next tick.
            TimerService?.OnResume();
            await SendPingMethod();
        }

        public void OnDisappearingVm()
        {
            // Pauses the timer while the page is hidden.
            TimerService?.OnSleep();
        }
        #endregion

        #region Attributes Update
        /// <summary>
        /// Asks the tracker for a direct-method PING. On status 200 it stops the timer and adds
        /// steps 2 and 3 to the carousel, unless they are there already. Any other status, or an
        /// exception, leaves step 0 showing so the next tick can try again.
        /// </summary>
        private async Task SendPingMethod()
        {
            if (PingIsRunning)
            {
                return;
            }
            PingIsRunning = true;
            try
            {
                var restService = App.RestCreateService();
                var response = await restService.DeviceDirectMethodSend(Tracker.UID,
                        new DeviceMethodRequest
                        {
                            Name = "PING",
                            Payload = "",
                            ConnectionTimeout = pingConnTimeout,
                            ResponseTimeout = pingConnTimeout
                        });

                if (response.statusCode == 200) //Device is connected
                {
                    //stops  the ping timer
                    TimerService?.SetStopTimer();

                    //update FOTA Steps
                    // A later success, as when the page shows again, finds the steps there and
                    // only moves to step 1.
                    if (FotaSteps.Count < 2)
                    {
                        FotaSteps.Add(
                            new CarouselStepsModel
                            {
                                DescriptionText = TranslationResources.FotaStep2,
                                ImagePath = null,
                                AnimationPath = "00_update.json",
                            });

                        FotaSteps.Add(
                            new CarouselStepsModel
                            {
                                DescriptionText = TranslationResources.FotaStep3,
                                ImagePath = null,
                                AnimationPath = "00_push_notification.json",
                            });
                    }

                    UpdateLabelVisible = true;
                    await Task.Delay(200);
                    // Position 1 exists only once the steps above are added; the move comes 200 ms
                    // after the label becomes visible.
                    CurrentViewSelectedPosition = 1;
                }
            }
            catch (Exception) { /* Just Ignore */ }
            finally
            {
                PingIsRunning = false;
            }
        }

        private async Task FwUpdateExecutionAsync()
        {
            // Moves to step 1 when the user starts the update from step 0.
            if (CurrentViewSelectedPosition < 1)
            {
                CurrentViewSelectedPosition = 1;
            }

            var restService = App.RestCreateService();
            var fwList = await restService.GetFotaFwsInfo();
            FotaInfoModel bestFwMatch = null;

            // A null or empty firmware list ends the method with no dialog, leaving only the step
            // change above.
            if (fwList != null && fwList.Count > 0)
            {
                try
                {
                    // First throws when no entry has the tracker's current firmware version; the
                    // catch leaves bestFwMatch null, which leads to the wrong-version alert.
                    // Example: firmware "2.1.0" against entries "2.0.0" and "3.0.0" finds no
                    // match.
                    bestFwMatch = fwList.First(f => f.FwVersion == Tracker.DeviceTwinProps.FirmwareVersion);
                }
                catch (Exception) { /* Just Ignore */ }

                try
                {
                    // Compares first characters: hardware starting with '1' or '2' needs firmware
                    // starting with '2', hardware '3' needs firmware '3', and any other hardware
                    // digit keeps the match. Example: hardware "3B" with firmware "2.4" clears it.
                    // An exception here, such as from an empty version string, keeps whatever
                    // match was found.
                    switch (Tracker.HwVersion.ToCharArray()[0])
                    {
                        case '1':
                        case '2':
                            if (Tracker.DeviceTwinProps.FirmwareVersion.ToCharArray()[0] != '2')
                            {
                                bestFwMatch = null;
                            }
                            break;
                        case '3':
                            if (Tracker.DeviceTwinProps.FirmwareVersion.ToCharArray()[0] != '3')
                            {
                                bestFwMatch = null;
                            }
                            break;
                    }
                }
                catch (Exception)  { /* Just Ignore */ }

                // Reached with no matching entry or a hardware mismatch; shows the wrong-version
                // alert after 1.5 s and sends nothing to the tracker.
                if (bestFwMatch == null)
                {
                    var msgError = TranslationResources.FotaUpdateFailWrongVersionDetected;
                    var titleError = $"{TranslationResources.FotaTitle} {TranslationResources.Error}";

                    var warningConfiguration = new MaterialAlertDialogConfiguration
                    {
                        BackgroundColor = Color.White,
                        CornerRadius = 8,
                        ButtonAllCaps = true,
                        ButtonFontFamily = "OpenSansBoldFontFamily",
                        ScrimColor = ((Color)ResourcesHelpers.GetResourceValue("PrimaryColor")).MultiplyAlpha(0.5),
                        TintColor = (Color)ResourcesHelpers.GetResourceValue("PrimaryColor"),
                        Margin = new Thickness(15, 0, 15, 40),
                        MessageFontFamily = "OpenSansRegularFontFamily",
                        MessageTextColor = (Color)ResourcesHelpers.GetResourceValue("TextColor")
                    };
                    await Task.Delay(1500);
                    await MaterialDialog.Instance.AlertAsync(msgError, titleError, TranslationResources.Ok, warningConfiguration);
                    return;
                }

                var alertBackgroundColor = Color.White;
                var alertTextColor = (Color)ResourcesHelpers.GetResourceValue("TextColor");

                var loadingConfiguration = new MaterialLoadingDialogConfiguration
                {
                    BackgroundColor = alertBackgroundColor,
                    CornerRadius = 8,
                    ScrimColor = ((Color)ResourcesHelpers.GetResourceValue("PrimaryColor")).MultiplyAlpha(0.75),
                    TintColor = (Color)ResourcesHelpers.GetResourceValue("PrimaryColor"),
                    Margin = new Thickness(15, 0, 15, 40),
                    MessageFontFamily = "OpenSansRegularFontFamily",
                    MessageTextColor = alertTextColor
                };

                var timeoutMethod = AppDefines.FotaMethodsTimeout;
                BaseApiResponseModel apiResponse = new BaseApiResponseModel();
                // The loading dialog is disposed, and so closed, when the request returns or
                // throws.
                using (await MaterialDialog.Instance.LoadingDialogAsync(TranslationResources.FotaSendingRequest, loadingConfiguration))
                {
                    // Sends the matched firmware entry, serialized to JSON, as the fwUpdate
                    // payload, with AppDefines.FotaMethodsTimeout for both timeouts.
                    apiResponse = await restService.DeviceDirectMethodSend(Tracker.UID,
                        new DeviceMethodRequest
                        {
                            Name = "fwUpdate",
                            Payload = JsonConvert.SerializeObject(bestFwMatch),
                            ConnectionTimeout = timeoutMethod,
                            ResponseTimeout = timeoutMethod
                        });
                }

                var matConfiguration = new MaterialAlertDialogConfiguration
                {
                    BackgroundColor = alertBackgroundColor,
                    CornerRadius = 8,
                    ButtonAllCaps = true,
                    ButtonFontFamily = "OpenSansBoldFontFamily",
                    ScrimColor = ((Color)ResourcesHelpers.GetResourceValue("PrimaryColor")).MultiplyAlpha(0.5),
                    TintColor = (Color)ResourcesHelpers.GetResourceValue("PrimaryColor"),
                    Margin = new Thickness(15, 0, 15, 40),
                    MessageFontFamily = "OpenSansRegularFontFamily",
                    MessageTextColor = alertTextColor
                };

                var alertMsg = "";
                var titleMsg = "";

                // Only status 200 moves the carousel to step 2; 403 and every other status leave
                // it at step 1 with an error title.
                if (apiResponse.statusCode == 200) //Command sent to Device
                {
                    CurrentViewSelectedPosition = 2;
                    alertMsg = TranslationResources.FotaUpdateStarted;
                    titleMsg = $"{TranslationResources.FotaTitle}: {bestFwMatch.FwVersion}";
                }
                else if (apiResponse.statusCode == 403) // Battery out of allowed range
                {
                    CurrentViewSelectedPosition = 1;
                    alertMsg = TranslationResources.FotaUpdateFailLowBattery;
                    titleMsg = $"{TranslationResources.FotaTitle} {TranslationResources.Error}";
                }
                else  //Device No Response
                {
                    CurrentViewSelectedPosition = 1;
                    alertMsg = TranslationResources.FotaUpdateFailNoResponse;
                    titleMsg = $"{TranslationResources.FotaTitle} {TranslationResources.Error}";
                }
                // The result alert appears 1.5 s after the loading dialog closes.
                await Task.Delay(1500);
                await MaterialDialog.Instance.AlertAsync(alertMsg, titleMsg, TranslationResources.Ok, matConfiguration);
            }
        }
        #endregion
    }
}
