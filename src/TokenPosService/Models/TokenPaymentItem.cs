using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// A payment: 1 cash, 3 credit card, 7 meal card.
    /// </summary>
    public class TokenPaymentItem
    {
        /// <summary>
        /// Only 1, 3 and 7 are named in the class summary. Any other value is passed through
        /// unchecked.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// Amount in kuruş.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        /// <summary>
        /// This starts as empty rather than null.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; } = "";
    }
}
