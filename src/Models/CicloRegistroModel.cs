using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace EvleVia.Models
{
    /// <summary>
    /// Registration request body; UID is serialized under the key NorribexID.
    /// </summary>
    public class CicloRegistroModel
    {
        [JsonProperty("NorribexID")]
        public string UID { get; set; }

        [JsonProperty("CicloID")]
        public string CicloId { get; set; }
    }
    /// <summary>
    /// Not decorated, so JSON keys must match the property names.
    /// </summary>
    public class CicloRegistroResponseModel
    {
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
