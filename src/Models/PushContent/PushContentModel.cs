using Newtonsoft.Json;

namespace EvleVia.Models.PushContent
{
    //Qui storiamo i dati ricevuti dalle notifiche push ricevute
    [JsonObject("PushContentModel")]
    public class PushContentModel : BaseModel
    {
        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("lang")]
        public string Lang { get; set; }

        /// <summary>
        /// custom_data is held as one raw string and is not split into fields.
        /// </summary>
        [JsonProperty("custom_data")]
        public string CustomData { get; set; }
    }
}
