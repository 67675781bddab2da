/*
 * Drives a device self-test for Tracker, shown as a carousel of steps. On appearing, or when the
 * carousel item changes while the first item shows, it pings the device on a repeating timer until
 * a status 200 reply. That reply swaps the first step for the second and shows the start label.
 * StartTestCommand then adds the third step, moves the carousel and asks the server to start the
 * test, appending a fourth step when an id comes back. The two flags are shared by the timer, the
 * ping method and CancelVm.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

using EvleVia.Resources;
using EvleVia.Models;
using EvleVia.Services;
using EvleVia.Helpers;

using Xamarin.Forms;

namespace EvleVia.ViewModels.Selftest
{
    public class SelfTestExecutionVm : BaseViewModel
    {
        /// <summary>
        /// PingTimerShouldRun keeps at most one timer running and stops it. PingResponseArrived
        /// stays true for the life of the view model, so pings never restart after a reply.
        /// </summary>
        bool PingTimerShouldRun = false;
        bool PingResponseArrived = false;

        private bool testStarted;
        public bool TestStarted
        {
            get { return testStarted; }
            set
            {
                SetProperty(ref testStarted, value);
            }
        }

        private EvoDeviceModel tracker;
        public EvoDeviceModel Tracker
        {
            get { return tracker; }
            set
            {
                SetProperty(ref tracker, value);
            }
        }

        private ObservableCollection<CarouselStepsModel> collectionSteps;
        public ObservableCollection<CarouselStepsModel> CollectionSteps 
        {
            get { return collectionSteps; }
            set
            {
                SetProperty(ref collectionSteps, value);
            }
        }

        /// <summary>
        /// Carousel index; 0 is the only position at which pings are started.
        /// </summary>
        private int currentViewSelected;
        public int CurrentViewSelectedPosition
        {
            get { return currentViewSelected; }
            set
            {
                SetProperty(ref currentViewSelected, value);
            }
        }

        private bool startLabelVisible;
        public bool StartLabelVisible
        {
            get { return startLabelVisible; }
            set
            {
                SetProperty(ref startLabelVisible, value);
            }
        }

        public Command CancelCommand { get; private set; }
        public Command StartTestCommand { get; private set; }
        public Command ItemChangedCommand { get; private set; }

        public SelfTestExecutionVm()
        {
            ItemChangedCommand = new Command(() =>
            {
                PingTimerCheckStart();
            });
            
            CancelCommand = new Command(async () =>
            {
                await CancelVm();
            });

            // Starts with a single step that the first ping reply replaces; later steps are
            // appended at indexes 1 and 2.
            CollectionSteps = new ObservableCollection<CarouselStepsModel>()
            {
                new CarouselStepsModel
                {
                    DescriptionText = TranslationResources.AutotestStep1,
                    ImagePath = null,
                    AnimationPath = "24748_bike.json",
                }
            };

            StartTestCommand = new Command(async () =>
            {
                await StartTestAsync();
            });
        }

        public async Task OnAppearingVm()
        {
            await PingTimerCheckStart();
        }

        /// <summary>
        /// Cancella test qui
        /// </summary>
        /// <returns></returns>
        public async Task CancelVm(bool shouldPopModal = true)
        {
            // Clearing the flag makes the timer's next callback return false, which ends the
            // timer, and keeps any queued ping from being sent.
            PingTimerShouldRun = false;
            
            if (shouldPopModal)
            {
                await PageServiceVm.PopRgPopupAsync();
            }
        }

        async Task PingTimerCheckStart()
        {
            // Example: with the carousel at 0, no reply yet and no timer running, a timer starts
            // and one ping goes out right away. A second call while the timer runs returns at
            // once.
            if (CurrentViewSelectedPosition == 0 && !PingResponseArrived)
            {
                if (PingTimerShouldRun)
                {
                    return;
                }
                PingTimerShouldRun = true;
                // The timer ticks every DirectMethodsTimeout seconds and sends pings on the main
                // thread, which owns the bound steps. It keeps going while the return value is true.
                Device.StartTimer(TimeSpan.FromSeconds(AppDefines.DirectMethodsTimeout), () =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (PingTimerShouldRun)
                        {
                            await SendPingMethod();
                        }
                    });
                    return PingTimerShouldRun;
                });
                // The first ping goes out now rather than after a full timer interval.
                await SendPingMethod();
            }

            return;
        }

        async Task SendPingMethod()
        {
            // Only status 200 counts as a reply, and any other status is retried on the next tick.
            // Because pings from the timer and the direct call can overlap, this code can run more
            // than once; its changes to the steps all run on the main thread.
            var result = await App.RestCreateService().PingDirectMethod(Tracker.UID);

            // Any other status code leaves both flags as they are, so the timer keeps pinging.
            if (result.statusCode == 200)
            {
                PingTimerShouldRun = false;
                PingResponseArrived = true;

                // The count check keeps a late 200 reply from clearing the steps once the carousel
                // holds two or more.
                if (CollectionSteps != null && CollectionSteps.Count < 2)
                {
                    CollectionSteps.Clear();

                    CollectionSteps.Add(new CarouselStepsModel
                    {
                        DescriptionText = TranslationResources.AutotestStep2,
                        SvgPath = "resource://EvleVia.Resources.stop_sign_light_red.svg",
                        AnimationPath = null
                    });

                    StartLabelVisible = true;
                    
                    // Short pause before moving the carousel back to the first item.
                    await Task.Delay(200);
                    CurrentViewSelectedPosition = 0;
                }
            }

            return;
        }

        async Task StartTestAsync()
        {
            // With fewer than two steps, the third step is added. On a repeat press after a failed
            // start it is already there and is not added again.
            if (CollectionSteps != null && CollectionSteps.Count < 2)
            {
                CollectionSteps.Add(new CarouselStepsModel
                {
                    DescriptionText = TranslationResources.AutotestStep3,
                    ImagePath = null,
                    AnimationPath = "00_update.json"
                });
            }

            await Task.Delay(200);
            CurrentViewSelectedPosition = 1;

            StartLabelVisible = false;

            try
            {
                IRestService restApi = App.RestCreateService();
                
                // Fixed values sent with every start request: a battery level threshold of 300 and
                // a 30 second test timeout.
                int batLevelThreshold = 300;
                int timeoutTestSecs = 30;

                var serverResponse = await restApi.SelfTestStart(Tracker.UID, batLevelThreshold, timeoutTestSecs);
                // An IdTest of zero or less means no test was started; the label comes back so the
                // user can press start again.
                if (serverResponse.IdTest <= 0)
                {
                    await PageServiceVm.DisplayAlert(TranslationResources.Warning, TranslationResources.AutotestErrorMessage, TranslationResources.Ok);
                    StartLabelVisible = true;
                    return;
                }

                // Appended after the third step, so it becomes the item at index 2 that the
                // carousel moves to.
                CollectionSteps.Add(new CarouselStepsModel
                {
                    DescriptionText = TranslationResources.AutotestStep4,
                    ImagePath = null,
                    AnimationPath = "00_push_notification.json"
                });

                await Task.Delay(500);
                CurrentViewSelectedPosition = 2;
            }
            catch (Exception)
            {
                // Any failure, including one in the service call, only brings the start label
                // back, with no alert.
                StartLabelVisible = true;
            }
        }
    }
}
