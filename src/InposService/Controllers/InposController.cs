/*
 * Exposes the InposManager operations as a JSON HTTP API under api/inpos. Each action passes its
 * input to one manager method, unpacks the returned tuple and wraps it in an anonymous object.
 * Every action answers with HTTP 200, so clients must read the success flag and error field, not
 * the status code, to detect failure. The controller holds no state and checks no order of calls
 * itself; connection and sale state live behind the injected manager. The small request classes at
 * the end carry single-field bodies for some POST actions.
 */
using System.Collections.Generic;
using InposService.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace InposService;

[ApiController]
[Route("api/inpos")]
public class InposController : ControllerBase
{
    /// <summary>
    /// A controller instance exists per request, so any device link or sale state that must last
    /// between calls depends on how the manager is registered for injection.
    /// </summary>
    private readonly InposManager _manager;
    private readonly ILogger<InposController> _logger;

    public InposController(InposManager manager, ILogger<InposController> logger)
    {
        _manager = manager;
        _logger = logger;
    }

    [HttpGet("health")]
    public IActionResult Health() => Ok(new { status = "healthy", service = "inpos" });

    [HttpPost("connect")]
    public IActionResult Connect([FromBody] ConnectRequest request)
    {
        // Only connect, disconnect, payment, end-sale, end-sale-with-invoice and cancel log their
        // arrival; the other actions log nothing here.
        _logger.LogInformation("Connect request received");
        var (success, info, error) = _manager.Connect(request);
        // The manager's info value is returned under the name deviceInfo, so clients see that key
        // rather than info.
        return Ok(new { success, deviceInfo = info, error });
    }

    [HttpPost("disconnect")]
    public IActionResult Disconnect()
    {
        _logger.LogInformation("Disconnect request received");
        var (success, error) = _manager.Disconnect();
        return Ok(new { success, error });
    }

    [HttpGet("device/status")]
    public IActionResult DeviceStatus()
    {
        // Combines the cached ECR and sale state with three separate manager properties, read one
        // after another, so the reply is not one atomic snapshot; ecr-state calls QueryState
        // instead.
        var cachedState = _manager.GetCachedState();
        return Ok(new
        {
            connected = _manager.IsConnected,
            lastLinkError = _manager.LastLinkError,
            serialNo = _manager.SerialNo,
            ecrState = cachedState.EcrState,
            ecrStateName = cachedState.EcrStateName,
            saleState = cachedState.SaleState,
            saleStateName = cachedState.SaleStateName,
        });
    }

    [HttpGet("device/info")]
    public IActionResult DeviceInfo()
    {
        var (success, info, error) = _manager.GetDeviceInfo();
        return Ok(new { success, deviceInfo = info, error });
    }

    [HttpGet("ecr-state")]
    public IActionResult EcrState()
    {
        var (success, state, error) = _manager.QueryState();
        return Ok(new { success, state, error });
    }

    [HttpPost("cashier/login")]
    public IActionResult Login()
    {
        var (success, error) = _manager.Login();
        return Ok(new { success, error });
    }

    [HttpPost("cashier/logout")]
    public IActionResult Logout()
    {
        var (success, error) = _manager.Logout();
        return Ok(new { success, error });
    }

    [HttpPost("cashier/name")]
    public IActionResult SetCashierName([FromBody] SetCashierNameRequest request)
    {
        // A missing or null Name is passed to the manager as an empty string, so the manager never
        // receives null here.
        var (success, error) = _manager.SetCashierName(request.Name ?? "");
        return Ok(new { success, error });
    }

    [HttpPost("sale/start")]
    public IActionResult StartSale()
    {
        var (success, error) = _manager.StartSale();
        return Ok(new { success, error });
    }

    [HttpPost("sale/type")]
    public IActionResult SetSaleType([FromBody] SetSaleTypeRequest request)
    {
        // SaleType is a plain int with no range check here; if the body omits it, it binds to 0
        // and is passed on as 0.
        var (success, error) = _manager.SetSaleType(request.SaleType);
        return Ok(new { success, error });
    }

    [HttpPost("sale/item")]
    public IActionResult AddSaleItem([FromBody] SaleItemDto item)
    {
        var (success, totals, error) = _manager.AddSaleItem(item);
        return Ok(new { success, totals, error });
    }

