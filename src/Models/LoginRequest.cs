/*
 * Email and password sent as the JSON body of a login call.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class LoginRequest
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
