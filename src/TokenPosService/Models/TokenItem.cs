using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// One line of the basket.
    /// </summary>
    public class TokenItem
    {
        /// <summary>
        /// Line total example: a Price of 250 kuruş with a Quantity of 2500 (2.5 pieces) comes to
        /// 625 kuruş.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Unit price in kuruş.
        /// </summary>
        [JsonProperty("price")]
        public int Price { get; set; }

        /// <summary>
        /// Quantity x1000 (1000 = 1 piece).
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; set; } = 1000;

        /// <summary>
        /// SectionNo and TaxPercent are sent exactly as set. Nothing here checks them against the
        /// device's fiscal sections.
        /// </summary>
        [JsonProperty("sectionNo")]
        public int SectionNo { get; set; }

        /// <summary>
        /// VAT percent x100 (1000 = 10 %).
        /// </summary>
        [JsonProperty("taxPercent")]
        public int TaxPercent { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }
    }
}
