/*
 * Login result extending BaseApiResponseModel with a token, an id and two group values.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class LoginResponse : BaseApiResponseModel
    {
        /// <summary>
        /// GroupType and GroupRoles are public fields, yet Newtonsoft still maps them through their
        /// attributes.
        /// </summary>
        [JsonProperty("TipoGruppo")]
        public int? GroupType;

        [JsonProperty("RouliGruppo")]
        public int? GroupRoles;

        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("Token")]
        public string Token { get; set; }
    }
}
