// Stand-in for the tracker backend: the records it keeps, serialized with the JSON keys the app's models read.
using Newtonsoft.Json;

namespace Backend
{
    /// <summary>An account (UserModel keys); the password and activation flag are read from the seed but never sent.</summary>
    public class User
    {
        [JsonProperty("idUtente")] public int UserId { get; set; }
        [JsonProperty("webapiEmail")] public string Email { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("active")] public bool Active { get; set; } = true;
        [JsonProperty("nome")] public string Name { get; set; }
        [JsonProperty("cognome")] public string Surname { get; set; }
        [JsonProperty("via")] public string Street { get; set; }
        [JsonProperty("cap")] public string PostalCode { get; set; }
        [JsonProperty("citta")] public string City { get; set; }
        [JsonProperty("provincia")] public string Region { get; set; }
        [JsonProperty("nazione")] public string Language { get; set; }
        [JsonProperty("codiceFiscale")] public string FiscalCode { get; set; }
        [JsonProperty("partitaIva")] public string VatNumber { get; set; }
        [JsonProperty("numeroCellulare")] public string PhoneNumber { get; set; }
        [JsonProperty("isNumeroCellulareAttivo")] public bool PhoneVerified { get; set; }
        [JsonProperty("nTentativiErrati")] public int WrongAttempts { get; set; }
        [JsonProperty("nDevices")] public int NDevices { get; set; }
        [JsonProperty("nPhones")] public int NPhones { get; set; }
        [JsonProperty("tipoGruppo")] public int GroupType { get; set; } = 1;
        /// <summary>Device limit (the app raises it to at least 3).</summary>
        [JsonProperty("ruoliGruppo")] public int DevicesMax { get; set; } = 3;

        public bool ShouldSerializePassword() => false;
        public bool ShouldSerializeActive() => false;
    }

    /// <summary>A tracker as the app's EvoDeviceModel reads it; IdUtente 0 means paired to nobody.</summary>
    public class Device
    {
        [JsonProperty("idDevice")] public string Uid { get; set; }
        [JsonProperty("idUtente")] public int IdUtente { get; set; }
        [JsonProperty("idBrand")] public int IdBrand { get; set; } = 1;
        [JsonProperty("statoDevice")] public int StatoDevice { get; set; } = 1;
        [JsonProperty("ccid")] public string Ccid { get; set; }
        [JsonProperty("isDatiCriptati")] public bool DataAreCrypt { get; set; }
        [JsonProperty("chiaveGPS")] public string GpsKey { get; set; }
        [JsonProperty("chiaveCRYPT")] public string CryptKey { get; set; }
        [JsonProperty("firmwareVersion")] public string FirmwareVersion { get; set; }
        [JsonProperty("hwVersion")] public string HwVersion { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        [JsonProperty("serialNumber")] public string SerialNumber { get; set; }
        [JsonProperty("modelloTipo")] public int ModelType { get; set; }
        [JsonProperty("dataUltimoMessaggio")] public DateTime? DateLastMessage { get; set; }
        [JsonProperty("dataScadenzaAbbonamento")] public DateTime? DateSubscriptionExpiration { get; set; }
        [JsonProperty("dataProbisioning")] public DateTime DateProvisioning { get; set; }
        [JsonProperty("dataInstallazione")] public DateTime? DateInstallation { get; set; }
        [JsonProperty("dataPrimoPairing")] public DateTime? DateFirstPairing { get; set; }
        [JsonProperty("dataUltimoPairing")] public DateTime? DateLastPairing { get; set; }
        [JsonProperty("dataUltimaChiamata")] public DateTime? DateLastAlarmCall { get; set; }
        [JsonProperty("batteria")] public byte? BatteryLevel { get; set; }
        [JsonProperty("tensioneAlimentazione")] public int? PowerSupplyLevel { get; set; }
        [JsonProperty("AlimentazioneCollegata")] public bool? PowerSupplyEnabled { get; set; }
        [JsonProperty("KmPercorsi")] public int? KmTripCounter { get; set; }
        [JsonProperty("segnaleGsm")] public int? GsmSignal { get; set; }
        [JsonProperty("operatoreGsm")] public int? GsmOperator { get; set; }
        [JsonProperty("nChiamateRimanenti")] public int? AlarmCallsLeft { get; set; }
        [JsonProperty("isAllarme")] public bool? IsAlarm { get; set; } = false;
    }

