/*
 * Describes a named call sent to a device, with a string payload and two timeout values,
 * serialized under capitalized JSON keys.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class DeviceMethodRequest
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Payload")]
        public string Payload { get; set; }

        [JsonProperty("ConnectionTimeout")]
        public int ConnectionTimeout { get; set; }

        [JsonProperty("ResponseTimeout")]
        public int ResponseTimeout { get; set; }

        /// <summary>
        /// These defaults keep Name and Payload non-null and give both timeouts 200 when callers or
        /// incoming JSON leave them unset.
        /// </summary>
        public DeviceMethodRequest()
        {
            Name = "";
            Payload = "";
            ConnectionTimeout = 200;
            ResponseTimeout = 200;
        }
    }
}
