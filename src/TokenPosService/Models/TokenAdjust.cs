using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// A discount or surcharge on the whole basket.
    /// </summary>
    public class TokenAdjust
    {
        /// <summary>
        /// The JsonProperty names, not the C# property names, are the field names in serialized
        /// JSON.
        /// </summary>
        [JsonProperty("description")]
        public string? Description { get; set; }

        /// <summary>
        /// 0 = discount, 1 = surcharge.
        /// </summary>
        [JsonProperty("discountOrSurcharge")]
        public int DiscountOrSurcharge { get; set; }

        /// <summary>
        /// 0 = fixed amount, 1 = percent.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// Kuruş, or percent x100.
        /// </summary>
        [JsonProperty("value")]
        public int Value { get; set; }
    }
}
