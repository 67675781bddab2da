/*
 * Drives the devices screen by loading the account's devices from the REST service and publishing
 * them as the bindable DevicesList and as the app-wide App.TrackersList, choosing a default
 * selected device along the way. Commands bound from the view open a device's map or info page,
 * toggle its alarm, start transport mode, add a device, or pull to refresh; the alarm and
 * transport actions finish by calling RefreshDataAsync so the list and the add-device permission
 * follow server state. LockLoading, IsRefreshing and AppLoading are shared flags that the alarm
 * command's can-execute test reads. The list is filled only by a refresh, which OnAppearingVm
 * starts when the page shows.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.Views.Popups;
using EvleVia.Services;
using EvleVia.Models;
using EvleVia.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace EvleVia.ViewModels
{
    /// <summary>
    /// Bindable state for one device-type icon; each property setter goes through SetProperty so
    /// bound views are notified.
    /// </summary>
    public class DeviceTypeIconVm : BaseViewModel
    {
        /// <summary>
        /// A plain public field rather than a property, so assigning it raises no change
        /// notification.
        /// </summary>
        public View innerView;

        private int imageIndex;
        public int ImageIndex
        {
            get { return imageIndex; }
            set { SetProperty(ref imageIndex, value); }
        }

        private string imageSrcName;
        public string ImageSrcName
        {
            get { return imageSrcName; }
            set { SetProperty(ref imageSrcName, value); }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }

    }

    public class DevicesViewModel : BaseViewModel
    {
        #region Fields
        private bool isRefreshing;

        private ObservableCollection<EvoDeviceModel> devicesList;
        private ObservableCollection<EvoDeviceModel> fleetDevsList;
        private bool accountHasFleetDevs;
        private bool canExecuteAddDevice;

        /// <summary>
        /// Set to true while a refresh or an alarm toggle is running; the alarm command's
        /// can-execute test returns false while it is set.
        /// </summary>
        private bool lockLoading;

        #endregion Fields

        public bool IsRefreshing
        {
            get { return isRefreshing; }
            set { SetProperty(ref isRefreshing, value); }
        }

        public ObservableCollection<EvoDeviceModel> DevicesList
        {
            get { return devicesList; }
            set { SetProperty(ref devicesList, value); }
        }

        public ObservableCollection<EvoDeviceModel> FleetDevicesList
        {
            get { return fleetDevsList; }
            set { SetProperty(ref fleetDevsList, value); }
        }

        public bool AccountHasFleetDevs
        {
            get { return accountHasFleetDevs; }
            set { SetProperty(ref accountHasFleetDevs, value); }
        }

        public bool CanExecuteAddDevice
        {
            get { return canExecuteAddDevice; }
            set { SetProperty(ref canExecuteAddDevice, value); }
        }

        public bool LockLoading
        {
            get { return lockLoading; }
            set { SetProperty(ref lockLoading, value); }
        }

        public ICommand AddDeviceCommand { get; private set; }
        public ICommand OpenDeviceMapCommand { get; private set; }
        public ICommand OpenInfoCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        public ICommand AlarmSwitchTappedCommand { get; private set; }
        public ICommand TransportTappedCommand { get; private set; }

        public DevicesViewModel()
        {
            LockLoading = false;

            AddDeviceCommand = new Command(async () =>
            {
                // CanExecuteAddDevice is assigned only in the finally block of RefreshDataAsync,
                // so this branch reflects the count from the latest refresh.
                if (CanExecuteAddDevice)
                {
                    await PageServiceVm.PushModalAsync(new Views.AddDevicePage());
                }
                else
                {
                    // The message template has XXX replaced by the personal device count and YYY by
                    // the same limit used in RefreshDataAsync; fleet devices count in neither.
                    await PageServiceVm.DisplayAlert(TranslationResources.Warning, (TranslationResources.CantAddDevice.Replace("XXX", $"{DevicesList.Count(IsPersonalDevice)}").Replace("YYY", $"{Math.Max((App.UserInfo?.MybikeDevsMax).Value, AppDefines.MyBikeDevicesMinimumLimit)}")), TranslationResources.Cancel);
                }
            });

            OpenDeviceMapCommand = new Command<EvoDeviceModel>(async (trk) =>
            {
                await DeviceMapOpen(trk);
            },
           (trk) =>
           {
               // Accepts a non-null device whose UID differs from the empty string; a null UID
               // also passes this comparison.
               return trk != null && trk.UID != string.Empty;
           });

            OpenInfoCommand = new Command<EvoDeviceModel>(async (trk) =>
            {
                await DeviceInfoOpen(trk);
            },
            (trk) =>
            {
                return trk != null && trk.UID != string.Empty;
            });

            RefreshCommand = new Command(async () =>
            {
                // Shows the pull-to-refresh indicator; RefreshDataAsync also clears IsRefreshing
                // in its own finally block, so the reset below repeats that.
                IsRefreshing = true;

                try
                {
                    await RefreshDataAsync();
                }
                catch (Exception)
                {
                }
                finally
                {
                    IsRefreshing = false;
                }
            });


            AlarmSwitchTappedCommand = new Command<EvoDeviceModel>(async (trk) =>
            {
                await DeviceChangeArmedValue(trk);
            },
           (trk) =>
           {
               // Rejects the toggle while a refresh, another toggle or any app-wide loading is in
               // progress, in addition to the same device checks as the other commands.
               return !LockLoading && trk != null && trk.UID != string.Empty && !IsRefreshing && !AppLoading;
           });

            TransportTappedCommand = new Command<EvoDeviceModel>(async (trk) =>
            {
                // This command has no can-execute test, so a null device reaches
                // DeviceTransportModeClick, which returns early.
                await DeviceTransportModeClick(trk);
            });

        }

        /// <summary>
        /// Refreshes before looking at push content so that any redirect runs against a current
        /// device list and selection.
        /// </summary>
        public async Task OnAppearingVm()
        {
            await RefreshDataAsync();
            if (App.PushTappedLastContent != null)
            {
                // Redirects only when the last tapped push has a non-empty body that
                // App.PushContentParse turns into non-blank text.
                if (App.PushTappedLastContent.Body?.Length > 0 && !string.IsNullOrWhiteSpace(App.PushContentParse(App.PushTappedLastContent.Body)))
                {
                    // Recebeu um push e a aba estava na exibição deste documento, vamos verificar
                    // o propósito do push e fazer algum redirect adicional se necessário
                    await App.PushContentExecuteRedirect();
                }
            }
        }

        public async Task OnDisappearingVm()
        {
            // Marks the app as loading when the page hides; the next RefreshDataAsync clears the
            // flag in its finally block.
            AppLoading = true;
        }

        #region User Actions

        private async Task RefreshDataAsync()
        {
            try
            {
                AppLoading = true;
                LockLoading = true;

                // A null result leaves DevicesList and App.TrackersList as they were, while the
                // add-device flag is still recomputed below.
                List<EvoDeviceModel> trackers = await App.RestCreateService().DeviceListGet(1000, 1);
                List<EvoDeviceModel> tFleetCheck = null;
                if (trackers != null)
                {
                    DevicesList = new ObservableCollection<EvoDeviceModel>(trackers);
                    // A separate list copied from the same results, so the app-wide list is not
                    // the same object as the observable collection.
                    App.TrackersList = new List<EvoDeviceModel>(trackers);
                    // A default selection is made only when none exists: first the first device,
                    // then the first device in alarm if there is one. With devices A (not in
                    // alarm) and B (in alarm), B ends up selected.
                    if (string.IsNullOrWhiteSpace(App.TrackerSelectedUid))
                    {
                        if (App.TrackersList != null && App.TrackersList.Count > 0)
                        {
                            App.TrackerSelectedUid = App.TrackersList[0].UID;
                            // A device with no IsAlarm value counts as not in alarm.
                            var devAlarm = App.TrackersList.FirstOrDefault(t => t.IsAlarm == true);
                            if (devAlarm != null)
                            {
                                App.TrackerSelectedUid = devAlarm.UID;
                            }
                        }
                    }
                }

                if (tFleetCheck != null)
                {
                    FleetDevicesList = new ObservableCollection<EvoDeviceModel>(tFleetCheck);
                    AccountHasFleetDevs = FleetDevicesList?.Count > 0;
                }

                LockLoading = false;
                AppLoading = false;
            }
            catch (Exception)
            {
            }
            finally
            {
                AppLoading = false;
                IsRefreshing = false;

                // The add-device limit counts only devices whose twin DeviceType does not start
                // with "FLEET" (case-insensitive); devices with no twin or no type count toward
                // it. The limit is the larger of the account's MybikeDevsMax and
                // AppDefines.MyBikeDevicesMinimumLimit, so with a max of 1 and a minimum of 2, two
                // personal devices block adding. Before any list has loaded, adding is allowed.
                if (DevicesList?.Where(IsPersonalDevice).Count() >= Math.Max((App.UserInfo?.MybikeDevsMax).Value, AppDefines.MyBikeDevicesMinimumLimit))
                {
                    CanExecuteAddDevice = false;
                }
                else
                {
                    CanExecuteAddDevice = true;
                }
            }

        }

        /// <summary>A device counts toward the add-device limit unless its twin type starts with "FLEET".</summary>
        private static bool IsPersonalDevice(EvoDeviceModel device)
        {
            DeviceTwin devTwin = device.DeviceTwinProps;
            // Upper-casing before the prefix test makes "Fleet-02" become "FLEET-02", which
            // matches at index 0 and is excluded, while "MyFleet" matches at index 2 and still
            // counts.
            if (devTwin != null && (devTwin
                           .DeviceType?
                           .ToUpperInvariant()?
                           .IndexOf("FLEET") == 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flips the device's alarm: when AlarmArmed is true it requests disarming, and when it is
        /// false or null it requests arming.
        /// </summary>
        private async Task DeviceChangeArmedValue(EvoDeviceModel trk)
        {
            LockLoading = true;
            try
            {
                IRestService apiClient = App.RestCreateService();
                if (trk != null && trk.DeviceTwinProps != null)
                {
                    BaseApiResponseModel apiResult = new BaseApiResponseModel();
                    apiResult.statusCode = 0;
                    apiResult.result = string.Empty;
                    bool setValueTo = true;
                    if (trk.DeviceTwinProps?.AlarmArmed == true)
                    {
                        setValueTo = false;
                    }
                    // The device must still be in App.TrackersList from the last refresh;
                    // otherwise the lock is released and nothing is sent.
                    var trkOld = App.TrackersList.FirstOrDefault(t => t.UID == trk.UID);
                    if (trkOld == null)
                    {
                        LockLoading = false;
                        return;
                    }
                    AppLoading = true;
                    var popupTasks = new List<Task>();
                    // The API request and the progress popup are started together and awaited
                    // together, so the popup is shown while the request runs.
                    var armedSetTask = apiClient.DeviceAlarmArmedSet(trk.UID, setValueTo);
                    var alarmActionTitle = setValueTo ? TranslationResources.AlarmActivation : TranslationResources.AlarmDeactivation;
                    var popup = new LockUnlockPopupProgressPage(alarmActionTitle);
                    var pushAsyncTask = Application.Current.MainPage.Navigation.PushPopupAsync(popup);
                    popupTasks.Add(armedSetTask);
                    popupTasks.Add(pushAsyncTask);
                    await Task.WhenAll(popupTasks);

                    apiResult = armedSetTask.Result;
                    // Waits until the progress popup has closed before reloading, so the list
                    // refreshes after the popup is dismissed.
                    await popup.PopupClosedTask;
                    var currentArmValue = trk.DeviceTwinProps.AlarmArmed == true;

                    // Reloads server state so the switch shows the armed value now stored for the
                    // device.
                    await RefreshDataAsync();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                AppLoading = false;
            }
            // Runs after both the early-return-free path and a caught exception, releasing the
            // toggle lock for the next tap.
            LockLoading = false;
        }
        /// <summary>
        /// Broadcasts the new selection, stores its UID as the app-wide selection, then navigates
        /// to the map by an absolute shell route.
        /// </summary>
        private async Task DeviceMapOpen(EvoDeviceModel trk = null)
        {
            if (trk == null) return;

            AppDataMessaging dataMessaging = new AppDataMessaging();
            dataMessaging.SendTrackerSelectedChanged(trk);
            AppLoading = true;
            App.TrackerSelectedUid = trk.UID;
            await PageServiceVm.GoToShellRouteAsync("//main/map");
            AppLoading = false;
        }

        private async Task DeviceInfoOpen(EvoDeviceModel trk = null)
        {
            if (trk == null) return;

            // On iOS any open modals are cleared first, so the info page is pushed onto an empty
            // modal stack.
            if (Device.RuntimePlatform == Device.iOS)
            {
                await PageServiceVm.ClearModalStack();
            }
            AppLoading = true;
            try
            {
                await PageServiceVm.PushModalAsync(new Views.DeviceInfoPage(trk));
            }
            catch (Exception)
            {
            }
            finally
            {
                AppLoading = false;
            }
        }
        #endregion

        #region Events

        private async Task DeviceTransportModeClick(EvoDeviceModel trk = null)
        {
            // Clears the loading flag before anything else, including when the device is null.
            AppLoading = false;

            if (trk == null) return;

            // When the converter reports transport mode already on, the user only gets an alert
            // and a reload, and no popup opens.
            if (EvoTransportNumberToBoolConverter.ConvertValue(trk?.DeviceTwinProps?.TransportMode) == true)
            {
                await PageServiceVm.DisplayAlert(TranslationResources.Warning, ($"{TranslationResources.TransportAlertAlreadyActive} {TranslationResources.TransportMapCardLine2}"), TranslationResources.Ok);
                await RefreshDataAsync();
                return;
            }

            var popupTasks = new List<Task>();
            var popup = new TransportModePopupPage(trk);
            var pushAsyncTask = Application.Current.MainPage.Navigation.PushPopupAsync(popup);
            popupTasks.Add(pushAsyncTask);
            // Only the push task is in the list, so this simply waits until the popup has been
            // pushed.
            await Task.WhenAll(popupTasks);

            // PopupClosedTask yields a bool; when it is true, a five-second toast appears at the
            // top, tinted with the "OkColor" resource.
            if (await popup.PopupClosedTask)
            {
                var myToastConfig = new ToastConfig(TranslationResources.TransportToastMessageOk);
                myToastConfig.BackgroundColor = (Color)ResourcesHelpers.GetResourceValue("OkColor");
                myToastConfig.Position = ToastPosition.Top;
                myToastConfig.Duration = TimeSpan.FromSeconds(5);

                UserDialogs.Instance.Toast(myToastConfig);
            }
            // Reloads whether or not the popup reported success, so the transport state shown
            // matches the server.
            await RefreshDataAsync();
        }
        #endregion
    }
}
