using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// The basket sent to the device.
    /// </summary>
    public class TokenBasket
    {
        /// <summary>
        /// The JsonProperty strings are the keys the device receives; renaming a C# property keeps
        /// the JSON unchanged, but editing a string changes it.
        /// </summary>
        [JsonProperty("createInvoice")]
        public bool CreateInvoice { get; set; }

        [JsonProperty("documentType")]
        public int DocumentType { get; set; }

        /// <summary>
        /// Integer only, so fractional values cannot be carried.
        /// </summary>
        [JsonProperty("taxFreeAmount")]
        public int TaxFreeAmount { get; set; }

        [JsonProperty("isVoid")]
        public bool IsVoid { get; set; }

        /// <summary>
        /// Nullable; under Newtonsoft's default settings a null value is still written as an
        /// explicit null key rather than left out.
        /// </summary>
        [JsonProperty("customerInfo")]
        public TokenCustomerInfo? CustomerInfo { get; set; }

        [JsonProperty("adjust")]
        public TokenAdjust? Adjust { get; set; }

        [JsonProperty("note")]
        public string? Note { get; set; }

        [JsonProperty("isWayBill")]
        public bool IsWayBill { get; set; }

        /// <summary>
        /// Unique identifier for this basket. Used to correlate responses.
        /// Auto-generated if not set.
        /// </summary>
        [JsonProperty("basketID")]
        public string BasketID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// All items in this basket.
        /// </summary>
        [JsonProperty("items")]
        public List<TokenItem> Items { get; set; } = new();

        /// <summary>
        /// Methods of payment.
        /// </summary>
        [JsonProperty("paymentItems")]
        public List<TokenPaymentItem> PaymentItems { get; set; } = new();
    }
}
