using Newtonsoft.Json;

namespace TokenPosService.Models
{
    /// <summary>
    /// The device's fiscal info: its sections and PLU count.
    /// </summary>
    public class TokenFiscalInfo
    {
        /// <summary>
        /// The device reports SectionCount separately from Sections. Nothing here checks that it
        /// matches Sections.Count.
        /// </summary>
        [JsonProperty("sectionCount")]
        public int SectionCount { get; set; }

        /// <summary>
        /// This is null when the device reply has no "sections" field.
        /// </summary>
        [JsonProperty("sections")]
        public List<TokenSection>? Sections { get; set; }

        [JsonProperty("pluCount")]
        public int PluCount { get; set; }
    }

    public class TokenSection
    {
        [JsonProperty("sectionNo")]
        public int SectionNo { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        /// <summary>
        /// VAT percent x100.
        /// </summary>
        [JsonProperty("taxPercent")]
        public int TaxPercent { get; set; }
    }
}
