using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// What the device answers for a basket or payment (SaleInfo, basket and payment status).
    /// </summary>
    public class TokenSaleResult
    {
        /// <summary>
        /// KeepSaleResult stores replies under this key. A reply without it is not stored.
        /// </summary>
        [JsonProperty("basketID")]
        public string? BasketID { get; set; }

        /// <summary>
        /// 0 = success; anything else = failed.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// ReceiptNo and ZNo stay 0 when the reply omits them, so a 0 here cannot be told apart
        /// from a missing field.
        /// </summary>
        [JsonProperty("receiptNo")]
        public int ReceiptNo { get; set; }

        [JsonProperty("zNo")]
        public int ZNo { get; set; }

        [JsonProperty("paymentItems")]
        public List<TokenPaymentItem>? PaymentItems { get; set; }
    }
}
