using Newtonsoft.Json;

namespace EvleVia.Models
{
    /// <summary>
    /// Registers this phone for push messages. Every field is a string, so versions and languages
    /// are sent as free text and never parsed here.
    /// </summary>
    public class SmartphoneRegisterRequest
    {
        [JsonProperty("os")]
        public string Os { get; set; }

        //Token di comunicazione azure tra applicazione ed hub
        [JsonProperty("token")]
        public string Token { get; set; }

        //Token di comunicazione tra hub e applicazione
        [JsonProperty("nhubRegistrationId")]
        public string NhubRegistrationId { get; set; }

        [JsonProperty("infoDevice")]
        public string DeviceInfo { get; set; }

        //{assembly name} {version} Android {Android version}
        [JsonProperty("versioneApp")]
        public string AppVersion { get; set; }

        [JsonProperty("linguaApp")]
        public string AppLanguage { get; set; }

        [JsonProperty("linguaDevice")]
        public string DeviceLanguage { get; set; }
    }
}
