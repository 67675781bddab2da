/*
 * Drives a map screen for one selected tracker. It picks the tracker from the app-wide selection,
 * fetches its info, latest telemetries, self-test and twin state from the REST service, and turns
 * them into bindable labels, icons, colors and map pins. OnAppearingVm resolves the tracker,
 * clears old pins, starts a periodic timer and runs one refresh. DeviceRefreshData and
 * OnTrackerUpdatedVm both replace Trk and call DataChanged, which rebuilds PinList, pushes it to
 * DeviceMap through PinListSyncWithMap and animates the camera. The StopTimer, PauseTimer and
 * TimerRound flags are shared by the timer callback, the refresh and the alarm arm toggle, so only
 * the newest timer refreshes and a pending arm change is not overwritten. Commands switch between
 * street and hybrid map types, open navigation or location sharing, toggle the alarm and dial the
 * police number.
 */
using FFImageLoading.Forms;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Map = Xamarin.Forms.GoogleMaps.Map;

using EvleVia.Helpers;
using EvleVia.Models;
using EvleVia.Resources;
using EvleVia.Services;
using EvleVia.Views.Popups;
using System.Reflection;
using System.Threading.Tasks;

namespace EvleVia.ViewModels
{
    public class MapViewModel : BaseViewModel
    {
        /// <summary>
        /// Fallback camera target, always used with zoom 3.0 when the tracker has no telemetry,
        /// both for the initial camera and for later camera moves.
        /// </summary>
        private Position centralMapPos = new Position(49.684391, 8.619998);

        /// <summary>
        /// Zoom used when centering on the tracker. It starts at 17.5, and OnMapCameraIdled
        /// replaces it with the user's own zoom when that is 10 or more, so later refreshes keep
        /// the zoom the user chose.
        /// </summary>
        public double MapCameraZoom = 17.5;

        /// <summary>
        /// Lets OnMapCameraIdled ignore the first idle event that arrives with telemetry present,
        /// which comes from the camera placement done here rather than from the user.
        /// </summary>
        public bool isFirstAppearing = true;
        /// <summary>
        /// Read by OnMapCameraIdled and MoveMapToTrkPositionAsync; OnAppearingVm sets it false at
        /// its end.
        /// </summary>
        private bool OnAppearingInProgress;

        /// <summary>
        /// Only cleared in OnAppearingVm; nothing else in this class reads it.
        /// </summary>
        public bool receivedForegroundUpdate;

        /// <summary>
        /// Set by OnDisappearingVm and cleared by OnAppearingVm. It ends the running timer on its
        /// next tick and makes DeviceRefreshData return without fetching.
        /// </summary>
        public bool StopTimer;

        /// <summary>
        /// True only while LockToggleAsync waits for the arm request and its popup;
        /// DeviceRefreshData returns early while it is set.
        /// </summary>
        private bool PauseTimer;

        /// <summary>Counts the timers started on appearing; only the newest one refreshes.</summary>
        private int TimerRound;

        /// <summary>
        /// Map control that receives the pins, camera, style and UI settings. Most pin calls check
        /// it for null, but the camera and style calls rely on it having been set through the
        /// constructor or MapSetInitialCamera.
        /// </summary>
        public Map DeviceMap;

        private double bottomSheetRelativeY = 0.93;
        public double BottomSheetRelativeY 
        { 
            get =>  bottomSheetRelativeY;
            set => SetProperty(ref bottomSheetRelativeY, value);
        }
        
        /// <summary>
        /// Shown until PinListSyncWithMap replaces it with the tracker's FriendlyName.
        /// </summary>
        private string _deviceName = "";

        public string Name
        {
            get =>  _deviceName;
            set => SetProperty(ref _deviceName, value);
        }

        private string lastSeenDateString = "";

        public string LastSeenDateString
        {
            get => lastSeenDateString;
            set => SetProperty(ref lastSeenDateString, value);
        }

        private string _batteryLabelFormatted = string.Empty;
        public string BatteryLabelFormatted
        {
            get => _batteryLabelFormatted;
            set => SetProperty(ref _batteryLabelFormatted, value);
        }

        private string _powerSupplyLabelFormatted = string.Empty;
        public string PowerSupplyLabelFormatted 
        { 
            get => _powerSupplyLabelFormatted; 
            set => SetProperty(ref _powerSupplyLabelFormatted, value); 
        }

        private string _powerSupplyIcon = string.Empty;
        public string PowerSupplyIcon
        { 
            get => _powerSupplyIcon;
            set => SetProperty(ref _powerSupplyIcon, value);
        }

        EvoDeviceModel _tracker;
        public EvoDeviceModel Trk { get => _tracker; set => SetProperty(ref _tracker, value); }
        List<Pin> _pinList;
        public List<Pin> PinList { get => _pinList; set => SetProperty(ref _pinList, value); }
        Pin pinLastSelected;
        public Pin PinLastSelected { get => pinLastSelected; set => SetProperty(ref pinLastSelected, value); }

