/*
 * Registration body that nests the full UserModel under "user", with password and language kept
 * beside it at the top level.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class RegisterRequest
    {
        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("lingua")]
        public string Language { get; set; }

        [JsonProperty("user")]
        public UserModel User { get; set; }
    }
}
