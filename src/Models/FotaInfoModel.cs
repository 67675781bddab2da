/*
 * Carries firmware-update details: the server's address, port and name, plus the file's name,
 * size, version and CRC32. All of them are typed as strings, so port, size and checksum are not
 * held as numbers.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class FotaInfoModel
    {
        [JsonProperty("fwServerIP")]
        public string FwServerIp { get; set; }

        [JsonProperty("fwServerPORT")]
        public string FwServerPort { get; set; }

        [JsonProperty("fwServerNAME")]
        public string FwServerName { get; set; }

        [JsonProperty("fwName")]
        public string FwName { get; set; }

        [JsonProperty("fwSize")]
        public string FwSize { get; set; }

        [JsonProperty("fwVersion")]
        public string FwVersion { get; set; }

        [JsonProperty("fwCRC32")]
        public string FwCrc32 { get; set; }

        public FotaInfoModel() { }
    }
}
