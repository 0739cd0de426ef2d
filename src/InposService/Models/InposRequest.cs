/*
 * Data-only types whose JsonProperty attributes map camelCase JSON keys onto their properties when
 * Newtonsoft.Json reads or writes them. They have no behaviour. Newtonsoft only sets properties
 * whose keys appear, so a property initializer survives whenever its key is absent.
 */
using Newtonsoft.Json;

namespace InposService.Models;

public class ConnectRequest
{
    [JsonProperty("serialNo")]
    public string SerialNo { get; set; } = "";

    [JsonProperty("ipAddress")]
    public string IpAddress { get; set; } = "";

    [JsonProperty("port")]
    public ushort Port { get; set; }

    /// <summary>
    /// Defaults to 1 when the key is missing; an explicit 0 is kept.
    /// </summary>
    [JsonProperty("applicationNo")]
    public int ApplicationNo { get; set; } = 1;
}

public class SaleItemDto
{
    [JsonProperty("unitPrice")]
    public ulong UnitPrice { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to 1000 when the key is absent; an explicit 0 is kept as 0.
    /// </summary>
    [JsonProperty("multiplier")]
    public uint Multiplier { get; set; } = 1000;

    [JsonProperty("discountRate")]
    public int DiscountRate { get; set; }

    [JsonProperty("discountAmount")]
    public ulong DiscountAmount { get; set; }

    [JsonProperty("unit")]
    public int Unit { get; set; }

    [JsonProperty("section")]
    public byte Section { get; set; } = 1;
}

public class PaymentDto
{
    [JsonProperty("paymentType")]
    public int PaymentType { get; set; }

    [JsonProperty("amount")]
    public ulong Amount { get; set; }

    /// <summary>
    /// Nullable, so an absent key or JSON null stays null and is distinct from 0.
    /// </summary>
    [JsonProperty("acquirer")]
    public int? Acquirer { get; set; }
}

public class AcquirerAmountDto
{
    [JsonProperty("id")]
    public uint Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("amount")]
    public ulong Amount { get; set; }
}

public class PaymentBreakdownDto
{
    [JsonProperty("totalAmount")]
    public ulong TotalAmount { get; set; }

    [JsonProperty("totalCount")]
    public uint TotalCount { get; set; }

    /// <summary>
    /// Starts as an empty list, so an absent key yields no entries rather than null.
    /// </summary>
    [JsonProperty("acquirers")]
    public List<AcquirerAmountDto> Acquirers { get; set; } = [];
}

public class InvoiceDto
{
    [JsonProperty("invoiceType")]
    public int InvoiceType { get; set; }

    [JsonProperty("noType")]
    public int NoType { get; set; }

    [JsonProperty("customerNo")]
    public string CustomerNo { get; set; } = "";

    [JsonProperty("invoiceNo")]
    public string InvoiceNo { get; set; } = "";

    /// <summary>
    /// Defaults to 1 when the key is missing.
    /// </summary>
    [JsonProperty("slipCount")]
    public uint SlipCount { get; set; } = 1;

    [JsonProperty("printDeliveryNote")]
    public uint PrintDeliveryNote { get; set; }
}
