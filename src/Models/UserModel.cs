/*
 * User profile exchanged with the API, mapping Italian JSON keys to English properties for
 * identity, address, tax codes, phone and account counters.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using EvleVia.Services;

namespace EvleVia.Models
{
    public class UserModel
    {
        [JsonProperty("idUtente")]
        public int UserId { get; set; }

        [JsonProperty("webapiEmail")]
        public string WebapiEmail { get; set; }

        [JsonProperty("nome")]
        public string Name { get; set; }

        [JsonProperty("cognome")]
        public string Surname { get; set; }

        [JsonProperty("via")]
        public string Street { get; set; }

        [JsonProperty("cap")]
        public string PostalCode { get; set; }

        [JsonProperty("citta")]
        public string City { get; set; }

        [JsonProperty("provincia")]
        public string Region { get; set; }

        /// <summary>
        /// Language is filled from the "nazione" key.
        /// </summary>
        [JsonProperty("nazione")]
        public string Language { get; set; }

        [JsonProperty("codiceFiscale")]
        public string FiscalCode { get; set; }

        [JsonProperty("partitaIva")]
        public string VatNumber { get; set; }

        [JsonProperty("numeroCellulare")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// The bool and int members are non-nullable: a missing key leaves false or 0, and a JSON
        /// null fails deserialization.
        /// </summary>
        [JsonProperty("isNumeroCellulareAttivo")]
        public bool PhoneNumberIsActive { get; set; }

        [JsonProperty("nTentativiErrati")]
        public int NWrongAttempts { get; set; }

        [JsonProperty("nDevices")]
        public int NDevices { get; set; }

        [JsonProperty("nPhones")]
        public int NPhones { get; set; }

        [JsonProperty("tipoGruppo")]
        public int GroupType { get; set; }

        /// <summary>
        /// MybikeDevsMax takes its value from the "ruoliGruppo" key.
        /// </summary>
        [JsonProperty("ruoliGruppo")]
        public int MybikeDevsMax { get; set; }
    }
}