        MapType _mapDetailStyle;
        /// <summary>
        /// Current map type for the view. The getter blocks on SecureStorage on every read; when a
        /// non-blank value is stored, it parses it as an integer MapType into the field, otherwise
        /// it returns the last value set. The setter writes to Preferences only when the value
        /// changes. It then always points MapTypeImgSrc at the icon of the other type, so Street
        /// shows the satellite icon and Hybrid the street icon; any other type leaves the icon as
        /// it was.
        /// </summary>
        public MapType DetailMapType
        {
            get
            {
                string result = SecureStorage.GetAsync(StorageConstants.DetailMapTypeKey).Result;
                if (!String.IsNullOrWhiteSpace(result))
                    _mapDetailStyle = (MapType)Int32.Parse(result);

                return _mapDetailStyle;
            }
            set
            {
                if (SetProperty(ref _mapDetailStyle, value))
                {
                    Preferences.Set(StorageConstants.DetailMapTypeKey, (Int32)value);
                }
                    
                if (_mapDetailStyle == MapType.Street)
                    MapTypeImgSrc = "resource://EvleVia.Resources.Map.map-sat.svg";
                else if (_mapDetailStyle == MapType.Hybrid)
                    MapTypeImgSrc = "resource://EvleVia.Resources.Map.map-street.svg";
            }
        }

        Color bottomCardColor;
        public Color BottomCardColor { get => bottomCardColor; set => SetProperty(ref bottomCardColor, value); }
        Color labelsCardColor;
        public Color LabelsCardColor { get => labelsCardColor; set => SetProperty(ref labelsCardColor, value); }
        
        Color trackerImgBorderColor;
        public Color TrackerImgBorderColor { get => trackerImgBorderColor; set => SetProperty(ref trackerImgBorderColor, value); }
        
        Brush trackerImgBorderBrush;
        public Brush TrackerImgBorderBrush { get => trackerImgBorderBrush; set => SetProperty(ref trackerImgBorderBrush, value); }

        string statusImgSrc;
        public string StatusImgSrc { get => statusImgSrc; set => SetProperty(ref statusImgSrc, value); }
        string plateImgSrc;
        public string PlateImgSrc { get => plateImgSrc; set => SetProperty(ref plateImgSrc, value); }
        string dateImgSrc;
        public string DateImgSrc { get => dateImgSrc; set => SetProperty(ref dateImgSrc, value); }
        string trkImgSrc;
        public string TrkImgSrc { get => trkImgSrc; set => SetProperty(ref trkImgSrc, value); }
        string battImgSrc;
        public string BattImgSrc { get => battImgSrc; set => SetProperty(ref battImgSrc, value); }
        bool noPositionStaticImageVisibility;
        public bool NoPositionStaticImageVisibility { get => noPositionStaticImageVisibility; set => SetProperty(ref noPositionStaticImageVisibility, value); }
        bool lockIsEnabled;
        public bool LockIsEnabled { get => lockIsEnabled; set => SetProperty(ref lockIsEnabled, value); }
        bool lockLoading;
        /// <summary>
        /// ChangeCanExecute makes the lock command re-evaluate its CanExecute (!LockLoading), so
        /// the lock tap is disabled while loading. The null-conditional covers the constructor,
        /// which sets LockLoading before the command exists.
        /// </summary>
        public bool LockLoading { get => lockLoading; set { SetProperty(ref lockLoading, value); (LockImageTapCommand as Command)?.ChangeCanExecute(); } }
        string lockUnlockImgSrc = string.Empty;
        public string LockUnlockImgSrc { get => lockUnlockImgSrc; set => SetProperty(ref lockUnlockImgSrc, value); }

        /// <summary>
        /// Takes the image from Trk.LockImageSvgSource, so Trk must already be set and carry the
        /// matching twin state before this is called.
        /// </summary>
        void LockChangeValue(bool val)
        {
            this.LockIsEnabled = val;
            LockUnlockImgSrc = Trk.LockImageSvgSource;
        }

        Color bottomCardIconsColor;
        public Color BottomCardIconsColor { get => bottomCardIconsColor; set => SetProperty(ref bottomCardIconsColor, value); }
        
        bool showCallPolice;
        public bool ShowCallPolice 
        { 
            get => showCallPolice;
            set => SetProperty(ref showCallPolice, value);
        }

        string mapTypeImgSrc;
        public string MapTypeImgSrc { get => mapTypeImgSrc; set => SetProperty(ref mapTypeImgSrc, value); }

        public ICommand MapTypeChangeCommand { get; private set; }

        public ICommand MapGotoCommand { get; private set; }

        public ICommand MapShareLocationCommand { get; private set; }

        public ICommand MapCallPoliceCommand { get; private set; }

        public ICommand DeviceImageTapCommand { get; private set; }

        public ICommand LockImageTapCommand { get; private set; }

        public ICommand ClosePinPopupCommand { get; private set; }

        bool positionNotAvailable;
        public bool PositionNotAvailable 
        { 
            get => positionNotAvailable; 
            set => SetProperty(ref positionNotAvailable, value);
        }

        private bool positionAvailable = true;
        /// <summary>
        /// The getter and setter both negate, so the property returns whatever was last set.
        /// Because the field starts at true, the getter returns false until ChangePositionAvailable
        /// first sets it.
        /// </summary>
        public bool PositionAvailable
        {
            get => !positionAvailable;
            set => SetProperty(ref positionAvailable, !value);
        }

