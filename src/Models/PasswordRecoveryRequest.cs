/*
 * Password recovery body with email, language and new password; here the key is lowercase
 * "newpassword", unlike ChangePasswordRequest's "newPassword".
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class PasswordRecoveryRequest
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("lingua")]
        public string Language { get; set; }

        [JsonProperty("newpassword")]
        public string NewPassword { get; set; }
    }
}
