/*
 * Holds the response of the device telemetry API: the device, its list of telemetry readings and
 * the last self-test. Each reading maps Italian JSON keys onto English property names for
 * position, speed, GSM, power and GPIO state.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using EvleVia.Services;

namespace EvleVia.Models
{
    //Classi Input e Output API

    //Oggetto ritornato da API telemetries/devices/idDevice
    public class DeviceTelemetryResponse
    {
        [JsonProperty("device")]
        public EvoDeviceModel Device { get; set; }

        [JsonProperty("telemetries")]
        public List<TelemetryData> Telemetries { get; set; }

        /// <summary>
        /// Required.Default lets the key be absent or null on read. NullValueHandling.Include
        /// writes an explicit null for LastTest when serializing, even if global settings would
        /// drop nulls.
        /// </summary>
        [JsonProperty("lastTest", Required = Required.Default, NullValueHandling = NullValueHandling.Include)]
        public SelfTest LastTest { get; set; }
    }

    public class TelemetryData
    {
        [JsonProperty("idTelemetry")]
        public long IdTelemetry { get; set; }

        [JsonProperty("anno")]
        public int Year { get; set; }

        [JsonProperty("idDevice")]
        public string DeviceUid { get; set; }

        /// <summary>
        /// IdCommand, BatteryLevel and PowerSupplyLevel are nullable, so a JSON null is accepted
        /// for them. A null on any non-nullable value here, such as velocita, makes Newtonsoft fail
        /// the conversion.
        /// </summary>
        [JsonProperty("idComando")]
        public long? IdCommand { get; set; }

        [JsonProperty("dataTelemetria")]
        public DateTime DateTelemetry { get; set; }

        /// <summary>
        /// Byte-typed values (position type, battery and both GPIO states) only accept 0 to 255,
        /// and a larger number fails deserialization.
        /// </summary>
        [JsonProperty("tipoPosizione")]
        public byte PositionType { get; set; }

        [JsonProperty("latitudine")]
        public double Latitude { get; set; }

        [JsonProperty("longitudine")]
        public double Longitude { get; set; }

        [JsonProperty("velocita")]
        public int Speed { get; set; }

        [JsonProperty("direzione")]
        public int Angle { get; set; }

        //"B1900255|0,000000|0,000000|20221225,092047|04/09/1906|00/01/2005|07/09/2006|03/01/2006|27/02/2007|05/07/2011|01/01/2008|20|0|0|0"
        [JsonProperty("datiCriptati")]
        public string EncryptedData { get; set; }

        //"FIX_HDOP|FIX_DOP|FIX_DIST|FIX_TIME|FIX_UTC|FIX_SATNUM|MOTO"
        [JsonProperty("accuratezza")]
        public string Accuracy { get; set; }

        [JsonProperty("segnaleGsm")]
        public int GsmSignal { get; set; }

        [JsonProperty("operatoreGsm")]
        public int GsmOperator { get; set; }

        [JsonProperty("batteria")]
        public byte? BatteryLevel { get; set; }

        [JsonProperty("tensioneAlimentazione")]
        public int? PowerSupplyLevel { get; set; }

        [JsonProperty("statoIngresso")]
        public byte InputGpioValue { get; set; }

        [JsonProperty("statoUscita")]
        public byte OutputGpioValue { get; set; }
    }
}
