/*
 * Exposes an ASP.NET Core HTTP API under api/ingenico whose actions each log the call and hand the
 * request body's fields to the injected IngenicoManager, returning whatever it produces. The
 * controller keeps no state of its own: the framework builds a new instance per request, so
 * anything that must persist between calls, such as a transaction begun by transaction/start and
 * later paid and closed, can only live in the manager, and any required call order is enforced
 * there, if at all. The classes after the controller are the JSON request bodies. Their property
 * initializers supply the values used when a field is missing from the JSON. There is no error
 * mapping here, so an exception from the manager leaves the action unhandled.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace IngenicoService
{
    [ApiController]
    [Route("api/ingenico")]
    public class IngenicoController : ControllerBase
    {
        /// <summary>
        /// Supplied by dependency injection, so IngenicoManager must be registered in the service
        /// container. Its lifetime there decides whether device state survives from one request to
        /// the next.
        /// </summary>
        private readonly IngenicoManager _ingenicoManager;
        private readonly ILogger<IngenicoController> _logger;

        public IngenicoController(IngenicoManager ingenicoManager, ILogger<IngenicoController> logger)
        {
            _ingenicoManager = ingenicoManager;
            _logger = logger;
        }

        [HttpGet("health")]
        public IActionResult Health()
        {
            _logger.LogDebug("Health check requested");
            // Returns fixed literals without touching the manager, so a healthy answer says
            // nothing about the device link; connection/test is the endpoint that reaches the
            // manager.
            return Ok(new { status = "healthy", version = "2.0.0", service = "Lantanix Ingenico Service" });
        }

        [HttpPost("interface/create")]
        public async Task<IActionResult> CreateInterface([FromBody] CreateInterfaceRequest request)
        {
            _logger.LogDebug("Creating interface: {InterfaceId}", request.InterfaceId);
            // The interface id and the whole config object are passed through unchanged. If the
            // JSON omits config, the InterfaceConfig defaults below are used.
            var result = await _ingenicoManager.CreateInterface(request.InterfaceId, request.Config);
            return Ok(result);
        }

        [HttpPost("transaction/start")]
        public async Task<IActionResult> StartTransaction([FromBody] StartTransactionRequest? request = null)
        {
            // Two fallbacks lead to ticket type 1. A request with no body at all binds to the null
            // default and the ?? operator gives 1. A body such as {} binds a
            // StartTransactionRequest whose initializer already holds 1. Only an explicit value
            // like {"ticketType":3} changes what the manager receives.
            var ticketType = request?.TicketType ?? 1;
            _logger.LogDebug("Starting transaction with ticketType: {TicketType}", ticketType);
            // The int is forwarded as is, with no range check in the controller.
            var result = await _ingenicoManager.StartTransaction(ticketType);
            return Ok(result);
        }

        [HttpPost("item/add")]
        public async Task<IActionResult> AddItem([FromBody] AddItemRequest request)
        {
            _logger.LogDebug("Adding item: {ItemName}", request.Item.Name);
            var result = await _ingenicoManager.AddItem(request.Item);
            return Ok(result);
        }

        [HttpPost("items/add-batch")]
        public async Task<IActionResult> AddItems([FromBody] AddItemsRequest request)
        {
            // Logs the list count. An empty items array is still forwarded, as a zero-length list,
            // so the manager decides what an empty batch means.
            _logger.LogDebug("Adding {Count} items in batch", request.Items.Count);
            var result = await _ingenicoManager.AddItems(request.Items);
            return Ok(result);
        }

        [HttpPost("payment/process")]
        public async Task<IActionResult> ProcessPayment([FromBody] ProcessPaymentRequest request)
        {
            // The payment type and amount are written to the debug log before the manager runs, so
            // they are recorded even when processing later throws.
            _logger.LogDebug("Processing payment: {PaymentType} - {Amount}", request.Payment.Type, request.Payment.Amount);
            var result = await _ingenicoManager.ProcessPayment(request.Payment);
            return Ok(result);
        }

        [HttpPost("transaction/void")]
        public async Task<IActionResult> VoidTransaction()
        {
            _logger.LogDebug("Voiding transaction");
            // Takes no body, so it acts on whatever transaction the manager currently holds.
            var result = await _ingenicoManager.VoidTransaction();
            return Ok(result);
        }

        [HttpPost("transaction/close")]
        public async Task<IActionResult> CloseTransaction()
        {
            _logger.LogDebug("Closing transaction");
            var result = await _ingenicoManager.CloseTransaction();
            return Ok(result);
        }

        [HttpGet("connection/test")]
        public async Task<IActionResult> TestConnection()
        {
            _logger.LogDebug("Testing connection");
            var result = await _ingenicoManager.TestConnection();
            return Ok(result);
        }

        [HttpGet("printer/status")]
        public async Task<IActionResult> CheckPrinterStatus()
        {
            _logger.LogDebug("Checking printer status");
            var result = await _ingenicoManager.CheckPrinterStatus();
            return Ok(result);
        }

        [HttpPost("cleanup")]
        public async Task<IActionResult> Cleanup()
        {
            _logger.LogDebug("Cleanup requested");
            // Takes no body; the manager's result is returned unchanged as JSON.
            var result = await _ingenicoManager.Cleanup();
            return Ok(result);
        }

        [HttpPost("pairing/start")]
        public async Task<IActionResult> StartPairing([FromBody] StartPairingRequest request)
        {
            _logger.LogDebug("Starting pairing process");
            // The pairing fields are forwarded unchanged. Any field the JSON omits keeps its
            // PairingData default, which for the device brand and model is a non-empty string.
            var result = await _ingenicoManager.StartPairing(request.PairingData);
            return Ok(result);
        }

        [HttpGet("pairing/status")]
        public async Task<IActionResult> CheckPairingStatus()
        {
            _logger.LogDebug("Checking pairing status");
            var result = await _ingenicoManager.CheckPairingStatus();
            return Ok(result);
        }

        [HttpGet("ticket/current")]
        public async Task<IActionResult> GetTicket()
        {
            _logger.LogDebug("Getting current ticket");
            var result = await _ingenicoManager.GetTicket();
            return Ok(result);
        }

        [HttpGet("transaction/last")]
        public async Task<IActionResult> GetLastTransInfo()
        {
            _logger.LogDebug("Getting last transaction info");
            var result = await _ingenicoManager.GetLastTransInfo();
            return Ok(result);
        }

        [HttpPost("transaction/recover")]
        public async Task<IActionResult> RecoverTransaction()
        {
            _logger.LogDebug("Recovering transaction");
            var result = await _ingenicoManager.RecoverTransaction();
            return Ok(result);
        }

        [HttpPost("invoice/set")]
        public async Task<IActionResult> SetInvoice([FromBody] SetInvoiceRequest request)
        {
            // Only the invoice number is logged. The identity fields TckNo and VkNo are forwarded
            // but not written to the log.
            _logger.LogDebug("Setting invoice info: {InvoiceNo}", request.Invoice.InvoiceNo);
            var result = await _ingenicoManager.SetInvoiceInfo(request.Invoice);
            return Ok(result);
        }

        [HttpPost("invoice/online/set")]
        public async Task<IActionResult> SetOnlineInvoice([FromBody] SetOnlineInvoiceRequest request)
        {
            _logger.LogDebug("Setting online invoice info");
            var result = await _ingenicoManager.SetOnlineInvoiceInfo(request.OnlineInvoice);
            return Ok(result);
        }

        [HttpPost("tax-free/set")]
        public async Task<IActionResult> SetTaxFree([FromBody] SetTaxFreeRequest request)
        {
            _logger.LogDebug("Setting tax-free info for: {Name}", request.TaxFree.BuyerName);
            var result = await _ingenicoManager.SetTaxFree(request.TaxFree);
            return Ok(result);
        }

        // ---- Discount & Void ----

        [HttpPost("item/discount")]
        public async Task<IActionResult> ApplyItemDiscount([FromBody] ApplyDiscountRequest request)
        {
            _logger.LogDebug("Applying discount: item={Index}, amount={Amount}, text={Text}", request.ItemIndex, request.Amount, request.Text);
            // Text falls back to "INDIRIM" when the JSON omits it, per ApplyDiscountRequest.
            // ItemIndex and Amount default to 0, so {} discounts index 0 by 0.
            var result = await _ingenicoManager.ApplyDiscount(request.ItemIndex, request.Amount, request.Text);
            return Ok(result);
        }

        [HttpPost("item/void")]
        public async Task<IActionResult> VoidItem([FromBody] VoidItemRequest request)
        {
            _logger.LogDebug("Voiding item at index: {Index}", request.Index);
            // An omitted quantity arrives as 0m. The controller passes it through, and the meaning
            // of a zero quantity is left to the manager.
            var result = await _ingenicoManager.VoidItem(request.Index, request.Quantity);
            return Ok(result);
        }

        [HttpPost("payment/void")]
        public async Task<IActionResult> VoidPayment([FromBody] VoidPaymentRequest request)
        {
            _logger.LogDebug("Voiding payment at index: {Index}", request.PaymentIndex);
            // PaymentIndex defaults to 0 when absent, so an empty body targets index 0.
            var result = await _ingenicoManager.VoidPayment(request.PaymentIndex);
            return Ok(result);
        }

        // ---- Optional Documents ----

        [HttpPost("gider-pusulasi")]
        public async Task<IActionResult> SendGiderPusulasi([FromBody] SendGiderPusulasiRequest request)
        {
            _logger.LogDebug("Sending Gider Pusulasi: {Amount}", request.Data.Amount);
            // The whole GiderPusulasiData object is forwarded. Only its amount appears in the log.
            var result = await _ingenicoManager.SendGiderPusulasi(request.Data);
            return Ok(result);
        }

        [HttpPost("customer-avans")]
        public async Task<IActionResult> CustomerAvans([FromBody] CustomerAvansRequest request)
        {
            _logger.LogDebug("Processing Customer Avans: {Amount} for {Customer}", request.Data.Amount, request.Data.CustomerName);
            var result = await _ingenicoManager.CustomerAvans(request.Data);
            return Ok(result);
        }

        [HttpPost("matrahsiz")]
        public async Task<IActionResult> Matrahsiz([FromBody] MatrahsizRequest request)
        {
            // The log call is split across two lines but logs two values, the subtype and the
            // amount.
            _logger.LogDebug("Adding Matrahsiz item: type={Type}, amount={Amount}",
                request.Data.SubtypeOfTaxException, request.Data.Amount);
            var result = await _ingenicoManager.Matrahsiz(request.Data);
            return Ok(result);
        }

        [HttpGet("kdv-info")]
        public async Task<IActionResult> GetKDVInfo()
        {
            _logger.LogDebug("Getting KDV info from device");
            // A read-only query with no body. The device's answer is returned as JSON.
            var result = await _ingenicoManager.GetKDVInfo();
            return Ok(result);
        }

        [HttpGet("departments")]
        public async Task<IActionResult> GetDepartments()
        {
            _logger.LogDebug("Getting departments from device");
            var result = await _ingenicoManager.GetDepartments();
            return Ok(result);
        }

        [HttpPost("kdv-mapping/refresh")]
        public async Task<IActionResult> RefreshKdvMapping()
        {
            // Logged at Information rather than the Debug level used by most actions, so this call
            // still shows when Debug output is filtered out.
            _logger.LogInformation("Refreshing dynamic KDV mapping from device");
            var result = await _ingenicoManager.RefreshVatRateMapping();
            return Ok(result);
        }

        // ---- Ex-12 Log ----

        [HttpGet("ex12-log")]
        public IActionResult GetEx12Log()
        {
            // Synchronous, unlike most actions. The text is sent raw as text/plain in UTF-8 rather
            // than serialized as JSON, so a client must read it as a plain string.
            var text = _ingenicoManager.GetEx12LogText();
            return Content(text, "text/plain; charset=utf-8");
        }

        [HttpDelete("ex12-log")]
        public IActionResult ClearEx12Log()
        {
            // The manager's return value is wrapped as {"cleared": n}, so clients see how many
            // entries were removed.
            var count = _ingenicoManager.ClearEx12Log();
            return Ok(new { cleared = count });
        }

        [HttpPost("meal-card/enable")]
        public async Task<IActionResult> EnableMealCardPayment()
        {
            _logger.LogInformation("Enabling meal-card payment on device");
            var result = await _ingenicoManager.EnableMealCardPayment();
            return Ok(result);
        }

        [HttpGet("meal-card/status")]
        public IActionResult GetMealCardStatus()
        {
            // Synchronous and not logged. The status object is returned as JSON as is.
            var status = _ingenicoManager.GetMealCardStatus();
            return Ok(status);
        }
    }

    // Request models
    public class CreateInterfaceRequest
    {
        public string InterfaceId { get; set; } = string.Empty;
        /// <summary>
        /// Initialized with new() so a body that omits config still gets a full InterfaceConfig
        /// with the defaults below instead of null.
        /// </summary>
        public InterfaceConfig Config { get; set; } = new();
    }

    public class InterfaceConfig
    {
        /// <summary>
        /// The fields cover both a network endpoint (IpAddress, Port) and a serial one (PortName,
        /// BaudRate). With only {"isTcpConnection":true,"ipAddress":…} sent, Port still comes out
        /// as 8000 and BaudRate as 115200.
        /// </summary>
        public bool IsTcpConnection { get; set; } = false;
        public string IpAddress { get; set; } = string.Empty;
        public int Port { get; set; } = 8000;
        public string PortName { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;
        public bool IsDefault { get; set; } = true;
    }

    public class StartTransactionRequest
    {
        /// <summary>
        /// The same default of 1 as the controller's ?? fallback, so a missing body and an empty
        /// body bind to the same ticket type.
        /// </summary>
        public int TicketType { get; set; } = 1;
    }

    public class AddItemRequest
    {
        public ItemData Item { get; set; } = new();
    }

    public class AddItemsRequest
    {
        /// <summary>
        /// Starts as an empty list, never null, when items is absent, so the Count read in AddItems
        /// has a list to read.
        /// </summary>
        public List<ItemData> Items { get; set; } = new();
    }

    public class ItemData
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Quantity defaults to 1 while Price defaults to 0m. Sending only a name therefore yields
        /// one unit at zero price. Decimal keeps amounts like 0.1 exact, where double would round.
        /// </summary>
        public decimal Quantity { get; set; } = 1;
        public decimal Price { get; set; }
        public string PluCode { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public int DepartmentIndex { get; set; }
        public int TaxIndex { get; set; }
        /// <summary>
        /// VatRate and TaxIndex both travel to the manager; the controller does not reconcile them.
        /// </summary>
        public decimal VatRate { get; set; }
        public int PromotionType { get; set; }
        public decimal PromotionAmount { get; set; }
        public string PromotionMessage { get; set; } = "";
        public int OnlineInvoiceItemExceptionCode { get; set; }
    }

    public class ProcessPaymentRequest
    {
        public PaymentData Payment { get; set; } = new();
    }

    public class StartPairingRequest
    {
        public PairingData PairingData { get; set; } = new();
    }

    public class PairingData
    {
        public string ProcOrderNumber { get; set; } = "";
        public string ProcDate { get; set; } = "";
        public string ProcTime { get; set; } = "";
        public string DeviceBrand { get; set; } = "Lantanix";
        public string DeviceModel { get; set; } = "LantanixPOS";
        public string DeviceSerialNumber { get; set; } = "";
        public string EcrSerialNumber { get; set; } = "";
    }

    public class PaymentData
    {
        /// <summary>
        /// The payment type is a free string defaulting to "cash". Any other value is passed
        /// through unvalidated.
        /// </summary>
        public string Type { get; set; } = "cash";
        public decimal Amount { get; set; }
        public string PaymentName { get; set; } = "";
        public string PaymentInfo { get; set; } = "";
        public int Subtype { get; set; }
        public int Installments { get; set; }
        public int BankId { get; set; }
    }

    public class SetInvoiceRequest
    {
        public InvoiceData Invoice { get; set; } = new();
    }

    public class InvoiceData
    {
        public int Source { get; set; }
        public int Flag { get; set; }
        public string InvoiceNo { get; set; } = "";
        public string InvoiceDate { get; set; } = "";
        public string TckNo { get; set; } = "";
        public string VkNo { get; set; } = "";
    }

    public class SetOnlineInvoiceRequest
    {
        public OnlineInvoiceData OnlineInvoice { get; set; } = new();
    }

    public class OnlineInvoiceData
    {
        public string CustomerName { get; set; } = "";
        public string VKN { get; set; } = "";
        public string HomeAddress { get; set; } = "";
        public string District { get; set; } = "";
        public string City { get; set; } = "";
        public string Country { get; set; } = "";
        public string Mail { get; set; } = "";
        public string Phone { get; set; } = "";
        public string TaxOffice { get; set; } = "";
        /// <summary>
        /// Type defaults to 1, not 0, so an omitted field still sends a non-zero type.
        /// </summary>
        public int Type { get; set; } = 1;
        public string Ettn { get; set; } = "";
    }

    public class SetTaxFreeRequest
    {
        public TaxFreeData TaxFree { get; set; } = new();
    }

    public class TaxFreeData
    {
        public int Flag { get; set; }
        public string BuyerName { get; set; } = "";
        public string BuyerSurname { get; set; } = "";
        public string IdentificationNo { get; set; } = "";
        public string City { get; set; } = "";
        public string Country { get; set; } = "";
    }

    public class ApplyDiscountRequest
    {
        public int ItemIndex { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Used whenever a discount request leaves out text.
        /// </summary>
        public string Text { get; set; } = "INDIRIM";
    }

    public class VoidItemRequest
    {
        public int Index { get; set; }
        public decimal Quantity { get; set; }
    }

    public class VoidPaymentRequest
    {
        public int PaymentIndex { get; set; }
    }

    // ---- Optional Documents Requests ----

    public class SendGiderPusulasiRequest
    {
        public GiderPusulasiData Data { get; set; } = new();
    }

    public class GiderPusulasiData
    {
        public string TeknikServis { get; set; } = "";
        public int KDVPercent { get; set; }
        public bool KDVDahil { get; set; }
        public decimal Amount { get; set; }
        public string Taraf { get; set; } = "";
        /// <summary>
        /// Adet defaults to 1, while the amount and KDVPercent default to 0 when omitted.
        /// </summary>
        public int Adet { get; set; } = 1;
        public string Nevi { get; set; } = "";
    }

    public class CustomerAvansRequest
    {
        public CustomerAvansData Data { get; set; } = new();
    }

    public class CustomerAvansData
    {
        public decimal Amount { get; set; }
        public string CustomerName { get; set; } = "";
        public string Tckn { get; set; } = "";
        public string Vkn { get; set; } = "";
    }

    public class MatrahsizRequest
    {
        public MatrahsizData Data { get; set; } = new();
    }

    public class MatrahsizData
    {
        public decimal Amount { get; set; }
        /// <summary>
        /// SubtypeOfTaxException defaults to 1, so {"amount":5} is sent with subtype 1.
        /// </summary>
        public int SubtypeOfTaxException { get; set; } = 1;
        public string TckNo { get; set; } = "";
    }
}