    /// <summary>Twin properties (DeviceTwin keys); unset ones stay null and are left out.</summary>
    public class Twin
    {
        [JsonProperty("alarmArmed")] public bool? AlarmArmed { get; set; }
        [JsonProperty("alarmCommand")] public long? AlarmCommand { get; set; }
        [JsonProperty("fineNorribexTimestamp")] public int? FineTrackingTimestamp { get; set; }
        [JsonProperty("crashDetection")] public bool? CrashDetection { get; set; }
        [JsonProperty("powerCutDetection")] public bool? PowerCutDetection { get; set; }
        [JsonProperty("jammerDetection")] public bool? JammerDetection { get; set; }
        [JsonProperty("timemovementDetection")] public bool? TimeMovementDetection { get; set; }
        [JsonProperty("timemovementTable")] public string TimeMovementTable { get; set; }
        [JsonProperty("maxSpeedDetection")] public int? MaxSpeedDetection { get; set; }
        [JsonProperty("lowVoltageDetection")] public int? LowVoltageDetection { get; set; }
        [JsonProperty("accelerometerSensitivity")] public int? AccelerometerSensitivity { get; set; }
        [JsonProperty("accelerometerTimeout")] public int? AccelerometerTimeout { get; set; }
        [JsonProperty("TransportMode")] public int? TransportMode { get; set; }
        [JsonProperty("firmwareVersion")] public string FirmwareVersion { get; set; }
        [JsonProperty("DeviceType")] public string DeviceType { get; set; }
        [JsonProperty("CicloID")] public string CicloID { get; set; }

        public Twin Clone() => JsonConvert.DeserializeObject<Twin>(JsonConvert.SerializeObject(this));
    }

    /// <summary>One position report (TelemetryData keys).</summary>
    public class Telemetry
    {
        [JsonProperty("idTelemetry")] public long IdTelemetry { get; set; }
        [JsonProperty("anno")] public int Year { get; set; }
        [JsonProperty("idDevice")] public string DeviceUid { get; set; }
        [JsonProperty("idComando")] public long? IdCommand { get; set; }
        [JsonProperty("dataTelemetria")] public DateTime DateTelemetry { get; set; }
        [JsonProperty("tipoPosizione")] public byte PositionType { get; set; } = 1;
        [JsonProperty("latitudine")] public double Latitude { get; set; }
        [JsonProperty("longitudine")] public double Longitude { get; set; }
        [JsonProperty("velocita")] public int Speed { get; set; }
        [JsonProperty("direzione")] public int Angle { get; set; }
        /// <summary>"lat;lon;angle;speed", each part AES-encrypted with the tracker's chiaveGPS (see GpsDataCrypt).</summary>
        [JsonProperty("datiCriptati")] public string EncryptedData { get; set; }
        [JsonProperty("accuratezza")] public string Accuracy { get; set; }
        [JsonProperty("segnaleGsm")] public int GsmSignal { get; set; }
        [JsonProperty("operatoreGsm")] public int GsmOperator { get; set; }
        [JsonProperty("batteria")] public byte? BatteryLevel { get; set; }
        [JsonProperty("tensioneAlimentazione")] public int? PowerSupplyLevel { get; set; }
        [JsonProperty("statoIngresso")] public byte InputGpioValue { get; set; }
        [JsonProperty("statoUscita")] public byte OutputGpioValue { get; set; }
    }

