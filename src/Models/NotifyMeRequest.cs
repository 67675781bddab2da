/*
 * Asks for a notification on one device, giving the same message in Italian and English; the
 * device key is "idDevice", as in TelemetryData.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class NotifyMeRequest
    {
        [JsonProperty("idDevice")]
        public string DeviceUid { get; set; }

        [JsonProperty("messageIt")]
        public string MessageIt { get; set; }

        [JsonProperty("messageEn")]
        public string MessageEn { get; set; }
    }
}
