using System.Collections.Concurrent;
using IntegrationHub;
using static IntegrationHub.POSCommunication;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TokenPosService.Models;

namespace TokenPosService
{
    /// <summary>
    /// Bridges the synchronous, callback-based Token POS DLL to async POS flows.
    ///
    /// Consequences for this manager:
    ///  - the connection is established once (lazily, by whichever call needs it first) and then reused;
    ///  - a SerialIn reply is handed to the request that is waiting for its type; failed sale replies
    ///    also complete requests waiting on the other sale-related types;
    ///  - completed sales are kept under their basketID so they can be looked up afterwards;
    ///  - the cached fiscal info is refreshed whenever the device connects.
    /// </summary>
    public class TokenPosManager
    {
        private readonly ILogger<TokenPosManager> _logger;
        private POSCommunication? _communication;
        /// <summary>
        /// These fields are read by the public methods without taking _connectionLock. The volatile
        /// flag lets those reads see the latest value.
        /// </summary>
        private volatile bool _isConnected;
        private string? _deviceId;
        private string? _cachedFiscalInfoJson;

        // POS -> Token SerialIn event types
        private const int TYPE_BASKET_STATUS = 1;               // progress while a basket is processed
        private const int TYPE_SALE_INFO = 3;                   // a completed sale is ready
        private const int TYPE_POS_NOT_READY = 9;               // the device is not reachable
        private const int TYPE_PAYMENT_STATUS = 10;             // payment acknowledgement / progress

        // How long to keep a sale result, keyed by the basketID it belongs to.
        private static readonly TimeSpan SaleResultRetention = TimeSpan.FromHours(1);

        // Timeout values (ms)
        private const int SALE_TIMEOUT_MS = 180000;              // 3 minutes for sale completion
        private const int PAYMENT_TIMEOUT_MS = 180000;          // 3 minutes per payment step
        private const int BASKET_STATUS_TIMEOUT_MS = 30000;     // 30 seconds for basket status
        private const int CONNECT_TIMEOUT_MS = 15000;           // 15 seconds for device link-up
        private const int FISCAL_INFO_TIMEOUT_MS = 15000;       // 15 seconds for fiscal info

        // Firm name used to identify this POS instance with IntegrationHub
        private const string FIRM_NAME = "Lantanix POS";

        public bool IsConnected => _isConnected;
        public string? DeviceId => _deviceId;

        /// <summary>
        /// Last known POS device type (e.g., 0=660TR, 1=300TR as reported by the device).
        /// </summary>
        public int? LastDeviceType { get; private set; }

        /// <summary>
        /// True once the device connection has been established (communication object exists).
        /// </summary>
        public bool IsInitialized => _communication != null;

        // ------------------------------------------------------------------
        // Synchronisation state
        // ------------------------------------------------------------------
        // _connectionLock guards _isConnected / _deviceId / _linkUp / _communication / _cachedFiscalInfoJson.
        private readonly object _connectionLock = new();
        // _setupGate serialises connection setup and disconnect.
        private readonly SemaphoreSlim _setupGate = new(1, 1);
        // _fiscalInfoLock serialises the (potentially slow) fiscal info dump.
        private readonly object _fiscalInfoLock = new();

        // Completed when the device link is (re)established; replaced after each link-down so a
        // caller waiting for "the next connection" always gets a fresh Task.
        private TaskCompletionSource<string> _linkUp = NewLinkWaiter();

        // Pending request results, keyed by the SerialIn type they are waiting for.
        private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _pendingCallbacks = new();

        // Completed sale results, keyed by basketID.
        private readonly ConcurrentDictionary<string, (string Json, DateTime CompletedAt)> _saleResults = new();