    /// <summary>A self-test run (SelfTest keys). StatoTest: 0 not started, 1 requested, 2 running, 3 passed, 4 failed.</summary>
    public class SelfTest
    {
        [JsonProperty("IdTest")] public int IdTest { get; set; }
        [JsonProperty("IdDevice")] public string Uid { get; set; }
        [JsonProperty("StatoTest")] public int TestStatus { get; set; }
        [JsonProperty("DurataPrevista")] public int DurataPrevista { get; set; }
        [JsonProperty("DataRichiestaDevice")] public DateTime? RequestDateToDevice { get; set; }
        [JsonProperty("DataInizioTest")] public DateTime? StartTestDate { get; set; }
        [JsonProperty("DataFineTest")] public DateTime? EndTestDate { get; set; }
        /// <summary>"id,charger,cable(1 on/2 off),gpsFix,batteryGauge0-5,satellites".</summary>
        [JsonProperty("Risultati")] public string Risultati { get; set; }
    }

    /// <summary>A tracker that exists: its device record, connection, twin (desired as the app sets it, reported as the tracker applied it), positions newest first and last self-test.</summary>
    public class Tracker
    {
        [JsonProperty("device")] public Device Device { get; set; } = new();
        [JsonProperty("online")] public bool Online { get; set; }
        [JsonProperty("twin")] public Twin Desired { get; set; } = new();
        [JsonProperty("reported")] public Twin Reported { get; set; }
        [JsonProperty("telemetries")] public List<Telemetry> Telemetries { get; set; } = new();
        [JsonProperty("lastTest")] public SelfTest LastTest { get; set; }

        public string Uid => Device.Uid;
        public string Name => string.IsNullOrWhiteSpace(Device.FriendlyName) ? Device.Uid : Device.FriendlyName;
    }

    /// <summary>A firmware image of the FOTA list (FotaInfoModel keys).</summary>
    public class Firmware
    {
        [JsonProperty("fwServerIP")] public string FwServerIp { get; set; }
        [JsonProperty("fwServerPORT")] public string FwServerPort { get; set; }
        [JsonProperty("fwServerNAME")] public string FwServerName { get; set; }
        [JsonProperty("fwName")] public string FwName { get; set; }
        [JsonProperty("fwSize")] public string FwSize { get; set; }
        [JsonProperty("fwVersion")] public string FwVersion { get; set; }
        [JsonProperty("fwCRC32")] public string FwCrc32 { get; set; }
    }

    /// <summary>A phone registered for pushes (SmartphoneRegisterRequest keys) and its account.</summary>
    public class Smartphone
    {
        public int UserId { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("nhubRegistrationId")] public string NhubRegistrationId { get; set; }
        [JsonProperty("infoDevice")] public string DeviceInfo { get; set; }
        [JsonProperty("versioneApp")] public string AppVersion { get; set; }
        [JsonProperty("linguaApp")] public string AppLanguage { get; set; }
        [JsonProperty("linguaDevice")] public string DeviceLanguage { get; set; }
    }

    public record Push(string Token, int UserId, string Text, DateTime Date);

    public class SmsPin
    {
        public int UserId { get; set; }
        public string Phone { get; set; }
        public string Pin { get; set; }
        public bool Used { get; set; }
    }

    /// <summary>An e-mail sent with a confirmation link: Kind "activate" (the account is activated on confirm).</summary>
    public class Mail
    {
        public int UserId { get; set; }
        public string To { get; set; }
        public string Kind { get; set; }
        public string Code { get; set; }
        public string Link { get; set; }
        public bool Confirmed { get; set; }
    }

    public class Sharing
    {
        public string Token { get; set; }
        public string Uid { get; set; }
        public int UserId { get; set; }
        public long Start { get; set; }
        public long Stop { get; set; }
        public bool Stopped { get; set; }
    }

    /// <summary>A direct method sent to a tracker and the status it got.</summary>
    public record MethodCall(string Uid, string Name, string Payload, int Status, DateTime Date);
}