        string noPositionImage = string.Empty;
        public string NoPositionImage 
        { 
            get => noPositionImage;
            set => SetProperty(ref noPositionImage, value);
        }
        /// <summary>
        /// Constructor without a map. Reading DetailMapType loads the stored map type into the
        /// field, and MapTypeChange then flips it between Street and Hybrid, which also sets the
        /// map type icon. Only the map type command is created here.
        /// </summary>
        public MapViewModel()
        {
            Name = "dummy device";
            MapType mapType = DetailMapType;
            BottomCardColor = Color.White;
            this.MapTypeChange();
            MapTypeChangeCommand = new Command(MapTypeChange);
        }

        /// <summary>
        /// Main constructor. It keeps the map and starts with LockLoading true, so the lock cannot
        /// be tapped before the twin state is known. It takes the card and border colors from the
        /// TabBarColor app resource, creates the commands and places the initial camera. Trk is
        /// still null here, so MapSetInitialCamera uses the fallback position at zoom 3. An
        /// exception while creating commands is swallowed, which leaves the later commands null.
        /// </summary>
        public MapViewModel(Map _deviceMap)
        {
            Name = "dummy device";
            MapType mapType = DetailMapType;
            DeviceMap = _deviceMap;
            LockLoading = true;
            BottomCardColor = Color.White;
            BottomCardIconsColor = (Color)ResourcesHelpers.GetResourceValue("TabBarColor");
            TrackerImgBorderColor = (Color)ResourcesHelpers.GetResourceValue("TabBarColor");
            TrackerImgBorderBrush = new SolidColorBrush(TrackerImgBorderColor);
            LabelsCardColor = (Color)ResourcesHelpers.GetResourceValue("TabBarColor");
            DateImgSrc = "date_blue.png";
            
            try
            {
                LockImageTapCommand = new Command(async () => await LockToggleAsync(), () => !LockLoading);

                MapTypeChangeCommand = new Command(MapTypeChange);

                MapGotoCommand = new Command(async () => await MapGotoAsync());

                MapShareLocationCommand = new Command(async () => await MapShareLocationAsync());

                // Null event args make OnPinClicked resolve the pin to null, so PinLastSelected
                // always ends null and the pin popup closes.
                ClosePinPopupCommand = new Command(() => OnPinClicked(null, null));
                
                // Any failure to open the dialer, including a device without one, is swallowed, so
                // the button then does nothing.
                MapCallPoliceCommand = new Command(() =>
                {
                    try
                    {
                        PhoneDialer.Open(AppDefines.PoliceCallNumber);
                    }
                    catch (ArgumentNullException)
                    {
                    }
                    catch (FeatureNotSupportedException)
                    {
                        // Phone Dialer is not supported on this device.
                    }
                    catch (Exception)
                    {
                        // Other error has occurred.
                    }
                });

                // Recenters the camera on the latest telemetry, or on the fallback position when
                // there is none.
                DeviceImageTapCommand = new Command(async () => await MoveMapToTrkPositionAsync());

                MapSetInitialCamera(_deviceMap);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Stops the refresh timer at its next tick. On the main thread it also lets the screen
        /// sleep again, since DataChanged may have kept it on during an alarm.
        /// </summary>
        public void OnDisappearingVm() 
        {
            StopTimer = true;
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceDisplay.KeepScreenOn = false;
                });
            }
            catch (Exception) { }
        }
    