    [HttpPost("sale/items")]
    public IActionResult AddMultipleSaleItems([FromBody] AddItemsRequest request)
    {
        // A body without Items becomes an empty list, so the manager gets a list, never null, and
        // decides what an empty sale-item batch means.
        var (success, totals, error) = _manager.AddMultipleSaleItems(request.Items ?? new List<SaleItemDto>());
        return Ok(new { success, totals, error });
    }

    [HttpPost("sale/item/delete-last")]
    public IActionResult DeleteLastSaleItem()
    {
        var (success, totals, error) = _manager.DeleteLastSaleItem();
        return Ok(new { success, totals, error });
    }

    [HttpPost("sale/payment")]
    public IActionResult AddPayment([FromBody] PaymentDto payment)
    {
        _logger.LogInformation("Add payment request received");
        var (success, state, error) = _manager.AddPayment(payment);
        return Ok(new { success, state, error });
    }

    [HttpPost("sale/end")]
    public IActionResult EndSale([FromBody] EndSaleRequest request)
    {
        _logger.LogInformation("End sale request received");
        // PaymentType is forwarded unchecked; an omitted field binds to 0.
        var (success, state, error) = _manager.EndSale(request.PaymentType);
        return Ok(new { success, state, error });
    }

    [HttpPost("sale/end-invoice")]
    public IActionResult EndSaleWithInvoice([FromBody] InvoiceDto invoice)
    {
        _logger.LogInformation("End sale with invoice request received");
        var (success, data, error) = _manager.EndSaleWithInvoice(invoice);
        return Ok(new { success, data, error });
    }

    [HttpPost("sale/cancel")]
    public IActionResult CancelSale()
    {
        _logger.LogInformation("Cancel sale request received");
        var (success, error) = _manager.CancelSale();
        return Ok(new { success, error });
    }

    [HttpGet("sale/receipt")]
    public IActionResult GetReceiptData([FromQuery] uint receiptNo, [FromQuery] uint zNo)
    {
        // receiptNo and zNo come from the query string as unsigned values; an omitted one binds to
        // 0, so a request with only receiptNo=5 calls GetReceiptData(5, 0).
        var (success, totals, data, error) = _manager.GetReceiptData(receiptNo, zNo);
        return Ok(new { success, totals, data, error });
    }

    [HttpGet("sale/last-receipt")]
    public IActionResult GetLastReceipt()
    {
        var (success, totals, data, error) = _manager.GetLastReceiptData();
        return Ok(new { success, totals, data, error });
    }

    [HttpGet("sale/totals")]
    public IActionResult GetSaleTotals()
    {
        var (success, totals, error) = _manager.GetSaleTotals();
        return Ok(new { success, totals, error });
    }

    [HttpPost("keys/block")]
    public IActionResult BlockKeys()
    {
        var (success, error) = _manager.BlockEcrKeys();
        return Ok(new { success, error });
    }

    [HttpPost("keys/unblock")]
    public IActionResult UnblockKeys()
    {
        var (success, error) = _manager.UnblockEcrKeys();
        return Ok(new { success, error });
    }

    [HttpPost("report/x")]
    public IActionResult XReport()
    {
        var (success, error) = _manager.XReport();
        return Ok(new { success, error });
    }

    [HttpPost("report/z")]
    public IActionResult ZReport()
    {
        var (success, error) = _manager.ZReport();
        return Ok(new { success, error });
    }
}

/// <summary>
/// Body for cashier/name; Name is nullable and the action replaces null with an empty string.
/// </summary>
public class SetCashierNameRequest
{
    public string? Name { get; set; }
}

public class SetSaleTypeRequest
{
    /// <summary>
    /// Body for sale/type, holding the int passed unchanged to SetSaleType.
    /// </summary>
    public int SaleType { get; set; }
}

public class AddItemsRequest
{
    /// <summary>
    /// Body for sale/items; a null list is replaced with an empty one by the action.
    /// </summary>
    public List<SaleItemDto>? Items { get; set; }
}

public class EndSaleRequest
{
    /// <summary>
    /// Body for sale/end, holding the int passed to EndSale.
    /// </summary>
    public int PaymentType { get; set; }
}
