/*
 * Maps HTTP routes under api/token to the shared TokenPosManager. Every action answers 200 with a
 * JSON object holding a success flag, any result and an error string, so clients read failures
 * from the body, not from the status code. Basket and payment bodies are bound from JSON and then
 * serialized again with Newtonsoft before being handed to the manager as strings. Connect and the
 * basket and payment routes await the manager; the other routes call it synchronously.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TokenPosService.Models;

namespace TokenPosService
{
    /// <summary>
    /// With ApiController, a [FromBody] argument that fails to bind, or an empty body, gets an
    /// automatic 400 before the action runs.
    /// </summary>
    [ApiController]
    [Route("api/token")]
    public class TokenPosController : ControllerBase
    {
        private readonly TokenPosManager _tokenPosManager;
        private readonly ILogger<TokenPosController> _logger;

        public TokenPosController(TokenPosManager tokenPosManager, ILogger<TokenPosController> logger)
        {
            _tokenPosManager = tokenPosManager;
            _logger = logger;
        }

        [HttpPost("connect")]
        public async Task<IActionResult> Connect()
        {
            _logger.LogDebug("Connect requested");
            var (success, deviceId, error) = await _tokenPosManager.ConnectAsync();
            return Ok(new { success, deviceId, error });
        }

        [HttpPost("disconnect")]
        public IActionResult Disconnect()
        {
            _logger.LogDebug("Disconnect requested");
            var (success, error) = _tokenPosManager.Disconnect();
            return Ok(new { success, error });
        }

        [HttpPost("reconnect")]
        public IActionResult Reconnect()
        {
            _logger.LogDebug("Reconnect requested");
            var (success, error) = _tokenPosManager.Reconnect();
            return Ok(new { success, error });
        }

        [HttpGet("status")]
        public IActionResult Status()
        {
            return Ok(new
            {
                isConnected = _tokenPosManager.IsConnected,
                deviceId = _tokenPosManager.DeviceId,
                lastDeviceType = _tokenPosManager.LastDeviceType,
                isInitialized = _tokenPosManager.IsInitialized
            });
        }

        [HttpGet("fiscal-info")]
        public IActionResult GetFiscalInfo()
        {
            _logger.LogDebug("Fiscal info requested");
            var (success, fiscalInfo, error) = _tokenPosManager.GetFiscalInfo();
            return Ok(new { success, fiscalInfo, error });
        }

        [HttpGet("device-type")]
        public IActionResult GetActiveDeviceType()
        {
            var (success, deviceType, error) = _tokenPosManager.GetActiveDeviceType();
            return Ok(new { success, deviceType, error });
        }

        [HttpPost("sale/void")]
        public IActionResult VoidSale()
        {
            _logger.LogDebug("Void sale requested");
            var (success, error) = _tokenPosManager.VoidSale();
            return Ok(new { success, error });
        }

        [HttpPost("basket")]
        public async Task<IActionResult> SendBasket([FromBody] TokenBasket basket)
        {
            _logger.LogDebug("Sending basket: {BasketID}", basket.BasketID);
            // The basket is serialized again with JsonConvert's default settings, so the manager
            // gets the model's form of the JSON rather than the client's raw body; JSON fields the
            // model lacks were already dropped when the body was bound.
            var (success, result, error) = await _tokenPosManager.SendBasketAsync(JsonConvert.SerializeObject(basket));
            // basketID is echoed from the request, not taken from the device's answer.
            return Ok(new { success, basketID = basket.BasketID, result, error });
        }

        [HttpPost("basket/split")]
        public async Task<IActionResult> SendBasketForSplitPayment([FromBody] TokenBasket basket)
        {
            _logger.LogDebug("Sending basket for split payment: {BasketID}", basket.BasketID);
            var (success, ack, error) = await _tokenPosManager.SendBasketForSplitPaymentAsync(JsonConvert.SerializeObject(basket));
            return Ok(new { success, basketID = basket.BasketID, ack, error });
        }

        [HttpPost("payment")]
        public async Task<IActionResult> SendPayment([FromBody] SendPaymentRequest request)
        {
            // If the body omits payment, the initializer on SendPaymentRequest leaves an empty
            // item with type 0 and amount 0 rather than null.
            _logger.LogDebug("Sending payment: {Type} - {Amount} (last: {IsLast})", request.Payment.Type, request.Payment.Amount, request.IsLastPayment);
            // Only the payment is serialized; IsLastPayment is passed to the manager as a separate
            // argument.
            var (success, ack, error) = await _tokenPosManager.SendPaymentAsync(JsonConvert.SerializeObject(request.Payment), request.IsLastPayment);
            return Ok(new { success, ack, error });
        }

        [HttpGet("sale/last")]
        public IActionResult GetLastSaleResult()
        {
            var (success, result, error) = _tokenPosManager.GetLastSaleResult();
            return Ok(new { success, result, error });
        }

        /// <summary>
        /// Routing prefers the literal segment, so sale/last is always handled by
        /// GetLastSaleResult, and a basket id of "last" cannot be looked up here.
        /// </summary>
        [HttpGet("sale/{basketId}")]
        public IActionResult GetSaleResult(string basketId)
        {
            var (success, result, error) = _tokenPosManager.GetSaleResult(basketId);
            return Ok(new { success, result, error });
        }
    }

    // Request models
    public class SendPaymentRequest
    {
        public TokenPaymentItem Payment { get; set; } = new();
        /// <summary>
        /// False when the body omits it.
        /// </summary>
        public bool IsLastPayment { get; set; }
    }
}
