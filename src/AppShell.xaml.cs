/*
 * Enables the shell's tabs once the app has a logged-in user with an API token, chooses an
 * initially selected tracker (preferring one in an alarm state) and shows a phone-verification
 * popup once. The constructor starts ShellTabsEnableCheck without awaiting it, and that loop polls
 * the shared App state every 10 ms until a non-empty tracker list appears. Because runOnce is
 * static, the popup check runs only on the first pass of the first AppShell instance.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using EvleVia.Helpers;
using EvleVia.Services;
using EvleVia.ViewModels;
using EvleVia.Views.Popups;
using EvleVia.Views.Selftest;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EvleVia
{
    public partial class AppShell : Shell
    {
        #region Tabs Property
        /// <summary>
        /// Turns true only after the polling loop has seen at least one tracker.
        /// </summary>
        public bool MapTabIsEnabled => this.MapTab.IsEnabled;
        #endregion

        /// <summary>
        /// Keeps the loop running; cleared once trackers are seen, which ends polling and stops any
        /// further tracker selection.
        /// </summary>
        private bool shellShouldCheckTabs = true;
        public AppShell()
        {
            
            try
            {
                InitializeComponent();              

                // The self-test report that App.PushContentParse routes a tapped "Autotest" push to.
                Routing.RegisterRoute("autotest", typeof(SelftestResultsPage));

                // Not awaited, so the constructor returns at once while the loop keeps running on
                // later passes.
                ShellTabsEnableCheck();
            }
            catch (System.Exception)
            {
            }
        }

        async Task ShellTabsEnableCheck()
        {
            do
            {
                int trackersCount = 0;

                if (App.UserId > 0 && !string.IsNullOrWhiteSpace(App.WebApiToken))
                {
                    // enable vehicle tab
                    this.VehicleTab.IsEnabled = true;

                    if (App.TrackersList != null)
                    {
                        trackersCount = App.TrackersList.Count;
                    }

                    if (trackersCount > 0)
                    {
                        // A tracker is chosen only while none is already selected.
                        if (shellShouldCheckTabs && string.IsNullOrWhiteSpace(App.TrackerSelectedUid))
                        {
                            try
                            {
                                // get trackers currently in an alarm state
                                int trackersInAlarmStateCount = App.TrackersList.Where(t => t.IsAlarm == true).Count();
                                if (trackersInAlarmStateCount > 0)
                                {
                                    // With several trackers in alarm, the first in list order
                                    // wins.
                                    App.TrackerSelectedUid = App.TrackersList.Where(t => t.IsAlarm == true).First().UID;
                                }
                            }
                            catch (Exception)
                            {
                                
                            }

                            if (string.IsNullOrWhiteSpace(App.TrackerSelectedUid))
                            {
                                // Fallback when no tracker is in alarm: the first tracker in the
                                // list is selected.
                                App.TrackerSelectedUid = App.TrackersList[0].UID;
                            }
                        }

                        this.MapTab.IsEnabled = true;
                        shellShouldCheckTabs = false;
                    }
                }

                // Yields between passes; without a login or trackers the loop keeps polling.
                await Task.Delay(10);

                if (runOnce)
                {
                    runOnce = false;

                    // Awaited, so polling pauses until the popup closes.
                    await CheckIfPhoneNumberShouldBeVerified();
                }
            } while (shellShouldCheckTabs);
        }

        async Task<bool> CheckIfPhoneNumberShouldBeVerified()
        {
            bool dialogRes = false;
            try
            {
                if (!Preferences.Get(StorageConstants.Settings_PhoneNumberNotVerifiedAlertDoNotShow, false) &&
                    App.UserInfo != null &&
                    !App.UserInfo.PhoneNumberIsActive)
                {
                    var popup = new PhoneVerificationAlertPopupPage();
                    await new PageService().PushRgPopupAsync(popup);
                    // A true result saves the preference, so later launches skip the popup.
                    if (await popup.PopupClosedTask)
                    {
                        // do not show this message again
                        Preferences.Set(StorageConstants.Settings_PhoneNumberNotVerifiedAlertDoNotShow, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                AppCenterHelpers.TrackError(ex);
            }
            
            return dialogRes;
        }
        /// <summary>
        /// Static, so it is shared by every AppShell instance.
        /// </summary>
        static bool runOnce = true;
    }
}
