/*
 * Represents one tracker device as deserialized from the service, plus display values derived from
 * it. After the raw fields are filled, DataParsingAndConversion must be called to refresh the
 * cached battery step, status label, firmware update flag and last message text. That same call
 * decrypts telemetries in place and rebuilds the map icon. Those steps read DeviceTwinProps,
 * Telemetries, IsAlarm and ModelType. Getters such as FwVersionNum, TransportModeAvailable,
 * SelftestAvailable and AlarmCallsMonthLeft recompute on every read. PhotoPath searches the local
 * photo folder and may call the blob storage picture service on a get, recording synced ids in a
 * static collection on App.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using EvleVia.Converters;
using EvleVia.Helpers;
using EvleVia.Resources;
using EvleVia.Services;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace EvleVia.Models
{
    public class EvoDeviceModel : BaseModel
    {
        #region Rest Model

        [JsonProperty("idDevice")]
        public string UID { get; set; }

        [JsonProperty("idUtente")]
        public int IdUtente { get; set; }

        [JsonProperty("idBrand")]
        public int IdBrand { get; set; }

        [JsonProperty("statoDevice")]
        public int StatoDevice { get; set; }

        [JsonProperty("ccid")]
        public string Ccid { get; set; }

        [JsonProperty("isDatiCriptati")]
        public bool DataAreCrypt { get; set; }

        [JsonProperty("chiaveGPS")]
        public string GpsKey { get; set; }

        [JsonProperty("chiaveCRYPT")]
        public string CryptKey { get; set; }

        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("hwVersion")]
        public string HwVersion { get; set; }

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("modelloTipo")]
        public int ModelType { get; set; }

        [JsonProperty("dataUltimoMessaggio")]
        public DateTime? DateLastMessage { get; set; }

        [JsonProperty("dataScadenzaAbbonamento")]
        public DateTime? DateSubscriptionExpiration { get; set; }

        /// <summary>
        /// Unlike the other dates this one is not nullable, so a reply without the key leaves
        /// default(DateTime).
        /// </summary>
        [JsonProperty("dataProbisioning")]
        public DateTime DateProvisioning { get; set; }

        [JsonProperty("dataInstallazione")]
        public DateTime? DateInstallation { get; set; }

        [JsonProperty("dataPrimoPairing")]
        public DateTime? DateFirstPairing { get; set; }

        [JsonProperty("dataUltimoPairing")]
        public DateTime? DateLastPairing { get; set; }

        [JsonProperty("dataUltimaChiamata")]
        public DateTime? DateLastAlarmCall { get; set; }

        /// <summary>
        /// Raw level as a byte. BatteryConvert turns it into the icon step stored in
        /// BatteryLevelManaged.
        /// </summary>
        [JsonProperty("batteria")]
        public byte? BatteryLevel { get; set; }

        [JsonProperty("tensioneAlimentazione")]
        public int? PowerSupplyLevel { get; set; }

        [JsonProperty("AlimentazioneCollegata")]
        public bool? PowerSupplyEnabled { get; set; }

        [JsonProperty("KmPercorsi")]
        public int? KmTripCounter { get; set; }

        [JsonProperty("segnaleGsm")]
        public int? GsmSignal { get; set; }

        [JsonProperty("operatoreGsm")]
        public int? GsmOperator { get; set; }

        [JsonProperty("nChiamateRimanenti")]
        public int? AlarmCallsLeft { get; set; }

        [JsonProperty("isAllarme")]
        public bool? IsAlarm { get; set; }

        /// <summary>
        /// The fields below back cached values, filled by DataParsingAndConversion and
        /// TrackerMapIconCreator rather than by Json.
        /// </summary>
        private DeviceTwin deviceTwinProps;
        private List<TelemetryData> telemetries;
        private SelfTest lastTest;
        private bool fotaShouldBeExecuted;
        private BitmapDescriptor mapIconDescriptor;
        private string lastMessageFormatted;
        private int batteryLevelManaged;
        private string statusLabelFormatted;
        /// <summary>
        /// Same file as photoPath's starting value. The PhotoPath setter restores it when given a
        /// blank path.
        /// </summary>
        private readonly string noPhotoAvailable = "foto_moto_nocamera.png";
        private string photoPath = "foto_moto_nocamera.png";

        public DeviceTwin DeviceTwinProps
        {
            get => deviceTwinProps;
            set => SetProperty(ref deviceTwinProps, value);
        }

        public List<TelemetryData> Telemetries
        {
            get => telemetries;
            set => SetProperty(ref telemetries, value);
        }

        public SelfTest LastTest
        {
            get => lastTest;
            set => SetProperty(ref lastTest, value);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates an empty twin and telemetry list so later getters do not meet null, then builds
        /// a first map icon. Deserialization fills properties after this runs, so that icon
        /// reflects ModelType 0 and no alarm until TrackerMapIconCreator runs again.
        /// </summary>
        public EvoDeviceModel()
        {
            DeviceTwinProps = new DeviceTwin();
            Telemetries = new List<TelemetryData>();
            TrackerMapIconCreator();
        }

        /// <summary>
        /// FriendlyName wins unless it is null, empty or whitespace; then the raw UID is returned.
        /// </summary>
        public string NameOrUid
        {
            get
            {
                string name = UID;
                if (!string.IsNullOrWhiteSpace(FriendlyName))
                {
                    name = FriendlyName;
                }

                return name;
            }
        }

        /// <summary>
        /// Like NameOrUid, but the UID fallback is passed through
        /// UidLastNumbersConverter.ConvertValue.
        /// </summary>
        public string NameOrTruncatedUid
        {
            get
            {
                string name;
                if (!string.IsNullOrWhiteSpace(FriendlyName))
                {
                    name = FriendlyName;
                }
                else
                {
                    name = UidLastNumbersConverter.ConvertValue(UID);
                }
                return name;
            }
        }

        public int[]FwVersionNum
        {
            get
            {
                int[] ret = { 0, 0, 0 };
                try
                {
                    // The null-conditional makes a null FirmwareVersion compare as false, so the
                    // zeros are kept.
                    if (FirmwareVersion?.Length>=1)
                    {
                        string[] versionParts = FirmwareVersion.Split('.');
                        if (versionParts != null && versionParts.Length > 0) { 

                            for (int i = 0; i < Math.Min(versionParts.Length,3); i++)
                            {
                                // A part that is not a number, such as "b" in "3.b", makes
                                // TryParse write 0 into that slot.
                                int.TryParse(versionParts[i], out ret[i]);
                            }
                        }                        
                    }

                }
                catch (Exception)
                {

                }
                return ret;
            }
        }

        public bool TransportModeAvailable
        {
            get
            {
                bool available = false;
                var fw = FwVersionNum;
                // Firmware 3.8 or later: "3.8" and "4.2" give true, "3.4" gives false.
                if (fw[0] > 3 || (fw[0] == 3 && fw[1] >= 8))
                {
                    available = true;
                }

                return available;
            }
        }

        /// <summary>
        /// True only when LastTest exists and its IdTest is positive.
        /// </summary>
        public bool HasSelftestReport
        {
            get
            {
                bool reportAvail = false;
                if (LastTest != null)
                {
                    if (LastTest.IdTest > 0)
                    {
                        reportAvail = true;

                    }
                }
                return reportAvail;
            }
        }

        /// <summary>
        /// HwVersion must be non-null, otherwise Split throws outside any try. Hardware 3 with
        /// firmware 3.3.5 or later passes, as does any firmware 3.4 or later.
        /// </summary>
        public bool SelftestAvailable
        {
            get
            {

                int hwVersion;
                // Only the part before the first dot counts, so "3.1" gives 3. A non-numeric part
                // leaves hwVersion at 0.
                int.TryParse(HwVersion.Split('.')[0], out hwVersion);

                var fw = FwVersionNum;
                // Example: hardware "3" with firmware "3.3.5" passes. Hardware "2" with "3.3.9"
                // fails. Firmware "3.4" or "4.0" passes on any hardware.
                if ((hwVersion == 3 && fw[0] == 3 && fw[1] == 3 && fw[2] >= 5) || fw[0] > 3 || (fw[0] == 3 && fw[1] > 3))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// False only while LastTest reports a test in progress. A null LastTest gives true.
        /// </summary>
        public bool MapShouldBeShown
        {
            get
            {
                bool ret = false;
                if (LastTest?.TestInProgress == true)
                {
                    ret = true;
                }

                return !ret;
            }
        }

        public bool FotaShouldBeExecuted
        {
            get => fotaShouldBeExecuted;
            set => SetProperty(ref fotaShouldBeExecuted, value);
        }

        /// <summary>
        /// Group types 3 and 4 have no call limit. When the last call fell in a different month
        /// (or the same month of another year), the default allowance is shown instead of the
        /// stored count.
        /// </summary>
        public string AlarmCallsMonthLeft
        {
            get
            {
                if (App.UserInfo?.GroupType == 3 || App.UserInfo?.GroupType == 4)
                {
                    return TranslationResources.AlarmPhoneCallsLeftNoLimits;
                }

                if (DateLastAlarmCall != null)
                {
                    // The stored date is compared as is with the UTC clock's month and year, so
                    // its Kind is not taken into account.
                    if ((((DateTime)DateLastAlarmCall).Month != DateTime.UtcNow.Month) || ((DateTime)DateLastAlarmCall).Year != DateTime.UtcNow.Year)
                    {
                        return AppDefines.AlarmCallsLeftDefaultValue.ToString();
                    }
                }


                // A null AlarmCallsLeft skips this check, and ToString on an empty int? then gives
                // "".
                if (AlarmCallsLeft < 0)
                {
                    return "0";
                }

                return AlarmCallsLeft.ToString();

            }
        }

        public string PhotoPath
        {
            get
            {
                bool defaultPhotoApplied = false;
                // A blank UID skips both lookups and returns the current photoPath.
                if (!string.IsNullOrWhiteSpace(UID))
                {
                    var file = Path.Combine(AppDefines.TrackerPhotoDefaultFolder, UID ?? "");

                    #region Check se c'è una Foto scelta in app e se c'è la utilizzo
                    try
                    {
                        // Takes the first file whose full path contains the folder joined with
                        // UID, for example that folder's UID.jpg. With no match, First throws,
                        // which lands in the catch and leaves defaultPhotoApplied false.
                        var fileName = Directory.GetFiles(AppDefines.TrackerPhotoDefaultFolder)
                            .Where(f => f.Contains(file)).First();

                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            // These getter paths write the field directly, not through
                            // SetProperty.
                            photoPath = fileName;
                            defaultPhotoApplied = true;
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    #endregion

                    #region Controllo se c'è una foto salvata nel blob storage e tramite la lista statica verifico se è già stata scaricata prima

                    try
                    {
                        // The service is called when no local photo was found, or when this UID is
                        // not yet in App.PictureSyncWithBlobStorageExecuted. After a successful
                        // call the UID is added there, so later reads that find a local file skip
                        // the service.
                        if (!defaultPhotoApplied || !App.PictureSyncWithBlobStorageExecuted.Contains(UID))
                        {
                            var svc = new BlobStoragePictureService();
                            bool picServiceOk = svc.DownloadPicture(UID, IdUtente, file);
                            if (picServiceOk)
                            {
                                photoPath = file;
                                App.PictureSyncWithBlobStorageExecuted.Add(UID);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ignored
                    }

                    #endregion
                }

                //Se non ci sono ancora foto utilizzo la versione di default
                return photoPath;
            }
            // A null or whitespace value resets the path to the no-photo image.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetProperty(ref photoPath, noPhotoAvailable);
                }
                else
                {
                    SetProperty(ref photoPath, value);
                }
            }
        }

        public BitmapDescriptor MapIconDescriptor
        {
            get => mapIconDescriptor;
            set => SetProperty(ref mapIconDescriptor, value);
        }

        public string LastMessageFormatted
        {
            get => lastMessageFormatted;
            set => SetProperty(ref lastMessageFormatted, value);
        }

        public int BatteryLevelManaged
        {
            get => batteryLevelManaged;
            set => SetProperty(ref batteryLevelManaged, value);
        }

        public string StatusLabelFormatted
        {
            get => statusLabelFormatted;
            set => SetProperty(ref statusLabelFormatted, value);
        }

        public string TrackerBatteryIcon
        {
            get
            {
                string ret = "";
                if (BatteryLevelManaged <= AppDefines.TrackerBatteryImagePrefixSrc.Length)
                {
                    ret = $"resource://EvleVia.Resources." +
                                    $"{AppDefines.TrackerBatteryImagePrefixSrc[BatteryLevelManaged]}" +
                                    $".svg";
                }

                return ret;
            }
        }

        public string SvgModelGray => SvgModelImage();

        public string SvgModelRed => SvgModelImage(true);

        /// <summary>
        /// ModelType indexes VehicleTypeImageSrc directly, so it must be a valid index of that
        /// table. With isRedColor true the path ends in "-red.svg", otherwise in "-gray.svg".
        /// </summary>
        public string SvgModelImage(bool isRedColor = false)
        {
            string color = "gray";
            if (isRedColor)
            {
                color = "red";
            }
            return $"resource://EvleVia.Resources.VehiclesIcons." +
                       $"{AppDefines.VehicleTypeImageSrc[ModelType]}-" +
                       $"{color}.svg";
        }

        /// <summary>
        /// Shows unlocked unless the twin reports the alarm armed. When armed, an active alarm
        /// picks the alarm icon and anything else picks the locked icon. IsAlarm without arming
        /// still gives unlocked.
        /// </summary>
        public string LockImageSvgSource
        {
            get
            {
                string lockImageSource = "resource://EvleVia.Resources.Map.map-unlocked.svg";
                if (DeviceTwinProps != null)
                {
                    if (DeviceTwinProps.AlarmArmed == true)
                    {
                        if (IsAlarm == true)
                        {
                            lockImageSource = "resource://EvleVia.Resources.Map.map-alarm.svg";
                        }
                        else
                        {
                            lockImageSource = "resource://EvleVia.Resources.Map.map-locked.svg";
                        }
                    }
                }


                return lockImageSource;
            }
        }

        /// <summary>
        /// The battery, status and firmware flags are set first. An exception in a later step, such
        /// as decryption, skips the remaining steps without a message, including the map icon.
        /// </summary>
        public void DataParsingAndConversion()
        {
            try
            {
                BatteryLevelManaged = BatteryConvert();
                StatusLabelFormatted = StatusLabelConvert();
                FotaShouldBeExecuted = FotaCheckUpdatePending();
                if (Telemetries != null && Telemetries.Count > 0)
                {
                    //Dati criptati
                    for (int i = 0; i < Telemetries.Count; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(Telemetries[i].EncryptedData))
                        {
                            // Replaces each encrypted entry in place with the result of decryption
                            // using GpsKey. Entries without EncryptedData are kept as they are.
                            Telemetries[i] = GpsDataCrypt.DecryptEncryptedTelemetryData(Telemetries[i], GpsKey);
                        }
                    }
                    // Only the first telemetry is checked. A latitude that truncates to 98,
                    // meaning 98.0 up to below 99, shows the no-data message instead of a date.
                    if (((int)Telemetries[0].Latitude) == 98)
                    {
                        LastMessageFormatted = TranslationResources.PairingNoDataMessage;
                    }
                    else
                    {
                        var newDateMessage = LastMessageFormatString();
                        // Assigns only when the text differs from the current one.
                        if (!string.Equals(newDateMessage, LastMessageFormatted))
                        {
                            LastMessageFormatted = newDateMessage;
                        }
                    }
                }
                else
                {
                    LastMessageFormatted = TranslationResources.PairingNoDataMessage;
                }

                TrackerMapIconCreator();
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// Maps the raw level to an icon step. Above 70 gives 1, 41 to 70 gives 2, 21 to 40 gives
        /// 3, and 0 to 20 gives 4. For example, 55 gives 2, and a null level counts as 0 and gives
        /// 4.
        /// </summary>
        private int BatteryConvert()
        {
            int? batteryLevel = BatteryLevel;
            if (batteryLevel == null)
            {
                batteryLevel = 0;
            }

            if (batteryLevel > 70)
            {
                return 1;
            }

            if (batteryLevel > 40)
            {
                return 2;
            }

            if (batteryLevel > 20)
            {
                return 3;
            }

            if (batteryLevel >= 0)
            {
                return 4;
            }

            return 0;
        }

        /// <summary>
        /// An active alarm takes priority over the arming state. Without a twin the label is empty.
        /// </summary>
        private string StatusLabelConvert()
        {
            if (IsAlarm == true)
            {
                return TranslationResources.StatusAlarm;
            }

            if (DeviceTwinProps != null)
            {
                if (DeviceTwinProps.AlarmArmed == true)
                {
                    return TranslationResources.StatusProtectionOn;
                }
                else
                {
                    return TranslationResources.StatusProtectionOff;
                }
            }

            return "";
        }

        private string LastMessageFormatString()
        {
            return DateMessageFormatString(DateLastMessage);
        }

        /// <summary>
        /// A null dateTime gives an empty text. The result uses the local time zone.
        /// </summary>
        public string DateMessageFormatString(DateTime? dateTime, string format = "dd/MM/yyyy HH:mm.ss")
        {
            DateTime? tmpDate = null;
            if (string.IsNullOrWhiteSpace(format))
            {
                format = "dd/MM/yyyy HH:mm.ss";
            }

            try
            {
                // Casting a null value throws InvalidOperationException. The catch leaves tmpDate
                // null, so the result is empty.
                tmpDate = ((DateTime)dateTime).ToLocalTime();
            }
            catch (Exception)
            {

            }

            return tmpDate?.ToString(format) ?? string.Empty;
        }

        /// <summary>
        /// True when the twin reports a non-blank firmware version that differs, as an exact string
        /// comparison, from FirmwareVersion. For example, "3.8" against "3.8.0" counts as pending.
        /// </summary>
        public bool FotaCheckUpdatePending()
        {
            bool ret = false;
            if (DeviceTwinProps != null)
            {
                if (!string.IsNullOrWhiteSpace(DeviceTwinProps.FirmwareVersion))
                {
                    if (FirmwareVersion != DeviceTwinProps.FirmwareVersion)
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Picks the bundled map icon name from the vehicle type with dashes removed and from the
        /// alarm, speed and arming state.
        /// </summary>
        public void TrackerMapIconCreator()
        {
            string modelTypeString = AppDefines.VehicleTypeImageSrc[ModelType].Replace("-", "");

            double speed = 0;
            if (Telemetries != null && Telemetries.Count > 0)
            {
                speed = Telemetries[0].Speed;
            }

            if (IsAlarm == true)
            {
                // Movement
                if (Math.Abs(speed) >= AppDefines.TrackerSpeedMinimum)
                {
                    // Adding 15 before the later floor to a multiple of 30 rounds the angle to the
                    // nearest 30-degree step. For example, 100 becomes 115, which floors to 90,
                    // giving "alarm_<type>_90.png". An angle of 20 becomes 35 and gives step 30.
                    int currentCourse = Telemetries[0].Angle + 15;

                    while (currentCourse < 0)
                        currentCourse += 360;
                    while (currentCourse > 360)
                        currentCourse -= 360;

                    // In base al numero pari più vicino restituisco il file
                    int courseStep = (currentCourse / 30) * 30;
                    // Only a course of exactly 360 floors to 360. It is folded to 0, so steps run
                    // from 0 to 330.
                    if (courseStep > 330) courseStep = 0;
                    MapIconDescriptor = BitmapDescriptorFactory.FromBundle($"alarm_{modelTypeString}_{courseStep}.png");
                }
                else
                {
                    MapIconDescriptor = BitmapDescriptorFactory.FromBundle(
                        $"alarm_{modelTypeString}_still.png");
                }
            }
            else
            {
                string tmpFileName = $"unlock_{modelTypeString}.png";
                // Without an alarm, the armed state picks the lock icon and anything else the
                // unlock icon.
                if (DeviceTwinProps?.AlarmArmed == true)
                {
                    tmpFileName = $"lock_{modelTypeString}.png";
                }


                MapIconDescriptor = BitmapDescriptorFactory.FromBundle(tmpFileName);

            }
        }

        #endregion
    }
}
