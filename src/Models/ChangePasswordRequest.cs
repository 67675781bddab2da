/*
 * Carries the current and the replacement password as the JSON body of a password change.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class ChangePasswordRequest
    {
        [JsonProperty("oldPassword")]
        public string OldPassword { get; set; }

        [JsonProperty("newPassword")]
        public string NewPassword { get; set; }
    }
}