        /// <summary>
        /// Runs each time the page appears. A pending push notification is handled first and may
        /// redirect away. The tracker is looked up by App.TrackerSelectedUid. A blank uid or an
        /// empty tracker list sends the user to the vehicle list and stops here, while a uid with
        /// no match keeps the previous Trk. Old pins are cleared, map controls hidden, a new
        /// refresh timer started and one refresh awaited with AppLoading shown.
        /// </summary>
        public async Task OnAppearingVm()
        {
            if (App.PushTappedLastContent != null)
            {
                if (App.PushTappedLastContent.Body?.Length > 0 && !String.IsNullOrWhiteSpace(App.PushContentParse(App.PushTappedLastContent.Body)))
                {
                    await App.PushContentExecuteRedirect();
                }
            }
            PinLastSelected = null;
            
            // Cleared before the timer starts and before the awaited refresh, because
            // DeviceRefreshData returns at once while StopTimer is true.
            StopTimer = false;
            
            // Restores the map type saved by the DetailMapType setter, defaulting to Hybrid when
            // none was saved.
            DetailMapType = (MapType)Preferences.Get(StorageConstants.DetailMapTypeKey, (Int32)MapType.Hybrid);

            try
            {
                EvoDeviceModel selectedTracker = null;

                if (!String.IsNullOrWhiteSpace(App.TrackerSelectedUid))
                {
                    if (App.TrackersList?.Count > 0)
                    {
                        try
                        {
                            selectedTracker = App.TrackersList.FirstOrDefault(t => t.UID == App.TrackerSelectedUid);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        await PageServiceVm.GoToShellRouteAsync("//main/vehicles");
                        return;
                    }
                }
                else
                {
                    await PageServiceVm.GoToShellRouteAsync("//main/vehicles");
                    return;
                }

                if(selectedTracker != null)
                {
                    Trk = selectedTracker;

                    try
                    {
                        if (selectedTracker.DeviceTwinProps != null)
                        {
                            // Compared with true, so a null AlarmArmed shows the lock as disarmed.
                            if (selectedTracker.DeviceTwinProps.AlarmArmed == true)
                            {
                                LockChangeValue(true);
                            }
                            else
                            {
                                LockChangeValue(false);
                            }
                            // The lock becomes tappable only when twin properties are present;
                            // otherwise LockLoading keeps its previous value.
                            LockLoading = false;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            {
                
            }
            
            //PIN LIST RESET
            try
            {
                // Emptying the list and syncing removes the previous tracker's pins from the map
                // before the refresh draws new ones. With an empty list, the sync still updates
                // the name and status icons from the new Trk.
                if (PinList != null)
                {
                    PinList?.Clear();
                    PinListSyncWithMap();
                }
            }
            catch (Exception) { }
            
            if (DeviceMap != null)
            {
                DeviceMap.UiSettings.CompassEnabled = false;
                DeviceMap.UiSettings.ZoomControlsEnabled = false;
                DeviceMap.UiSettings.RotateGesturesEnabled = false;
                DeviceMap.UiSettings.MyLocationButtonEnabled = false;
            }
            if (receivedForegroundUpdate)
            {
                receivedForegroundUpdate = false;
            }

            try
            {
                // The timer keeps firing while the callback returns true; setting StopTimer ends
                // it at the next tick, and also makes DeviceRefreshData return early in between.
                // PauseTimer only skips the refresh of the ticks that fall while it is set.
                // A timer left from an earlier appearing ends once a newer one is started.
                // The refresh task is not awaited here, so ticks can overlap with a slow request.
                var round = ++TimerRound;
                Device.StartTimer(TimeSpan.FromSeconds(AppDefines.AppBackgroundTimerSpan), (() =>
                {
                    if (!StopTimer && round == TimerRound)
                    {
                        try
                        {
                            DeviceRefreshData();
                        }
                        catch (Exception)
                        {}
                    }
                    return !StopTimer && round == TimerRound;
                }));
            }
            catch (Exception)
            {
            }

            // This first refresh is awaited, so the loading indicator covers it, unlike the timer
            // ticks.
            try
            {
                AppLoading = true;
                await DeviceRefreshData();
            }
            catch (Exception)
            {}
            finally
            {
                AppLoading = false;
            }

            OnAppearingInProgress = false;
        }

        /// <summary>
        /// Sets the map's initial camera: the first telemetry at MapCameraZoom when Trk has any,
        /// otherwise the fallback position at zoom 3.0. For example, with no tracker loaded the
        /// camera starts at centralMapPos at zoom 3. The update is posted to the main thread.
        /// </summary>
        public void MapSetInitialCamera(Map _deviceMap)
        {
            var _centralMapPos = centralMapPos;
            var _initZoom = 3.0;
            if (_deviceMap != null)
            {
                DeviceMap = _deviceMap;
                if(Trk != null)
                {
                    if (Trk.Telemetries != null && Trk.Telemetries.Count > 0)
                    {
                        _centralMapPos = new Position(Trk.Telemetries[0].Latitude, Trk.Telemetries[0].Longitude);
                        _initZoom = this.MapCameraZoom;
                    }
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceMap.InitialCameraUpdate = CameraUpdateFactory.NewCameraPosition(new CameraPosition(_centralMapPos, _initZoom));
                });
            }
        }

        /// <summary>
        /// Remembers the user's zoom once a camera move settles. Idles are ignored while appearing
        /// is in progress or when Trk has no telemetry, and the first idle with telemetry only
        /// clears isFirstAppearing. After that, a zoom of 10 or more is stored. Zooming to 12 saves
        /// 12, while zooming out to 6 keeps the earlier value, so the next recenter returns to 12.
        /// </summary>
        public void OnMapCameraIdled(object sender, CameraIdledEventArgs e)
        {
            if (!OnAppearingInProgress)
            { 
                if (Trk?.Telemetries != null && Trk.Telemetries.Count > 0)
                {
                    if (isFirstAppearing)
                    {
                        isFirstAppearing = false;
                        return;
                    }
                    if (DeviceMap.CameraPosition.Zoom >= 10)
                    {
                        this.MapCameraZoom = DeviceMap.CameraPosition.Zoom;
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the selected pin. A click marks the event handled and selects its pin. Clicking
        /// a pin whose non-blank label matches the current selection clears the selection instead.
        /// Null event args select nothing, and any exception also clears the selection.
        /// </summary>
        public void OnPinClicked(object sender, PinClickedEventArgs e)
        {
            try
            {
                Pin _pin = null;
                if (e != null)
                {
                    if (e?.Pin != null)
                    {
                        e.Handled = true;
                        _pin = e.Pin;
                    }
                }
                if (PinLastSelected != null && !String.IsNullOrWhiteSpace(PinLastSelected?.Label) && PinLastSelected?.Label == _pin?.Label)
                {
                    PinLastSelected = null;
                }
                else
                {
                    PinLastSelected = _pin;
                }
            }
            catch (Exception)
            {
                PinLastSelected = null;
            }
        }

        public void OnSelectedPinChanged(object sender, SelectedPinChangedEventArgs e)
        { }

        /// <summary>
        /// Arms or disarms the tracker's alarm. Both loading flags are set first so the lock cannot
        /// be tapped again, and with no twin properties it stops at once. The request and the
        /// progress popup start together; both must finish and the popup must close before the
        /// result is used.
        /// </summary>
        async Task LockToggleAsync()
        {
            AppLoading = true;
            LockLoading = true;
            try
            {
                if (Trk?.DeviceTwinProps == null)
                {
                    AppLoading = false;
                    LockLoading = false;
                    return;
                }
            }
            catch (Exception)
            { }

            try
            {
                IRestService apiService = new RestApiEvo();

                // AlarmArmed is nullable; a null value counts as not armed, as on the vehicle list.
                bool newAlarmArmedStatus = Trk.DeviceTwinProps.AlarmArmed != true;

                List<Task> tasks = new List<Task>();
                // The periodic refresh is paused while the arm request is in flight so a refresh
                // cannot overwrite the twin state with the pre-change value; the timer keeps running.
                PauseTimer = true;
                Task<BaseApiResponseModel> restTask = apiService.DeviceAlarmArmedSet(Trk.UID, newAlarmArmedStatus);

                var popup = new LockUnlockPopupProgressPage(newAlarmArmedStatus ? TranslationResources.AlarmActivation : TranslationResources.AlarmDeactivation);
                Task nextPopupTask = App.Current.MainPage.Navigation.PushPopupAsync(popup, true);
                
                tasks.Add(restTask);
                tasks.Add(nextPopupTask);
                await Task.WhenAll(tasks);
                // Already completed by WhenAll, so this only reads the response value.
                BaseApiResponseModel res = await restTask;

                // Waits until the popup reports itself closed, so the lock state below changes
                // only after the progress popup is gone.
                await popup.PopupClosedTask;
                PauseTimer = false;

                try
                {
                    // Only status 200 flips the local flag and the lock image. Other responses
                    // leave both unchanged until the refresh below reads the twin again.
                    if (res.statusCode == 200)
                    {
                        Trk.DeviceTwinProps.AlarmArmed = !Trk.DeviceTwinProps.AlarmArmed; 
                        LockChangeValue(Trk.DeviceTwinProps.AlarmArmed.Value);
                    }
                }
                catch (Exception)
                { }

                try
                {
                    // Not awaited; the refresh runs on the main thread and reloads the twin state
                    // from the server.
                    _ = DeviceRefreshData();
                }
                catch (Exception)
                { }
                LockLoading = false;
            }
            catch (Exception)
            { 
                LockLoading = false;
            }
            finally
            {
                AppLoading = false;
            }
        }

        /// <summary>
        /// Fetches fresh tracker data and applies it, with the whole body running on the main
        /// thread. It reads device info by the current Trk.UID. If the reply has a uid, it loads
        /// the self-test, the latest telemetries and the twin state into that object and lets it
        /// parse them. It then makes that object the new Trk and calls DataChanged. A null reply or
        /// blank uid leaves Trk unchanged, and every failure is swallowed.
        /// </summary>
        async Task DeviceRefreshData()
        {
            // Skipped while the timer is stopped or paused for an arm or disarm request.
            if (StopTimer || PauseTimer)
            {
                return;
            }
            await Device.InvokeOnMainThreadAsync(async () => 
            {
                AppLoading = true;
                try
                {
                    IRestService apiService = new RestApiEvo();

                    EvoDeviceModel fetchedTrk = await apiService.DeviceInfoGet(Trk.UID);

                    if (fetchedTrk != null)
                    {
                        if (!String.IsNullOrWhiteSpace(fetchedTrk.UID))
                        {
                            // During an alarm three telemetries are requested instead of one,
                            // which gives PinListSyncWithMap earlier points to draw as a trail.
                            // For example, IsAlarm true gives up to three telemetries and so up to
                            // three trail pins.
                            Int32 telemetriesRequested = 1;
                            if (fetchedTrk.IsAlarm == true)
                            { 
                                telemetriesRequested = 3;
                            }
                            fetchedTrk.LastTest = await apiService.SelfTestRead(fetchedTrk.UID);
                            fetchedTrk.Telemetries = await apiService.DeviceLastTelemetriesGet(fetchedTrk.UID, telemetriesRequested);
                            fetchedTrk.DeviceTwinProps = await apiService.DeviceTwinGet(fetchedTrk.UID);
                            fetchedTrk.DataParsingAndConversion();
                            
                            Trk = fetchedTrk;
                            await DataChanged();
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    AppLoading = false;   
                }
            });
            
        }

        /// <summary>
        /// Swaps Street and Hybrid through the DetailMapType setter, which saves the choice and
        /// swaps the icon; any other map type is left unchanged.
        /// </summary>
        void MapTypeChange()
        {
            if(DetailMapType == MapType.Street)
            {
                DetailMapType = MapType.Hybrid;
            }
            else if(DetailMapType == MapType.Hybrid)
            {
                DetailMapType = MapType.Street;
            }
        }

        /// <summary>
        /// Opens external navigation to the first pin, using its label as the feature name. Nothing
        /// happens when there are no pins. A failure is reported through
        /// AppCenterHelpers.TrackEvent with the exception text.
        /// </summary>
        async Task MapGotoAsync()
        {
            if (PinList == null)
            {
                return;
            }
            if(PinList.Count <= 0)
            {
                return;
            }
            try
            {
                MapExternalService mapService = new MapExternalService();

                Placemark location = new Placemark { 
                    Location = new Location(PinList[0].Position.Latitude, PinList[0].Position.Longitude),
                    FeatureName = PinList[0].Label
                };
                await mapService.NavigateToNorribex(location);
            }
            catch (Exception eMapGoto)
            {
                AppCenterHelpers.TrackEvent(nameof(MapViewModel) + "." + nameof(MapGotoAsync), new Dictionary<String, String>() { { "Exception", eMapGoto.ToString() } });
            }
        }

        /// <summary>
        /// Asks how to share the position. The first pin, when present, becomes the shared
        /// location; otherwise the placemark has no location set. Choosing the current position
        /// shares it directly. Choosing a duration starts a sharing session on the server for Trk
        /// and shares a link built from the frontend base URL, the returned sharing id and the stop
        /// timestamp. Cancel, or any other result, does nothing, and errors are swallowed.
        /// </summary>
        async Task MapShareLocationAsync()
        {
            try
            {
                string[] actions = { 
                    TranslationResources.Share15min, 
                    TranslationResources.Share1hour, 
                    TranslationResources.Share8hour,
                    TranslationResources.ShareCurrentPositionOnly 
                };
                String action = await UserDialogs.Instance.ActionSheetAsync(TranslationResources.ShareTitle, TranslationResources.Cancel, null, null, actions);
                
                MapExternalService mapService = new MapExternalService();

                Placemark location = new Placemark();
                
                if (PinList != null)
                {
                    if(PinList.Count > 0)
                    { 
                        location.Location = new Location(PinList[0].Position.Latitude, PinList[0].Position.Longitude);
                        location.FeatureName = PinList[0].Label;
                    }
                }

                if(action == actions[3])
                {
                    await mapService.ShareLocationToContact(location);
                    return;
                }
                else if(action == actions[0] || action == actions[1] || action == actions[2])
                {
                    string startTs = DateTime.Now.ConvertToUnixTimestamp().ToString();
                    // The default is 15 minutes; the one-hour choice gives 60 and the eight-hour
                    // choice 480. Picking one hour therefore sets stopTs to the timestamp of now
                    // plus 60 minutes.
                    Int32 delta = 15;
                    if (action == actions[1])
                    {
                        delta = 60;
                    }
                    else if (action == actions[2])
                    {
                        delta = 480;
                    }
                    string stopTs = DateTime.Now.AddMinutes(delta).ConvertToUnixTimestamp().ToString();
                    // startTs and stopTs each read DateTime.Now separately, a few statements
                    // apart.
                    StringMessageRequest sharingUid = await App.RestCreateService().SharingStart(Trk.UID, startTs, stopTs);
                    await mapService.ShareContinuousLocationToContact(location, AppDefines.SharingLocationFrontendUrl + "/" + sharingUid.Content + "/" + stopTs);

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the MapStyleDefault.json embedded resource and applies it as the map style. If the
        /// resource cannot be opened or parsed, the style is set to null, which gives the map's
        /// default look.
        /// </summary>
        private void AlarmMapStyle(Boolean enableAlarmMapStyle)
        {
            try
            {
                var assembly = typeof(MapViewModel).GetTypeInfo().Assembly;
                // The resource name is built from its parts as
                // EvleVia.Resources.Map.MapStyleDefault.json.
                using (var mapJsonStream = new System.IO.StreamReader(assembly.GetManifestResourceStream(nameof(EvleVia) + "." + "Resources" + "." + "Map" + "." + "MapStyleDefault.json")))
                {
                    string jsonMapStyle = mapJsonStream.ReadToEnd();
                    
                    DeviceMap.MapStyle = MapStyle.FromJson(jsonMapStyle);
                }
            }
            catch (Exception)
            {
                DeviceMap.MapStyle = null;
            }
        }

        /// <summary>
        /// Applies a tracker pushed from elsewhere, but only when it has Trk's uid and Trk has a
        /// last message date. Trk must be set, because its UID is read first. A newer message date
        /// replaces Trk and an older one is ignored. With equal dates, only a changed TransportMode
        /// in the twin properties is taken; otherwise nothing happens. When it goes on, Trk ends up
        /// as the pushed object and DataChanged rebuilds pins and labels from it.
        /// </summary>
        public async Task OnTrackerUpdatedVm(EvoDeviceModel updatedTrk)
        {
            if(updatedTrk.UID == Trk.UID)
            {
                if (_tracker.DateLastMessage != null)
                {
                    if (updatedTrk.DateLastMessage > Trk.DateLastMessage)
                    {
                        Trk = updatedTrk;
                    }
                    else if (updatedTrk.DateLastMessage < Trk.DateLastMessage)
                    {
                        return;
                    }
                    else
                    {
                        if (updatedTrk.DeviceTwinProps?.TransportMode != Trk.DeviceTwinProps?.TransportMode)
                        {
                            Trk.DeviceTwinProps = updatedTrk.DeviceTwinProps;
                        }
                        else
                        {
                            return;
                        }
                    }

                    Trk = updatedTrk;

                    await DataChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the bindable state from Trk. The pin list is created if needed and always
        /// emptied, so with Trk null it ends empty. Otherwise it sets the lock, power supply and
        /// battery labels and keeps the screen on only during an alarm. It then makes one pin for
        /// the first telemetry, pushes the list to the map on the main thread and starts the camera
        /// move without waiting.
        /// </summary>
        private async Task DataChanged()
        {
            if (PinList == null)
            {
                PinList = new List<Pin>();
            }
            PinList.Clear();
            if (Trk != null)
            {
                AppLoading = true;
                Int32 _targetLayerZindex = 10; // Pin Z-order for multiple pins
                Point _anchorPoint = new Point(0.5, 0.5);
                
                try
                {
                    // Wrapped because DeviceTwinProps may be null or AlarmArmed may have no value.
                    // In that case .Value throws and the lock keeps its earlier state.
                    LockChangeValue(Trk.DeviceTwinProps.AlarmArmed.Value);
                }
                catch (Exception)
                { }

                // Compared with true, so a null flag shows the supply as off.
                if (Trk.PowerSupplyEnabled != true)
                {
                    PowerSupplyLabelFormatted = TranslationResources.PowerSupplyOff;
                    PowerSupplyIcon = "resource://EvleVia.Resources.supply_off.svg";
                }
                else
                {
                    PowerSupplyLabelFormatted = TranslationResources.PowerSupplyOn;
                    PowerSupplyIcon = "resource://EvleVia.Resources.supply_on.svg";
                }

                // Battery levels 3 and 4 show the low label; every other level, null included,
                // shows the ok label.
                if (Trk.BatteryLevelManaged == 3 || Trk.BatteryLevelManaged == 4)
                {
                    BatteryLabelFormatted = TranslationResources.BatteryEvoLow;
                }
                else
                {
                    BatteryLabelFormatted = TranslationResources.BatteryEvoOk;
                }

                try
                {
                    Device.BeginInvokeOnMainThread(() => DeviceDisplay.KeepScreenOn = Trk.IsAlarm == true);
                }
                catch (Exception)
                { }
                
                if (Trk.Telemetries != null)
                {
                    if (Trk.Telemetries.Count > 0)
                    {
                        // Main position pin with ZIndex 10, one above the alarm trail pins, so it
                        // draws on top. Its label is the telemetry time to the second.
                        var item = new Pin
                        {
                            Type = PinType.Place,
                            Label = Trk.DateMessageFormatString(Trk.Telemetries[0].DateTelemetry, "dd/MM/yyyy HH:mm.ss"),
                            Position = new Position(Trk.Telemetries[0].Latitude, Trk.Telemetries[0].Longitude),
                            Icon = Trk.MapIconDescriptor,
                            IsDraggable = false,
                            Rotation = 0f,
                            Transparency = 0f,
                            ZIndex = _targetLayerZindex, //0 (default) -> 9999 (top)
                            Anchor = _anchorPoint
                        };

                        if (String.IsNullOrWhiteSpace(item.Label))
                        {
                            item.Label = Trk.UID;
                        }

                        PinList.Add(item);
                    }
                }

                try
                {
                    // Posted rather than run inline, so the map pins change after this method has
                    // moved on.
                    Device.BeginInvokeOnMainThread(PinListSyncWithMap);
                }
                catch (Exception)
                {}
                AppLoading = false;
                _ = MoveMapToTrkPositionAsync();
            }
            AppLoading = false;
        }

        /// <summary>
        /// Copies PinList onto the map and sets the name, icons and police button from Trk. It
        /// returns early when there is no map, pins collection or Trk. Map pins are always cleared,
        /// but pins and the last-seen date are set only when telemetry exists. In an alarm with
        /// more than one telemetry it also adds a faded trail of alarm pins. An exception, such as
        /// a battery level outside TrackerBatteryImagePrefixSrc, silently stops the remaining
        /// updates.
        /// </summary>
        private void PinListSyncWithMap()
        {
            if (DeviceMap == null)
            {
                return;
            }
            if (DeviceMap.Pins == null)
            {
                return;
            }
            if (Trk == null)
            {
                return;
            }
            try
            {
                DeviceMap?.Pins?.Clear();
                if (Trk.Telemetries != null)
                {
                    if (Trk.Telemetries.Count > 0)
                    {
                        foreach (Pin item in PinList)
                        {
                            DeviceMap?.Pins?.Add(item);
                        }
                        // Minutes precision here, while pin labels include seconds.
                        LastSeenDateString = Trk.DateMessageFormatString(Trk.Telemetries[0].DateTelemetry, "dd/MM/yyyy HH:mm");
                    }
                }

                Name = Trk.FriendlyName;
                
                // Outside an alarm the blue icons are used and the police button is hidden. In an
                // alarm the white icons are used, and the button shows only if there is a position
                // to report.
                if(Trk.IsAlarm != true)
                {
                    PlateImgSrc = "plateid_blue.png";
                    StatusImgSrc = "park_blue.png";
                    TrkImgSrc = "tracker_blue.png";
                    BattImgSrc = "resource://EvleVia.Resources." + AppDefines.TrackerBatteryImagePrefixSrc[Trk.BatteryLevelManaged] + ".svg";
                    ShowCallPolice = false;
                }
                else
                {
                    PlateImgSrc = "plateid_white.png";
                    StatusImgSrc = "siren_white.png";
                    TrkImgSrc = "tracker_white.png";
                    BattImgSrc = "resource://EvleVia.Resources." + AppDefines.TrackerBatteryImagePrefixSrc[Trk.BatteryLevelManaged] + ".svg";
                    
                    if (Trk.Telemetries != null)
                    {
                        if (Trk.Telemetries.Count > 0)
                        {
                            ShowCallPolice = true;
                        }
                        else
                        {
                            ShowCallPolice = false;
                        }
                    }
                    else
                    {
                        ShowCallPolice = false;
                    }
                }
                try
                {
                    if (Trk != null)
                    {
                        if(Trk.Telemetries != null)
                        {
                            if (Trk.Telemetries.Count > 1)
                            {
                                // Trail pins come from up to the first five telemetries, index 0
                                // included, so the first trail pin sits under the main pin (ZIndex
                                // 10 against 9 here). Transparency starts at 0.4 and grows by 0.1
                                // per drawn pin, so three valid points give 0.4, 0.5 and 0.6.
                                if (Trk.IsAlarm == true)
                                {
                                    float pinTransparency = 0.4f;
                                    for (int i = 0; i < Math.Min(Trk.Telemetries.Count, 5); i++)
                                    {
                                        // Latitudes beyond 80 degrees and longitudes beyond 180
                                        // are skipped; a skipped point still does not advance
                                        // the transparency.
                                        if (Math.Abs(Trk.Telemetries[i].Latitude) > 80 || Math.Abs(Trk.Telemetries[i].Longitude) > 180)
                                        {
                                            continue;
                                        }
                                        Pin pinAlarm = new Pin()
                                        {
                                            Type = PinType.Place,
                                            Label = Trk.DateMessageFormatString(Trk.Telemetries[i].DateTelemetry, "dd/MM/yyyy HH:mm.ss"),
                                            Position = new Position(Trk.Telemetries[i].Latitude, Trk.Telemetries[i].Longitude),
                                            Icon = BitmapDescriptorFactory.FromBundle("alarmPinStill.png"),
                                            IsDraggable = false,
                                            Rotation = 0f,
                                            Transparency = pinTransparency,
                                            ZIndex = 9,
                                            Anchor = new Point(0.5, 0.5)
                                        };
                                        if (String.IsNullOrWhiteSpace(pinAlarm.Label))
                                        {
                                            pinAlarm.Label = Trk.UID;
                                        }
                                        DeviceMap?.Pins?.Add(pinAlarm);
                                        pinTransparency = pinTransparency + 0.1f;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }
            }
            catch (Exception)
            {
                // do nothing
            }
        }

        /// <summary>
        /// Synchronous form of MoveMapToTrkPositionAsync. It applies the map style, updates the
        /// no-position flags and posts an animated move to the first telemetry at MapCameraZoom, or
        /// to the fallback position at zoom 3 when there is none. Trk must not be null, since
        /// nothing here catches the exception.
        /// </summary>
        private void MoveMapToTrkPosition()
        {
            Boolean positionAvailable = Trk.Telemetries != null && Trk.Telemetries.Count > 0;
            AlarmMapStyle(Trk.IsAlarm == true && !positionAvailable);
            if (positionAvailable == false)
            {
                this.ChangePositionAvailable(false);
                var _centralMapPos = centralMapPos;
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(_centralMapPos, 3.0)), TimeSpan.FromMilliseconds(500));
                });
                return;
            }
            this.ChangePositionAvailable(true);
            var _pos = new Position(Trk.Telemetries[0].Latitude, Trk.Telemetries[0].Longitude);
            Device.BeginInvokeOnMainThread(() =>
            {
                DeviceMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(_pos, this.MapCameraZoom)), TimeSpan.FromMilliseconds(500));
            });
        }

        /// <summary>
        /// Recenters the camera with a 500 ms animation on the main thread, after updating the map
        /// style and the no-position flags. The target is the first telemetry at MapCameraZoom, or
        /// the fallback position at zoom 3.0 when there is no telemetry. While appearing is in
        /// progress the move is started without waiting; otherwise it is awaited. Exceptions, such
        /// as a null Trk, are swallowed.
        /// </summary>
        private async Task MoveMapToTrkPositionAsync()
        {
            Position _pos;
            try
            {
                Boolean positionAvailable = Trk.Telemetries != null && Trk.Telemetries.Count > 0;
                AlarmMapStyle(Trk.IsAlarm == true && !positionAvailable);
                if (positionAvailable == false)
                {
                    this.ChangePositionAvailable(false);
                    var _centralMapPos = centralMapPos;
                    await Device.InvokeOnMainThreadAsync(async () => await DeviceMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(_centralMapPos, 3.0)), TimeSpan.FromMilliseconds(500)));
                    return;
                }

                this.ChangePositionAvailable(true);
                _pos = new Position(Trk.Telemetries[0].Latitude, Trk.Telemetries[0].Longitude);

                if (OnAppearingInProgress)
                {
                    _ = Device.InvokeOnMainThreadAsync(async () => await DeviceMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(_pos, this.MapCameraZoom)), TimeSpan.FromMilliseconds(500)))?.ContinueWith(t => {
                    });
                    return;
                }
                else
                {
                    await Device.InvokeOnMainThreadAsync(async () => await DeviceMap.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(_pos, this.MapCameraZoom)), TimeSpan.FromMilliseconds(500)));
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sets both position flags to match. The static no-GPS picture shows only for a tracker
        /// that has no alarm and no position; its file name embeds ModelType, so a ModelType of 2
        /// gives parking_nogps2.png. In every other case the picture is cleared and hidden.
        /// </summary>
        private void ChangePositionAvailable(Boolean available)
        {
            this.PositionAvailable = available;
            this.PositionNotAvailable = !available;

            if (Trk.IsAlarm != true && available == false)
            {
                NoPositionImage = String.Format("parking_nogps{0}.png", Trk.ModelType);
                NoPositionStaticImageVisibility = true;
            }
            else
            {
                NoPositionImage = String.Empty;
                NoPositionStaticImageVisibility = false;
            }
        }
    }
}
