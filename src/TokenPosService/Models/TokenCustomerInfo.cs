/*
 * Holds the invoice customer's name, tax details, address and contact, each an optional string
 * whose JSON name is fixed by JsonProperty, so renaming a C# property does not change the wire
 * format.
 */
using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// The customer printed on an invoice.
    /// </summary>
    public class TokenCustomerInfo
    {
        /// <summary>
        /// Nothing here is validated; any field may be missing or null in the JSON.
        /// </summary>
        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// VKN or TCKN.
        /// </summary>
        [JsonProperty("taxID")]
        public string? TaxID { get; set; }

        /// <summary>
        /// Tax office.
        /// </summary>
        [JsonProperty("taxScheme")]
        public string? TaxScheme { get; set; }

        [JsonProperty("street")]
        public string? Street { get; set; }

        [JsonProperty("cityName")]
        public string? CityName { get; set; }

        [JsonProperty("country")]
        public string? Country { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("telephone")]
        public string? Telephone { get; set; }
    }
}
