/*
 * Models a device's configuration in two forms. DeviceTwin reads the reported values; all of them
 * are nullable, so a key missing from the JSON stays null. DeviceTwinPatch writes changes, pairing
 * each value with a boolean Set flag under a "set"-prefixed key. Most settings use the same JSON
 * key in both types, including "fineNorribexTimestamp" for the fine-tracking timestamp.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using EvleVia.Services;

namespace EvleVia.Models
{
    public class DeviceTwin
    {
        [JsonProperty("alarmArmed")]
        public bool? AlarmArmed { get; set; }

        [JsonProperty("alarmCommand")]
        public long? AlarmCommand { get; set; }

        [JsonProperty("fineNorribexTimestamp")]
        public int? FineTrackingTimestamp { get; set; }

        [JsonProperty("crashDetection")]
        public bool? CrashDetection { get; set; }

        [JsonProperty("powerCutDetection")]
        public bool? PowerCutDetection { get; set; }

        [JsonProperty("jammerDetection")]
        public bool? JammerDetection { get; set; }

        [JsonProperty("timemovementDetection")]
        public bool? TimeMovementDetection { get; set; }

        [JsonProperty("timemovementTable")]
        public string TimeMovementTable { get; set; }

        [JsonProperty("maxSpeedDetection")]
        public int? MaxSpeedDetection { get; set; }

        [JsonProperty("lowVoltageDetection")]
        public int? LowVoltageDetection { get; set; }

        [JsonProperty("accelerometerSensitivity")]
        public int? AccelerometerSensitivity { get; set; }

        [JsonProperty("accelerometerTimeout")]
        public int? AccelerometerTimeout { get; set; }

        /// <summary>
        /// Without a JsonProperty attribute this maps to the JSON key "TransportMode", the property
        /// name itself.
        /// </summary>
        public int? TransportMode { get; set; }

        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// DeviceType and FirmwareVersion have no counterpart in DeviceTwinPatch, so a patch cannot
        /// carry them.
        /// </summary>
        [JsonProperty("DeviceType")]
        public string DeviceType { get; set; }

        //["CicloID"] = "GRP25586"
        [JsonProperty("CicloID")]
        public string CicloID { get; set; }

        /// <summary>
        /// Starting TransportMode at 0 means a twin whose JSON has no TransportMode key reports 0
        /// rather than null, unlike every other member here.
        /// </summary>
        public DeviceTwin()
        {
            TransportMode = 0;
        }
    }

    /// <summary>
    /// Every member is written when serialized, since only the two strings can be null. A value
    /// left untouched goes out as false or 0 beside its Set flag, which itself stays false unless
    /// assigned.
    /// </summary>
    public class DeviceTwinPatch
    {
        [JsonProperty("setAlarmArmed")]
        public bool SetAlarmArmed { get; set; }

        [JsonProperty("alarmArmed")]
        public bool AlarmArmed { get; set; }

        [JsonProperty("setAlarmCommand")]
        public bool SetAlarmCommand { get; set; }

        [JsonProperty("alarmCommand")]
        public long AlarmCommand { get; set; }

        [JsonProperty("setFineTrackingTimestamp")]
        public bool SetFineTrackingTimestamp { get; set; }

        [JsonProperty("fineNorribexTimestamp")]
        public int FineTrackingTimestamp { get; set; }

        [JsonProperty("setCrashDetection")]
        public bool SetCrashDetection { get; set; }

        [JsonProperty("crashDetection")]
        public bool CrashDetection { get; set; }

        [JsonProperty("setPowerCutDetection")]
        public bool SetPowerCutDetection { get; set; }

        [JsonProperty("powerCutDetection")]
        public bool PowerCutDetection { get; set; }

        [JsonProperty("setJammerDetection")]
        public bool SetJammerDetection { get; set; }

        [JsonProperty("jammerDetection")]
        public bool JammerDetection { get; set; }

        [JsonProperty("setTimemovementDetection")]
        public bool SetTimeMovementDetection { get; set; }

        [JsonProperty("timemovementDetection")]
        public bool TimeMovementDetection { get; set; }

        [JsonProperty("setTimemovementTable")]
        public bool SetTimeMovementTable { get; set; }

        [JsonProperty("timemovementTable")]
        public string TimeMovementTable { get; set; }

        [JsonProperty("setMaxSpeedDetection")]
        public bool SetMaxSpeedDetection { get; set; }

        [JsonProperty("maxSpeedDetection")]
        public int MaxSpeedDetection { get; set; }

        [JsonProperty("setLowVoltageDetection")]
        public bool SetLowVoltageDetection { get; set; }

        [JsonProperty("lowVoltageDetection")]
        public int LowVoltageDetection { get; set; }

        [JsonProperty("setAccelerometerSensitivity")]
        public bool SetAccelerometerSensitivity { get; set; }

        [JsonProperty("accelerometerSensitivity")]
        public int AccelerometerSensitivity { get; set; }

        [JsonProperty("setAccelerometerTimeout")]
        public bool SetAccelerometerTimeout { get; set; }

        [JsonProperty("accelerometerTimeout")]
        public int AccelerometerTimeout { get; set; }

        [JsonProperty("setCicloID")]
        public bool SetCicloID { get; set; }

        /// <summary>
        /// The key here is "cicloID", while DeviceTwin uses "CicloID"; likewise "transportMode"
        /// below differs in case from the twin's "TransportMode".
        /// </summary>
        [JsonProperty("cicloID")]
        public string CicloID { get; set; }

        [JsonProperty("setTransportMode")]
        public bool SetTransportMode { get; set; }

        [JsonProperty("transportMode")]
        public int TransportMode { get; set; }
    }
}
