/*
 * Backs a confirmation popup that puts a tracker into transport mode by sending a device twin
 * patch, while a timed progress bar runs. OK sends the request and animates ProgressValue at the
 * same time. It then stores in TransportEnabled whether the server answered 200 and closes the
 * popup through RefPage. The caller must set RefPage and Tracker before OK runs.
 */
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using EvleVia.Models;
using EvleVia.Services;
using Xamarin.Forms;

namespace EvleVia.ViewModels.Popups
{
    public class TransportModeViewModel : BaseViewModel
    {
        private EvoDeviceModel tracker;
        public EvoDeviceModel Tracker
        {
            get { return tracker; }
            set { SetProperty(ref tracker, value); }
        }

        private Page refPage;
        public Page RefPage
        {
            get { return refPage; }
            set { SetProperty(ref refPage, value); }
        }

        // Model
        public bool TransportEnabled;


        // - Command
        public Command CancelCommand { get; private set; }
        public Command OkCommand { get; private set; }

        private double progressValue;
        public double ProgressValue
        {
            get { return progressValue; }
            // Each progress change also rewrites the label as a truncated whole percent, so 0.5
            // gives "50 %".
            set { SetProperty(ref progressValue, value); ProgressText = $"{(int)(progressValue*100)} %"; }
        }

        private string progressText;
        public string ProgressText
        {
            get { return progressText; }
            set { SetProperty(ref progressText, value); }
        }

        double ProgressMax = 100.0;

        public TransportModeViewModel()
        {
            CancelCommand = new Command(async () => await PopPageAsync());
            OkCommand = new Command(async () => await OkCommandAsync());
        }

        private async Task PopPageAsync()
        {
            await RefPage?.Navigation.PopPopupAsync();
        }

        private async Task OkCommandAsync()
        {

            var deviceTwinPatch = new DeviceTwinPatch() { SetTransportMode = true, TransportMode = 1};
            var restTask = App.RestCreateService().DeviceTwinSet(tracker.UID, deviceTwinPatch);
            // Waiting on both tasks keeps the popup open for at least the full animation when the
            // request is quick, and longer when it is slow. An exception from the request
            // propagates from here, and the popup is not closed.
            await Task.WhenAll(restTask, ProgressBarIncrease());
            var result = await restTask;

            // Only an exact 200 status counts as success, and any other code leaves
            // TransportEnabled false.
            TransportEnabled = result.statusCode == 200;
            await PopPageAsync();
        }

        private async Task<bool> ProgressBarIncrease()
        {
            // Steps from 0 by 0.05 with a 150 ms pause per step, so the bar fills in roughly 20
            // steps over about 3 seconds, and the last value shown is about 0.95.
            double progress = 0;
            while (progress < 1.0)
            {
                ProgressValue = progress;
                await Task.Delay(150);
                if(ProgressValue >= ProgressMax)
                {
                    return true;
                }
                progress += 0.05;
            }
            return false;
        }
    }
}
