/*
 * Drives a tracker self-test report screen that opens a popup to run the test and keeps the
 * tracker's data fresh while the screen is visible. OnAppearingVm refreshes the app-wide tracker
 * list, starts a repeating timer and does one immediate refresh. Each refresh fetches device info,
 * the last test, telemetries and twin properties, then replaces Tracker and the title.
 * OnDisappearingVm sets StopTimer, which ends the timer and makes later refreshes return early.
 * Tracker must be assigned before the screen appears.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.Views.Selftest;
using Xamarin.Forms;

namespace EvleVia.ViewModels.Selftest
{
    public class SelftestVm : BaseViewModel
    {
        /// <summary>
        /// Read by the timer callback and by DeviceRefreshData. Once it is true, refreshes return
        /// at once and the callback returns false, which ends the timer.
        /// </summary>
        private bool StopTimer = false;

        private string testTitle;
        public string TestTitle
        {
            get { return testTitle; }
            set { SetProperty(ref testTitle, value); }
        }

        private EvoDeviceModel tracker;
        public EvoDeviceModel Tracker
        {
            get { return tracker; }
            set { SetProperty(ref tracker, value); }
        }

        private ObservableCollection<CarouselStepsModel> collectionSteps;
        public ObservableCollection<CarouselStepsModel> CollectionSteps
        {
            get { return collectionSteps; }
            set { SetProperty(ref collectionSteps, value); }
        }

        private int currentViewSelected;
        public int CurrentViewSelectedPosition
        {
            get { return currentViewSelected; }
            set { SetProperty(ref currentViewSelected, value); }
        }

        private bool startLabelVisible;
        public bool StartLabelVisible
        {
            get { return startLabelVisible; }
            set { SetProperty(ref startLabelVisible, value); }
        }

        public Command CancelCommand { get; private set; }
        public Command StartTestCommand { get; private set; }
        public Command ItemChangedCommand { get; private set; }

        public SelftestVm()
        {
            CancelCommand = new Command(() =>
            {
                PageServiceVm.PopRgPopupAsync();
            });


            StartTestCommand = new Command(async () =>
            {
                // The execution page receives the Tracker instance that is current at the time of
                // the tap.
                var page = new SelftestExecutionPage(Tracker);
                await PageServiceVm.PushRgPopupAsync(page);
            });
        }

        private void PrintResults()
        {

        }

        private void PrintLastTest()
        {

        }

        public async Task OnAppearingVm()
        {
            // Set from the cached tracker first, so the heading is right before any network call
            // finishes.
            TestTitle = Tracker?.LastTest?.TestInProgress == true
                ? TranslationResources.SelftestReportInProgressTitle
                : TranslationResources.SelftestReportTitle;

            // - Refresh tracker's list; when it fails, the report still refreshes below.
            try
            {
                App.TrackersList = await App.RestCreateService().DeviceListGet(1000, 1);
            }
            catch (Exception)
            {
                // - Continue.
            }

            TestTitle = Tracker?.LastTest?.TestInProgress == true
                ? TranslationResources.SelftestReportInProgressTitle
                : TranslationResources.SelftestReportTitle;

            try
            {
                // Returning false from the callback ends the timer, so it repeats every
                // AppDefines.LastTestTimerSpan seconds only while StopTimer is false. The refresh
                // it starts is not awaited, so a tick does not wait for the previous refresh to
                // finish.
                Device.StartTimer(TimeSpan.FromSeconds(AppDefines.LastTestTimerSpan), () =>
                {
                    if (StopTimer == false)
                    {
                        try
                        {
                            DeviceRefreshData();
                        }
                        catch (Exception)
                        {
                            // Continue.
                        }
                    }
                    return StopTimer == false;
                });
            }
            catch (Exception)
            {
                // - Continue.
            }
            // Refreshes at once instead of waiting for the first timer tick.
            await DeviceRefreshData();
        }
        public void OnDisappearingVm()
        {
            StopTimer = true;
        }


        private async Task DeviceRefreshData()
        {
            // A refresh started after OnDisappearingVm does nothing.
            if (StopTimer)
                return;

            // The fetch runs inside a main-thread invocation, so AppLoading and the bound
            // properties change on the UI thread. The finally block clears AppLoading even when a
            // request throws.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                AppLoading = true;
                try
                {
                    IRestService restApiService = new RestApiEvo();
                    var fetchedTracker = await restApiService.DeviceInfoGet(Tracker.UID);
                    // A null result or a blank UID skips the update and leaves the previous
                    // Tracker and title in place.
                    if (fetchedTracker != null && !string.IsNullOrWhiteSpace(fetchedTracker.UID))
                    {
                        // The telemetry timeframe is 1, or 3 when the device reports an alarm.
                        int timeframeSeconds = 1;
                        // IsAlarm is nullable; a null value counts as no alarm.
                        if (fetchedTracker.IsAlarm == true)
                            timeframeSeconds = 3;

                        // The follow-up requests run one after another on the fetched UID. Their
                        // results are attached to the fetched model before
                        // DataParsingAndConversion processes it.
                        fetchedTracker.LastTest = await restApiService.SelfTestRead(fetchedTracker.UID);
                        fetchedTracker.Telemetries = await restApiService.DeviceLastTelemetriesGet(fetchedTracker.UID, timeframeSeconds);
                        fetchedTracker.DeviceTwinProps = await restApiService.DeviceTwinGet(fetchedTracker.UID);
                        fetchedTracker.DataParsingAndConversion();

                        // - Deep copy device info
                        Tracker = JsonConvert.DeserializeObject<EvoDeviceModel>(JsonConvert.SerializeObject(fetchedTracker));
                        TestTitle = Tracker?.LastTest?.TestInProgress == true
                            ? TranslationResources.SelftestReportInProgressTitle
                            : TranslationResources.SelftestReportTitle;
                    }
                }
                catch (Exception)
                {
                    // - Continue
                }
                finally
                {
                    AppLoading = false;
                }
            });
        }
    }

}
