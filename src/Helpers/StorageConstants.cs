/*
 * Holds only the key names of stored values; nothing is read or written here.
 */
namespace EvleVia.Helpers
{
    /// <summary>
    /// Keys of the values kept in SecureStorage and Preferences.
    /// </summary>
    public static class StorageConstants
    {
        /// <summary>
        /// Changing a key's value leaves values stored under the old key unreachable.
        /// </summary>
        public const string UserId = "user_id";
        public const string WebToken = "web_token";
        public const string EmailKey = "email";
        public const string PasswordKey = "password";
        public const string PushTokenKey = "push_token";
        public const string LastSentPushTokenKey = "push_token_last_sent";
        public const string DetailMapTypeKey = "detail_map_type";
        public const string Settings_PhoneNumberNotVerifiedAlertDoNotShow = "settings_phone_not_verified_alert_do_not_show";
    }
}
