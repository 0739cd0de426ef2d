/*
 * Data-only shapes that Newtonsoft.Json serializes under the camelCase keys named in their
 * JsonProperty attributes. They carry state codes paired with optional names, sale totals with
 * optional per-kind breakdowns that reuse PaymentBreakdownDto, receipt counters, and device
 * details.
 */
using Newtonsoft.Json;

namespace InposService.Models;

public class EcrStateDto
{
    [JsonProperty("ecrState")]
    public int EcrState { get; set; }

    /// <summary>
    /// Under default settings a null name is still written as a JSON null, next to the numeric
    /// code.
    /// </summary>
    [JsonProperty("ecrStateName")]
    public string? EcrStateName { get; set; }

    [JsonProperty("saleState")]
    public int SaleState { get; set; }

    [JsonProperty("saleStateName")]
    public string? SaleStateName { get; set; }
}

public class SaleTotalsDto
{
    [JsonProperty("totalAmount")]
    public ulong TotalAmount { get; set; }

    [JsonProperty("totalVat")]
    public ulong TotalVat { get; set; }

    [JsonProperty("amountToPay")]
    public ulong AmountToPay { get; set; }

    [JsonProperty("cashPaymentAmount")]
    public ulong CashPaymentAmount { get; set; }

    [JsonProperty("creditCardPaymentAmount")]
    public ulong CreditCardPaymentAmount { get; set; }

    [JsonProperty("itemCount")]
    public uint ItemCount { get; set; }

    /// <summary>
    /// Left null when no breakdown is set; then only the flat CreditCardPaymentAmount carries a
    /// value.
    /// </summary>
    [JsonProperty("creditCardPayment")]
    public PaymentBreakdownDto? CreditCardPayment { get; set; }

    [JsonProperty("mealCardPayment")]
    public PaymentBreakdownDto? MealCardPayment { get; set; }
}

public class ReceiptDto
{
    [JsonProperty("receiptNo")]
    public uint ReceiptNo { get; set; }

    [JsonProperty("zNo")]
    public uint ZNo { get; set; }

    [JsonProperty("eruNo")]
    public uint EruNo { get; set; }

    /// <summary>
    /// A uint rather than System.DateTime, so it serializes as a plain number.
    /// </summary>
    [JsonProperty("dateTime")]
    public uint DateTime { get; set; }
}

public class DeviceInfoDto
{
    [JsonProperty("serialNo")]
    public string? SerialNo { get; set; }

    [JsonProperty("version")]
    public string? Version { get; set; }

    [JsonProperty("saleLimit")]
    public ulong SaleLimit { get; set; }

    /// <summary>
    /// A long, unlike ReceiptDto.DateTime, so it can hold negative values or values above uint's
    /// range.
    /// </summary>
    [JsonProperty("lastZDateTime")]
    public long LastZDateTime { get; set; }

    [JsonProperty("ecrDateTime")]
    public long EcrDateTime { get; set; }
}
