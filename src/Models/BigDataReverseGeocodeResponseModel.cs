/*
 * Gives the Json shape of a reverse geocoding reply. It carries the queried coordinates, the
 * requested locality language, and continent, country, subdivision, locality and postcode names
 * and codes. LocalityInfo holds two lists of named areas, administrative and informative, each
 * entry with an order, a name, a description and optional codes. Keys map one to one onto
 * properties through JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvleVia.Models
{
    public class BigDataReverseGeocodeResponseModel
    {
        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        [JsonProperty("longitude")]
        public double Longitude { get; set; }

        [JsonProperty("localityLanguageRequested")]
        public string LocalityLanguageRequested { get; set; }

        [JsonProperty("continent")]
        public string Continent { get; set; }

        [JsonProperty("continentCode")]
        public string ContinentCode { get; set; }

        [JsonProperty("countryName")]
        public string CountryName { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }

        [JsonProperty("principalSubdivision")]
        public string PrincipalSubdivision { get; set; }

        [JsonProperty("locality")]
        public string Locality { get; set; }

        [JsonProperty("postcode")]
        public string Postcode { get; set; }

        /// <summary>
        /// Nested object. It stays null when the key is missing from the reply.
        /// </summary>
        [JsonProperty("localityInfo")]
        public LocalityInfo LocalityInfo { get; set; }
    }

    /// <summary>
    /// Splits the areas around the point into two lists. A list stays null when its key is absent,
    /// so check for null before iterating.
    /// </summary>
    public class LocalityInfo
    {
        [JsonProperty("administrative")]
        public List<Administrative> Administrative { get; set; }

        [JsonProperty("informative")]
        public List<Informative> Informative { get; set; }
    }

    /// <summary>
    /// One administrative area. AdminLevel gives its level and Order its place among the entries;
    /// both are read as long.
    /// </summary>
    public class Administrative
    {
        [JsonProperty("order")]
        public long Order { get; set; }

        [JsonProperty("adminLevel")]
        public long AdminLevel { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// IsoName and IsoCode are left out of serialized output when null instead of being written
        /// as null.
        /// </summary>
        [JsonProperty("isoName", NullValueHandling = NullValueHandling.Ignore)]
        public string IsoName { get; set; }

        [JsonProperty("isoCode", NullValueHandling = NullValueHandling.Ignore)]
        public string IsoCode { get; set; }

        [JsonProperty("wikidataId")]
        public string WikidataId { get; set; }
    }

    /// <summary>
    /// Same shape as Administrative but without AdminLevel or IsoName.
    /// </summary>
    public class Informative
    {
        [JsonProperty("order")]
        public long Order { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("isoCode", NullValueHandling = NullValueHandling.Ignore)]
        public string IsoCode { get; set; }

        /// <summary>
        /// Unlike Administrative.WikidataId, this one is left out of serialized output when null.
        /// </summary>
        [JsonProperty("wikidataId", NullValueHandling = NullValueHandling.Ignore)]
        public string WikidataId { get; set; }
    }
}