        public TokenPosManager(ILogger<TokenPosManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Make sure the POSCommunication object exists, registers the callbacks and is waiting for
        /// the device to connect. Returns once the device link has come up.
        /// </summary>
        public async Task<(bool success, string? deviceId, string? error)> ConnectAsync()
        {
            try
            {
                await EnsureCommunicationAsync();

                // Take the current waiter under the lock, because a disconnect replaces _linkUp
                // with a new instance.
                Task<string> linkUp;
                lock (_connectionLock)
                {
                    linkUp = _linkUp.Task;
                }

                // The timeout only stops this call from waiting. The communication object stays,
                // and a later link-up still completes the same task.
                var completed = await Task.WhenAny(linkUp, Task.Delay(CONNECT_TIMEOUT_MS));
                if (completed != linkUp)
                {
                    _logger.LogWarning("Device not connected after {Timeout}ms; the DLL keeps waiting for it", CONNECT_TIMEOUT_MS);
                    return (false, null, "Device not connected — check the cable; it reconnects on its own once the device is back");
                }

                // The task has already completed at this point, so this await returns its device
                // ID at once.
                var id = await linkUp;
                _logger.LogInformation("Device connected: {DeviceId}", id);
                return (true, id, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize communication");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Continuations run asynchronously, so a caller resumed by TrySetResult inside
        /// OnDeviceStateChanged does not run on the DLL callback thread while _connectionLock is
        /// held.
        /// </summary>
        private static TaskCompletionSource<string> NewLinkWaiter()
            => new(TaskCreationOptions.RunContinuationsAsynchronously);

        private async Task EnsureCommunicationAsync()
        {
            // The gate makes concurrent first calls create only one instance. Later callers find
            // _communication set and return.
            await _setupGate.WaitAsync();
            try
            {
                if (_communication != null)
                {
                    return;
                }

                _logger.LogInformation("Initializing IntegrationHub with firm name: {FirmName}", FIRM_NAME);
                var communication = POSCommunication.getInstance(FIRM_NAME);

                lock (_connectionLock)
                {
                    _communication = communication;
                }

                // Callbacks are registered while the gate is still held, so Disconnect cannot drop
                // the object part-way through registration.
                await Task.Run(() =>
                {
                    communication.setDeviceStateCallback(new DeviceStateCallback((isConnected, id) =>
                    {
                        OnDeviceStateChanged(isConnected, id);
                    }));

                    communication.setSerialInCallback(new SerialInCallback((type, value) =>
                    {
                        OnSerialIn(type, value);
                    }));
                });
            }
            finally
            {
                _setupGate.Release();
            }
        }

        /// <summary>
        /// This is called by the DLL on its own thread, once for every link change it reports.
        /// </summary>
        private void OnDeviceStateChanged(bool isConnected, string id)
        {
            // Missing or empty ID means the callback fired before the device handshake completed.
            var actuallyConnected = isConnected && !string.IsNullOrEmpty(id);

            _logger.LogInformation("Device state changed: connected={Connected}, id={Id} (raw flag {Raw})",
                actuallyConnected, id, isConnected);

            if (actuallyConnected)
            {
                lock (_connectionLock)
                {
                    _isConnected = true;
                    _deviceId = id;
                    // TrySetResult ignores a repeated connect while the waiter is already
                    // complete. The task keeps the first ID, but _deviceId takes the newest one.
                    _linkUp.TrySetResult(id);
                }

                // Populate the fiscal info cache in the background so callers of GetFiscalInfo
                // don't block for the device round-trip.
                RefreshFiscalInfoInBackground();
                return;
            }

            lock (_connectionLock)
            {
                _isConnected = false;
                _deviceId = null;
                _cachedFiscalInfoJson = null;
                // An uncompleted waiter is kept, so callers already waiting on it are released by
                // the next link-up.
                if (_linkUp.Task.IsCompleted)
                {
                    // Start waiting for the next successful link-up.
                    _linkUp = NewLinkWaiter();
                }
            }

            _logger.LogWarning("Device disconnected");
        }

        /// <summary>
        /// The DLL calls this for every device event. A null value is handed to waiters as an empty
        /// string.
        /// </summary>
        private void OnSerialIn(int type, string value)
        {
            _logger.LogInformation("SerialIn callback: type={Type}, value={Value}",
                type, value?.Length > 200 ? value[..200] + "..." : value);

            // Remember the verdict under its basketID so it can be asked for afterwards,
            // even when no request is waiting any more.
            if (type == TYPE_SALE_INFO)
            {
                // The result is stored before any waiter is completed, so GetSaleResult already
                // finds it by the time the sale call returns.
                KeepSaleResult(value);
            }

            // Hand the reply to the request waiting for this type.
            var resolvedPendingRequest = false;
            // Only one waiter per type exists. If none is registered, the reply is dropped after
            // the steps above.
            if (_pendingCallbacks.TryRemove(type, out var pending))
            {
                pending.TrySetResult(value ?? "");
                resolvedPendingRequest = true;
            }

            // A failed sale ends the sequence: hand the result to requests waiting on the other steps
            // instead of leaving them to time out.
            if (type == TYPE_SALE_INFO && IsFailedSale(value))
            {
                CompletePendingCallback(TYPE_BASKET_STATUS, value);
                CompletePendingCallback(TYPE_PAYMENT_STATUS, value);
            }

            // A failed basket or payment step also completes a request waiting for the sale result.
            if (!resolvedPendingRequest)
            {
                if (type == TYPE_PAYMENT_STATUS || type == TYPE_BASKET_STATUS)
                {
                    if (IsFailedSale(value))
                    {
                        CompletePendingCallback(TYPE_SALE_INFO, value);
                    }
                }
            }

            // POS not ready — fail everything waiting
            if (type == TYPE_POS_NOT_READY)
            {
                var errorMessage = "POS device sale screen is not active";
                FailPendingCallback(TYPE_SALE_INFO, errorMessage);
                FailPendingCallback(TYPE_PAYMENT_STATUS, errorMessage);
                FailPendingCallback(TYPE_BASKET_STATUS, errorMessage);
            }
        }

        /// <summary>
        /// Drop the connection to the device. The POSCommunication object is discarded;
        /// a later Connect makes a fresh one.
        /// </summary>
        public (bool success, string? error) Disconnect()
        {
            // This blocks the calling thread until any connection setup in progress has finished.
            _setupGate.Wait();
            try
            {
                lock (_connectionLock)
                {
                    if (_communication != null)
                    {
                        // Requests still in _pendingCallbacks are not completed here. They end on
                        // their own timeout.
                        _communication.deleteCommunication();
                        _communication = null;
                    }

                    _isConnected = false;
                    _deviceId = null;
                    _cachedFiscalInfoJson = null;
                    if (_linkUp.Task.IsCompleted)
                    {
                        _linkUp = NewLinkWaiter();
                    }
                }

                _logger.LogInformation("Disconnected from Token POS device");
                return (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disconnecting");
                return (false, ex.Message);
            }
            finally
            {
                _setupGate.Release();
            }
        }

        /// <summary>
        /// Reconnect to the device if the connection has dropped.
        /// This just calls reConnect() on the existing communication object.
        /// </summary>
        public (bool success, string? error) Reconnect()
        {
            try
            {
                // _communication is read without the gate, so a concurrent Disconnect can clear it
                // right after this check.
                if (_communication == null)
                {
                    return (false, "Communication not initialized. Call Connect first.");
                }

                _communication.reConnect();
                _logger.LogInformation("Reconnect initiated");
                return (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reconnecting");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Fetch fiscal info (sections, PLU count, ...) from the POS device.
        /// Uses the cache populated on connect unless missing.
        /// </summary>
        public (bool success, TokenFiscalInfo? fiscalInfo, string? error) GetFiscalInfo()
        {
            // The cache is read without a lock. Reading a reference is atomic, so this sees either
            // the old string or the new one.
            var json = _cachedFiscalInfoJson;

            if (json == null)
            {
                var communication = _communication;
                if (communication != null && _isConnected)
                {
                    try
                    {
                        // With onlyIfMissing, a dump stored meanwhile by the background refresh is
                        // reused instead of asking the device again.
                        json = FetchFiscalInfo(communication, onlyIfMissing: true);
                    }
                    catch (Exception ex)
                    {
                        return (false, null, $"Failed to fetch fiscal info: {ex.Message}");
                    }
                }
                else
                {
                    return (false, null, "No device connected or fiscal info not available");
                }
            }

            try
            {
                _logger.LogInformation("Parsing fiscal info JSON ({Length} chars): {Json}",
                    json?.Length ?? 0, json?.Length > 300 ? json[..300] + "..." : json);

                // A null or empty reply deserializes to null. That still returns success, with a
                // null fiscalInfo.
                var fiscalInfo = JsonConvert.DeserializeObject<TokenFiscalInfo>(json ?? "");

                _logger.LogInformation("Parsed fiscal info: sectionCount={SectionCount}, sections={Sections}, pluCount={PluCount}",
                    fiscalInfo?.SectionCount ?? -1,
                    fiscalInfo?.Sections != null ? string.Join(", ", fiscalInfo.Sections.Select(s => $"[{s.SectionNo}:{s.TaxPercent}]")) : "null",
                    fiscalInfo?.PluCount ?? -1);

                return (true, fiscalInfo, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse fiscal info from: {Json}", json);
                return (false, null, $"Failed to parse fiscal info: {ex.Message}");
            }
        }

        /// <summary>
        /// Dynamically detect the active POS device type (0=660TR, 1=300TR) from the connected device.
        /// </summary>
        public (bool success, int deviceType, string? error) GetActiveDeviceType()
        {
            if (_communication == null || !_isConnected)
            {
                return (false, -1, "No device connected");
            }

            try
            {
                var idx = _communication.getActiveDeviceIndex();
                // LastDeviceType changes only when the device answered. Failures leave the
                // previous value.
                LastDeviceType = idx;
                return (true, idx, null);
            }
            catch (Exception ex)
            {
                return (false, -1, ex.Message);
            }
        }

        /// <summary>
        /// Void the current sale. Works only on the 300TR.
        /// </summary>
        public (bool success, string? error) VoidSale()
        {
            var communication = _communication;
            if (communication == null || !_isConnected)
            {
                return (false, "No device connected");
            }

            try
            {
                // 660TR does not support void; check device type
                var deviceType = communication.getActiveDeviceIndex();
                // Any index other than 1 is refused, including values not named above.
                if (deviceType != 1) // 300TR only
                {
                    return (false, "Void is supported on 300TR only");
                }

                // This does not wait for a SerialIn reply. Only the direct return value is
                // checked, where 0 means failure.
                var result = communication.sendPayment("{\"isVoid\":true}");
                _logger.LogInformation("Void requested; sendPayment returned: {Result}", result);

                return result == 0
                    ? (false, "sendPayment failed (returned 0)")
                    : (true, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error voiding sale");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Send a full basket (items + payment) to the device through POSCommunication.sendBasket.
        /// Waits until the sale completes or times out.
        /// </summary>
        public async Task<(bool success, TokenSaleResult? result, string? error)> SendBasketAsync(string basketJson)
        {
            if (_communication == null || !_isConnected)
            {
                return (false, null, "No device connected");
            }

            try
            {
                _logger.LogInformation("Sending basket to device...");

                // Unlike the link waiter, this TCS may run the awaiting continuation inline on the
                // thread that completes it, either the DLL callback thread or the timer.
                var saleTcs = new TaskCompletionSource<string>();
                // The waiter is registered before sendBasket, so a reply arriving during the call
                // is not lost. The indexer replaces any earlier waiter of the same type, and that
                // earlier waiter then ends only by its own timer.
                _pendingCallbacks[TYPE_SALE_INFO] = saleTcs;

                var sendResult = _communication.sendBasket(basketJson);
                _logger.LogInformation("sendBasket returned: {Result}", sendResult);

                if (sendResult == 0)
                {
                    _pendingCallbacks.TryRemove(TYPE_SALE_INFO, out _);
                    return (false, null, "sendBasket failed (returned 0) — device may be busy or disconnected");
                }

                // The timer starts after sendBasket returns, so the total wait is the sendBasket
                // time plus 180 s. Disposing cts on return stops the timer.
                using var cts = new CancellationTokenSource(SALE_TIMEOUT_MS);
                cts.Token.Register(() => saleTcs.TrySetException(new TimeoutException("Sale result timed out")));

                var json = await saleTcs.Task;
                _logger.LogInformation("Sale result received");

                // A failed sale (Status != 0) still returns success here, so callers must check
                // result.Status.
                var result = JsonConvert.DeserializeObject<TokenSaleResult>(json);
                return (true, result, null);
            }
            catch (TimeoutException)
            {
                _pendingCallbacks.TryRemove(TYPE_SALE_INFO, out _);
                return (false, null, $"Sale result timed out after {SALE_TIMEOUT_MS / 1000} seconds");
            }
            catch (Exception ex)
            {
                _pendingCallbacks.TryRemove(TYPE_SALE_INFO, out _);
                _logger.LogError(ex, "Error sending basket");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// 300TR only — send the basket for split payment (step 1). Waits for the device's basket
        /// status; the payments follow through <see cref="SendPaymentAsync"/>.
        /// Returns the step's acknowledgment (null when the device did not send a parseable one).
        /// </summary>
        public async Task<(bool success, TokenSaleResult? ack, string? error)> SendBasketForSplitPaymentAsync(string basketJson)
        {
            if (_communication == null || !_isConnected)
            {
                return (false, null, "No device connected");
            }

            try
            {
                _logger.LogInformation("Sending basket for split payment (300TR)...");

                // After a failed sale, OnSerialIn completes this waiter with the sale info. In
                // that case ack.Status is non-zero while success is true.
                var basketTcs = new TaskCompletionSource<string>();
                _pendingCallbacks[TYPE_BASKET_STATUS] = basketTcs;

                var sendResult = _communication.sendBasket(basketJson);
                _logger.LogInformation("sendBasket (split) returned: {Result}", sendResult);

                if (sendResult == 0)
                {
                    _pendingCallbacks.TryRemove(TYPE_BASKET_STATUS, out _);
                    return (false, null, "sendBasket failed (returned 0)");
                }

                using var cts = new CancellationTokenSource(BASKET_STATUS_TIMEOUT_MS);
                cts.Token.Register(() => basketTcs.TrySetException(new TimeoutException("Basket status timed out")));

                var json = await basketTcs.Task;
                var ack = ParseAcknowledgement(json);
                _logger.LogInformation("Basket acknowledged by device (status={Status})", ack?.Status);
                return (true, ack, null);
            }
            catch (TimeoutException)
            {
                _pendingCallbacks.TryRemove(TYPE_BASKET_STATUS, out _);
                return (false, null, "Basket acknowledgement timed out");
            }
            catch (Exception ex)
            {
                _pendingCallbacks.TryRemove(TYPE_BASKET_STATUS, out _);
                _logger.LogError(ex, "Error sending basket for split payment");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// 300TR split payment step 2..n — send a payment request for the basket sent via
        /// <see cref="SendBasketForSplitPaymentAsync"/>.
        ///
        /// When <paramref name="isLastPayment"/> is true the call waits for type 3 (completed sale)
        /// and returns the sale result; otherwise it waits for type 10 (payment status) and returns
        /// the parsed acknowledgement.
        /// </summary>
        public async Task<(bool success, TokenSaleResult? ack, string? error)> SendPaymentAsync(string paymentJson, bool isLastPayment)
        {
            if (_communication == null || !_isConnected)
            {
                return (false, null, "No device connected");
            }

            try
            {
                _logger.LogInformation("Sending payment (300TR split, isLast={IsLast})...", isLastPayment);
                
                // Type 3 = completed SaleInfo, type 10 = progress/ack from sendPayment.
                var expectedType = isLastPayment ? TYPE_SALE_INFO : TYPE_PAYMENT_STATUS;
                var timeoutMs = isLastPayment ? SALE_TIMEOUT_MS : PAYMENT_TIMEOUT_MS;
                var responseTcs = new TaskCompletionSource<string>();
                _pendingCallbacks[expectedType] = responseTcs;

                var sendResult = _communication.sendPayment(paymentJson);
                _logger.LogInformation("sendPayment returned: {Result}", sendResult);

                if (sendResult == 0)
                {
                    _pendingCallbacks.TryRemove(expectedType, out _);
                    return (false, null, "sendPayment failed (returned 0)");
                }

                using var cts = new CancellationTokenSource(timeoutMs);
                cts.Token.Register(() => responseTcs.TrySetException(new TimeoutException($"Payment response timed out (type {expectedType})")));

                var json = await responseTcs.Task;
                _logger.LogInformation("Payment response received (type {Type})", expectedType);

                if (isLastPayment)
                {
                    // Unlike the acknowledgement path, invalid JSON here throws and ends up in the
                    // general catch.
                    var result = JsonConvert.DeserializeObject<TokenSaleResult>(json);
                    return (true, result, null);
                }

                return (true, ParseAcknowledgement(json), null);
            }
            catch (TimeoutException tex)
            {
                // The key is recomputed the same way as expectedType.
                _pendingCallbacks.TryRemove(isLastPayment ? TYPE_SALE_INFO : TYPE_PAYMENT_STATUS, out _);
                _logger.LogError(tex, "Payment response timed out");
                return (false, null, tex.Message);
            }
            catch (Exception ex)
            {
                _pendingCallbacks.TryRemove(isLastPayment ? TYPE_SALE_INFO : TYPE_PAYMENT_STATUS, out _);
                _logger.LogError(ex, "Error sending payment");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Get the sale result held by a completed pending sale request, if any.
        /// </summary>
        public (bool success, TokenSaleResult? result, string? error) GetLastSaleResult()
        {
            // Look through pending callbacks for a sale result
            if (_pendingCallbacks.TryGetValue(TYPE_SALE_INFO, out var tcs))
            {
                if (tcs.Task.IsCompletedSuccessfully)
                {
                    try
                    {
                        var result = JsonConvert.DeserializeObject<TokenSaleResult>(tcs.Task.Result);
                        return (true, result, null);
                    }
                    catch (Exception ex)
                    {
                        return (false, null, $"Failed to parse sale result: {ex.Message}");
                    }
                }
            }

            // Otherwise the most recent verdict kept under its basketID.
            var last = _saleResults.Values.OrderByDescending(r => r.CompletedAt).FirstOrDefault();
            if (last.Json != null)
            {
                return (true, JsonConvert.DeserializeObject<TokenSaleResult>(last.Json), null);
            }

            return (false, null, "No sale result available");
        }

        /// <summary>
        /// Get the stored verdict of one basket, by the basketID the request carried.
        /// Fails while the device has not answered for that basket yet.
        /// </summary>
        public (bool success, TokenSaleResult? result, string? error) GetSaleResult(string basketId)
        {
            // basketId must not be null, because ConcurrentDictionary throws on a null key.
            if (!_saleResults.TryGetValue(basketId, out var stored))
            {
                return (false, null, "No result for this basket yet");
            }

            try
            {
                return (true, JsonConvert.DeserializeObject<TokenSaleResult>(stored.Json), null);
            }
            catch (Exception ex)
            {
                return (false, null, $"Failed to parse sale result: {ex.Message}");
            }
        }

        /// <summary>
        /// Remember a completed sale under its basketID (type 3 SaleInfo), and drop results
        /// that were kept past the retention window.
        /// </summary>
        private void KeepSaleResult(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            try
            {
                // The reply is parsed here just for its key. A reply without a basketID is logged
                // nowhere and simply not kept.
                var basketId = JsonConvert.DeserializeObject<TokenSaleResult>(json)?.BasketID;
                if (string.IsNullOrEmpty(basketId))
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // A later result for the same basketID overwrites the earlier one and resets its
                // retention time.
                _saleResults[basketId] = (json, now);

                // Keep the store small — results live for SaleResultRetention past completion.
                foreach (var (key, stored) in _saleResults)
                {
                    if (now - stored.CompletedAt > SaleResultRetention)
                    {
                        _saleResults.TryRemove(key, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unreadable sale result: {Json}", json);
            }
        }

        private void FailPendingCallback(int type, string errorMessage)
        {
            // The waiter is removed first, so a reply arriving later for this type finds no
            // waiter.
            if (_pendingCallbacks.TryRemove(type, out var tcs))
            {
                tcs.TrySetException(new InvalidOperationException(errorMessage));
            }
        }

        /// <summary>
        /// Refresh the cached fiscal info in the background once the link to the device is up.
        /// </summary>
        private void RefreshFiscalInfoInBackground()
        {
            // The task uses the object as it was when the connect event fired.
            var communication = _communication;
            if (communication == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    var json = FetchFiscalInfo(communication, onlyIfMissing: false);
                    _logger.LogInformation("Fiscal info refreshed on connection ({Length} chars)", json?.Length ?? 0);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to refresh fiscal info on connection");
                }
            });
        }

        /// <summary>
        /// Retrieve fiscal info directly from POSCommunication (synchronous call).
        /// </summary>
        private string? FetchFiscalInfo(POSCommunication communication, bool onlyIfMissing)
        {
            // Concurrent fetches wait here. After the first one finishes, a caller with
            // onlyIfMissing reuses the dump it stored.
            lock (_fiscalInfoLock)
            {
                if (onlyIfMissing && _cachedFiscalInfoJson != null)
                {
                    return _cachedFiscalInfoJson;
                }

                var json = communication.getFiscalInfo();
                // A null reply is cached as null, so the next GetFiscalInfo asks the device again.
                _cachedFiscalInfoJson = json;
                return json;
            }
        }

        /// <summary>
        /// Complete a pending callback TCS with the SerialIn event value.
        /// </summary>
        private void CompletePendingCallback(int type, string value)
        {
            if (_pendingCallbacks.TryRemove(type, out var tcs))
            {
                tcs.TrySetResult(value);
            }
        }

        private TokenSaleResult? ParseAcknowledgement(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<TokenSaleResult>(json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unreadable acknowledgement from device: {Json}", json);
                return null;
            }
        }

        /// <summary>
        /// Checks whether the value of a SaleInfo event is a failure (status != 0).
        /// When the value is not parseable as a TokenSaleResult we conservatively
        /// return false so the caller does not propagate unknown errors.
        /// </summary>
        private static bool IsFailedSale(string json)
        {
            // A reply without a "status" field deserializes with Status 0, so {"basketID":"x"}
            // counts as not failed.
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                var tsr = JsonConvert.DeserializeObject<TokenSaleResult>(json);
                return tsr != null && tsr.Status != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
