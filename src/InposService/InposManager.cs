/*
 * Wraps every InposExt SDK operation in a synchronous method that returns a success flag, an
 * optional result and an error string. Each SDK call is queued as an action on _sdkCalls and run,
 * one at a time and in order, by a single background worker thread, while the calling thread
 * blocks in OnSdkThread until the result or exception comes back. Connect runs Initialize on that
 * worker, so all later calls run on the same thread that initialized the SDK. Connect then
 * registers the state callback, refreshes the cached state and reads the device info. _cachedState
 * is written both by the worker (QueryStateCore) and by the SDK's callback thread, so every access
 * goes through _stateLock. The link flags can be cleared by Connect or by Describe after any
 * failing call.
 */
using System.Collections.Concurrent;
using Inpos;
using InposService.Models;
using Microsoft.Extensions.Logging;

namespace InposService;

/// <summary>
/// Drives the Inpos ECR through the InposExt SDK.
///
/// The SDK wants every call made from the thread that called Initialize, so all calls run on one
/// dedicated thread. The ECR pushes its state through a callback; the last known state is cached.
/// </summary>
public class InposManager
{
    /// <summary>
    /// Passed as the timeout argument of every timed SDK call except Initialize, which gets
    /// TIMEOUT_CONNECT.
    /// </summary>
    private const uint TIMEOUT_DEFAULT = 10000;
    private const uint TIMEOUT_CONNECT = 30000;
    /// <summary>
    /// Initialize is retried up to this many times, but only while it keeps returning
    /// InposConnectionError; any other result ends the loop at once.
    /// </summary>
    private const int CONNECT_ATTEMPTS = 3;
    /// <summary>
    /// Both the batch size in AddMultipleSaleItems and the fixed length of the items array sent
    /// with each batch; e.g. 23 items go as batches of 10, 10 and 3.
    /// </summary>
    private const int MAX_ITEMS_PER_CALL = 10;

    private readonly ILogger<InposManager> _logger;
    /// <summary>
    /// Unbounded work queue for the SDK worker. Actions are taken in the order they were added, so
    /// SDK calls never overlap and run in the order callers queued them.
    /// </summary>
    private readonly BlockingCollection<Action> _sdkCalls = new();
    /// <summary>
    /// One delegate instance, made once in the constructor, is registered by every successful
    /// Connect and is kept alive by this field for the manager's lifetime.
    /// </summary>
    private readonly InposExt.EcrStateChangeCallback _ecrStateCallback;
    /// <summary>
    /// Guards _cachedState, which is written from the worker and from the SDK's callback thread and
    /// read from request threads.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Until Connect queries the ECR or a callback arrives, readers see Initialization and Idle.
    /// </summary>
    private EcrStateDto _cachedState = ToStateDto(InposEcrState.InposEcrInitialization, InposEcrSaleState.InposSaleIdle);
    /// <summary>
    /// Written on the worker and read through IsConnected from any thread without taking a lock.
    /// </summary>
    private volatile bool _isConnected;
    /// <summary>
    /// Set by a failed Connect and by Describe on connection or not-initialized errors; only a
    /// successful Connect clears it, and Disconnect leaves it as it is.
    /// </summary>
    private string? _lastLinkError;
    /// <summary>
    /// Set only by a fully successful ReadDeviceInfo and cleared by Disconnect; a failed Connect
    /// keeps the previous value.
    /// </summary>
    private string? _serialNo;

    public bool IsConnected => _isConnected;
    public string? LastLinkError => _lastLinkError;
    public string? SerialNo => _serialNo;

    public InposManager(ILogger<InposManager> logger)
    {
        _logger = logger;
        _ecrStateCallback = OnEcrStateChanged;

        // The worker starts as soon as the manager is built. As a background thread, it does not
        // keep the process alive when the host stops.
        var sdkThread = new Thread(() =>
        {
            // GetConsumingEnumerable blocks while the queue is empty and hands out each queued
            // action once.
            foreach (var call in _sdkCalls.GetConsumingEnumerable())
            {
                // Every action here comes from OnSdkThread, which catches the call's exception and
                // passes it to the waiting caller, so one failing call does not stop the worker.
                call();
            }
        })
        {
            IsBackground = true,
            Name = "InposExt"
        };
        sdkThread.Start();
    }

    // ==================== CONNECTION ====================
    public (bool success, DeviceInfoDto? info, string? error) Connect(ConnectRequest request)
    {
        // Initialize runs here, on the worker, so the thread that initializes the SDK is the same
        // one that runs every later call.
        return OnSdkThread(() =>
        {
            // Seeded with the retryable error so the loop runs at least once. E.g. connection
            // errors on tries 1 and 2 and success on 3 give NoError; three connection errors give
            // up with the third.
            var err = InposExtError.InposConnectionError;
            for (int attempt = 1; attempt <= CONNECT_ATTEMPTS && err == InposExtError.InposConnectionError; attempt++)
            {
                _logger.LogInformation("Initialize {SerialNo} on {Ip}:{Port} (attempt {Attempt}/{Max})",
                    request.SerialNo, request.IpAddress, request.Port, attempt, CONNECT_ATTEMPTS);
                err = InposExt.Initialize((uint)request.ApplicationNo, request.SerialNo, request.IpAddress, request.Port, TIMEOUT_CONNECT);
            }

            // Every failure ends up here, including argument errors, which are not retried.
            if (err != InposExtError.InposNoError)
            {
                _isConnected = false;
                // Describe stores only connection and not-initialized errors; this assignment also
                // keeps the other kinds for LastLinkError.
                _lastLinkError = Describe(err);
                _logger.LogError("Connect failed: {Error}", _lastLinkError);
                return (false, (DeviceInfoDto?)null, _lastLinkError);
            }

            _isConnected = true;
            _lastLinkError = null;
            // The callback is registered only after Initialize succeeds, so state pushes start
            // once the link is up.
            InposExt.SetEcrStateCallback(_ecrStateCallback);
            // The result is ignored, so a failed state query does not fail Connect; only
            // ReadDeviceInfo decides the outcome. A connection error here still clears
            // _isConnected through Describe.
            QueryStateCore();
            return ReadDeviceInfo();
        });
    }

    public (bool success, string? error) Disconnect()
    {
        return OnSdkThread(() =>
        {
            // The callback is removed before Close, so later pushes stop updating the cache, and
            // GetCachedState keeps returning the last state it saw.
            InposExt.SetEcrStateCallback(null);
            InposExt.Close();
            _isConnected = false;
            _serialNo = null;
            _logger.LogInformation("Disconnected from Inpos ECR");
            // Disconnect reports success whatever Close does.
            return (true, (string?)null);
        });
    }

    /// <summary>
    /// Never touches the SDK queue, so it answers at once even while a long SDK call is running;
    /// the value can lag the ECR until the next push or query.
    /// </summary>
    public EcrStateDto GetCachedState()
    {
        lock (_stateLock)
        {
            return _cachedState;
        }
    }

    /// <summary>
    /// On success this also refreshes SerialNo.
    /// </summary>
    public (bool success, DeviceInfoDto? info, string? error) GetDeviceInfo() => OnSdkThread(ReadDeviceInfo);

    /// <summary>
    /// On success this also replaces the cached state.
    /// </summary>
    public (bool success, EcrStateDto? state, string? error) QueryState() => OnSdkThread(QueryStateCore);

    // ==================== CASHIER ====================
    public (bool success, string? error) Login() => Run(() => InposExt.Login(TIMEOUT_DEFAULT));

    public (bool success, string? error) Logout() => Run(() => InposExt.Logout(TIMEOUT_DEFAULT));

    public (bool success, string? error) SetCashierName(string name) => Run(() => InposExt.SetCashierName(TIMEOUT_DEFAULT, name));

    // ==================== SALE ====================
    public (bool success, string? error) StartSale() => Run(() => InposExt.StartSale(TIMEOUT_DEFAULT));

    /// <summary>
    /// The int is cast to InposSaleType unchecked, so a value outside the enum is passed on as it
    /// is.
    /// </summary>
    public (bool success, string? error) SetSaleType(int saleType) => Run(() => InposExt.SetSaleType(TIMEOUT_DEFAULT, (InposSaleType)saleType));

    /// <summary>
    /// ToSdkItem runs inside the queued action, on the worker. The totals come back as the SDK
    /// filled them after adding the item.
    /// </summary>
    public (bool success, SaleTotalsDto? totals, string? error) AddSaleItem(SaleItemDto item)
    {
        return RunWithTotals((ref InposEcrSaleTotals totals) =>
        {
            var sdkItem = ToSdkItem(item);
            return InposExt.AddSaleItem(TIMEOUT_DEFAULT, ref sdkItem, ref totals);
        });
    }

    /// <summary>
    /// All batches run inside one queued action, so no other caller's SDK call can come between
    /// them. It stops at the first batch that fails; batches already sent stay on the ECR. The
    /// caller then gets null totals and no count of how many items went in, and only the log lines
    /// show that.
    /// </summary>
    public (bool success, SaleTotalsDto? totals, string? error) AddMultipleSaleItems(List<SaleItemDto> items)
    {
        return RunWithTotals((ref InposEcrSaleTotals totals) =>
        {
            // The SDK takes at most MAX_ITEMS_PER_CALL items a call: longer lists go in batches.
            InposExtError err;
            int first = 0;
            // A do-while makes one call even for an empty list: the batch is empty, count is 0,
            // first becomes 10, and 10 < 0 ends the loop.
            do
            {
                var batch = items.Skip(first).Take(MAX_ITEMS_PER_CALL).ToList();
                // items is always a full array of MAX_ITEMS_PER_CALL entries; only the first count
                // entries are filled and the rest keep their default values.
                var multiple = new InposEcrMultipleSaleItems
                {
                    count = (ushort)batch.Count,
                    items = new InposEcrSaleItem[MAX_ITEMS_PER_CALL]
                };
                for (int i = 0; i < batch.Count; i++)
                {
                    multiple.items[i] = ToSdkItem(batch[i]);
                }

                err = InposExt.AddMultipleSaleItems(TIMEOUT_DEFAULT, ref multiple, ref totals);
                // multiple.count is read after the by-ref call. E.g. with 23 items all accepted,
                // the three lines read 10/23, 20/23 and 23/23.
                _logger.LogInformation("AddMultipleSaleItems: {Added}/{Requested} items added", first + multiple.count, items.Count);
                // first moves by the full batch size even after the shorter last batch; e.g. with
                // 23 items it reaches 30, and 30 < 23 ends the loop.
                first += MAX_ITEMS_PER_CALL;
            }
            while (err == InposExtError.InposNoError && first < items.Count);
            return err;
        });
    }

    public (bool success, SaleTotalsDto? totals, string? error) DeleteLastSaleItem()
    {
        return RunWithTotals((ref InposEcrSaleTotals totals) => InposExt.DeleteLastSaleItem(TIMEOUT_DEFAULT, ref totals));
    }

    public (bool success, SaleTotalsDto? totals, string? error) GetSaleTotals()
    {
        // Totals are read through SaleState; the sale state and the receipt it also gives back are
        // discarded.
        return RunWithTotals((ref InposEcrSaleTotals totals) =>
        {
            var receipt = new InposSaleReceipt(0, 0);
            return InposExt.SaleState(TIMEOUT_DEFAULT, out _, ref totals, ref receipt);
        });
    }

    public (bool success, EcrStateDto? state, string? error) AddPayment(PaymentDto payment)
    {
        // The acquirer decides which overload is used. PaymentType and Acquirer are plain casts of
        // the DTO's ints, and these calls take no timeout.
        return RunThenQueryState(() => payment.Acquirer.HasValue
            ? InposExt.AddPayment((PaymentType)payment.PaymentType, payment.Amount, (Acquirer)payment.Acquirer.Value)
            : InposExt.AddPayment((PaymentType)payment.PaymentType, payment.Amount));
    }

    public (bool success, EcrStateDto? state, string? error) EndSale(int paymentType)
    {
        // The int is cast to PaymentType unchecked; on success the state is read in the same
        // queued action.
        return RunThenQueryState(() => InposExt.EndSale((PaymentType)paymentType));
    }

    public (bool success, ReceiptDto? data, string? error) EndSaleWithInvoice(InvoiceDto invoice)
    {
        // After a successful invoice, receipt (0, 0), the last one, is read to report what was
        // issued.
        return OnSdkThread(() =>
        {
            var data = new InposInvoiceData
            {
                invoiceType = (InvoiceType)invoice.InvoiceType,
                noType = (CustomerNoType)invoice.NoType,
                customerNo = invoice.CustomerNo,
                invoiceNo = invoice.InvoiceNo,
                slipCount = invoice.SlipCount,
                printDeliveryNote = invoice.PrintDeliveryNote
            };
            var err = InposExt.EndSaleWithInvoice(ref data);
            if (err != InposExtError.InposNoError)
            {
                return (false, (ReceiptDto?)null, Describe(err));
            }

            // A failure of this read is not passed on: the caller then gets success with a null
            // receipt.
            var (_, _, receipt, _) = ReadReceipt(0, 0);
            return (true, receipt, (string?)null);
        });
    }

    public (bool success, string? error) CancelSale() => Run(() => InposExt.CancelSale(TIMEOUT_DEFAULT));

    // ==================== RECEIPTS ====================
    public (bool success, SaleTotalsDto? totals, ReceiptDto? data, string? error) GetReceiptData(uint receiptNo, uint zNo)
    {
        return OnSdkThread(() => ReadReceipt(receiptNo, zNo));
    }

    // Receipt (0, 0) is the last one.
    public (bool success, SaleTotalsDto? totals, ReceiptDto? data, string? error) GetLastReceiptData() => GetReceiptData(0, 0);

    // ==================== KEYS & REPORTS ====================
    public (bool success, string? error) BlockEcrKeys() => Run(InposExt.BlockEcrKeys);

    public (bool success, string? error) UnblockEcrKeys() => Run(InposExt.UnblockEcrKeys);

    public (bool success, string? error) XReport() => Run(InposExt.XReport);

    public (bool success, string? error) ZReport() => Run(InposExt.ZReport);

    // ==================== HELPERS ====================
    private delegate InposExtError TotalsCall(ref InposEcrSaleTotals totals);

    /// <summary>
    /// Queues the call and blocks the calling thread until the worker has run it, then returns its
    /// value or rethrows its exception (GetResult rethrows the original exception, not an
    /// AggregateException). Calling this from the worker itself would hang, because the queued
    /// action could only run after the current one finishes. For that reason, code already on the
    /// worker calls QueryStateCore, ReadDeviceInfo and ReadReceipt directly.
    /// </summary>
    private T OnSdkThread<T>(Func<T> call)
    {
        // RunContinuationsAsynchronously keeps any continuation of the task from running inline on
        // the worker when the result is set.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sdkCalls.Add(() =>
        {
            try
            {
                result.SetResult(call());
            }
            catch (Exception ex)
            {
                result.SetException(ex);
            }
        });

        // Waits with no timeout, so a hung SDK call holds this caller and every call queued behind
        // it.
        return result.Task.GetAwaiter().GetResult();
    }

    private (bool success, string? error) Run(Func<InposExtError> call)
    {
        return OnSdkThread(() =>
        {
            var err = call();
            // Describe runs inside the same queued action, so the SDK's error detail is read right
            // after the failing call, before any other call can replace it.
            return err == InposExtError.InposNoError ? (true, (string?)null) : (false, Describe(err));
        });
    }

    private (bool success, SaleTotalsDto? totals, string? error) RunWithTotals(TotalsCall call)
    {
        return OnSdkThread(() =>
        {
            // The call fills a zeroed struct by ref. On failure, whatever it wrote is dropped and
            // the caller gets null totals.
            var totals = new InposEcrSaleTotals();
            var err = call(ref totals);
            return err == InposExtError.InposNoError
                ? (true, ToTotalsDto(totals), (string?)null)
                : (false, (SaleTotalsDto?)null, Describe(err));
        });
    }

    private (bool success, EcrStateDto? state, string? error) RunThenQueryState(Func<InposExtError> call)
    {
        return OnSdkThread(() =>
        {
            var err = call();
            // The operation and the state query run in one queued action, so no other SDK call
            // comes between them. A failed query after a successful operation is reported as a
            // failure.
            return err == InposExtError.InposNoError ? QueryStateCore() : (false, (EcrStateDto?)null, Describe(err));
        });
    }

    // Runs on the SDK thread.
    private (bool success, EcrStateDto? state, string? error) QueryStateCore()
    {
        // The cache is replaced only on success; a failed query leaves the previous state in
        // place.
        var err = InposExt.EcrSaleState(TIMEOUT_DEFAULT, out var ecrState, out var saleState);
        if (err != InposExtError.InposNoError)
        {
            return (false, null, Describe(err));
        }

        var state = ToStateDto(ecrState, saleState);
        // The callback thread writes the same field, so the write is locked.
        lock (_stateLock)
        {
            _cachedState = state;
        }
        return (true, state, null);
    }

    // Runs on the SDK thread.
    private (bool success, DeviceInfoDto? info, string? error) ReadDeviceInfo()
    {
        // The four reads are chained: each runs only if all before it succeeded, and the first
        // error is the one described. E.g. if SaleLimit fails, LastZDateTime and EcrDateTime are
        // skipped.
        var err = InposExt.ActiveDevice(out var serialNo);
        ulong saleLimit = 0;
        int lastZ = 0, ecrTime = 0;
        if (err == InposExtError.InposNoError) err = InposExt.SaleLimit(TIMEOUT_DEFAULT, ref saleLimit);
        if (err == InposExtError.InposNoError) err = InposExt.LastZDateTime(TIMEOUT_DEFAULT, ref lastZ);
        if (err == InposExtError.InposNoError) err = InposExt.EcrDateTime(TIMEOUT_DEFAULT, ref ecrTime);
        if (err != InposExtError.InposNoError)
        {
            return (false, null, Describe(err));
        }

        // Set only after all four reads succeed, so a partial failure keeps the old serial number.
        _serialNo = serialNo;
        return (true, new DeviceInfoDto
        {
            SerialNo = serialNo,
            Version = InposExt.Version(),
            SaleLimit = saleLimit,
            LastZDateTime = lastZ,
            EcrDateTime = ecrTime
        }, null);
    }

    // Runs on the SDK thread.
    private (bool success, SaleTotalsDto? totals, ReceiptDto? data, string? error) ReadReceipt(uint receiptNo, uint zNo)
    {
        // The receipt and zNo select which receipt to read. The DTO is built from this struct
        // after the by-ref call, not from the arguments, so for (0, 0) the caller sees the numbers
        // the SDK wrote back.
        var receipt = new InposSaleReceipt(receiptNo, zNo);
        var totals = new InposEcrSaleTotalsExt();
        var err = InposExt.ReceiptData(TIMEOUT_DEFAULT, ref receipt, ref totals);
        if (err != InposExtError.InposNoError)
        {
            return (false, null, null, Describe(err));
        }

        // CreditCardPaymentAmount is taken from the credit-card breakdown's total, so it always
        // equals CreditCardPayment.TotalAmount.
        var dto = new SaleTotalsDto
        {
            TotalAmount = totals.totalAmount,
            TotalVat = totals.totalVat,
            AmountToPay = totals.amountToPay,
            CashPaymentAmount = totals.cashPaymentAmount,
            CreditCardPaymentAmount = totals.creditCardPayment.totalAmount,
            ItemCount = totals.itemCount,
            CreditCardPayment = ToBreakdownDto(totals.creditCardPayment),
            MealCardPayment = ToBreakdownDto(totals.mealCardPayment)
        };
        return (true, dto, new ReceiptDto
        {
            ReceiptNo = receipt.receiptNo,
            ZNo = receipt.zNo,
            EruNo = receipt.eruNo,
            DateTime = receipt.dateTime
        }, null);
    }

    // Runs on the SDK thread: the error with the SDK's detail of it.
    private string Describe(InposExtError err)
    {
        // ErrorDetail is read right after the failing call, which is why this must run on the
        // worker.
        var message = $"{err} ({InposExt.ErrorDetail()})";
        // Only these two errors mark the link as down. Other errors, such as an invalid ECR state,
        // leave IsConnected as it was. Because of this, IsConnected can turn false after any
        // operation, not only after Connect.
        if (err == InposExtError.InposConnectionError || err == InposExtError.InposNotInitializedError)
        {
            _isConnected = false;
            _lastLinkError = message;
        }
        _logger.LogWarning("InposExt error: {Error}", message);
        return message;
    }

    // Called by the SDK from its own thread.
    private void OnEcrStateChanged(int ecrState, int saleState)
    {
        // The raw ints are cast unchecked; for a number outside the enum, the DTO keeps that
        // number and ToString gives the number itself as the name.
        var state = ToStateDto((InposEcrState)ecrState, (InposEcrSaleState)saleState);
        // The worker's QueryStateCore writes the same field, so the write is locked.
        lock (_stateLock)
        {
            _cachedState = state;
        }
        _logger.LogInformation("ECR state: {EcrState}, sale state: {SaleState}", state.EcrStateName, state.SaleStateName);
    }

    private static EcrStateDto ToStateDto(InposEcrState ecrState, InposEcrSaleState saleState)
    {
        return new EcrStateDto
        {
            EcrState = (int)ecrState,
            EcrStateName = ecrState.ToString(),
            SaleState = (int)saleState,
            SaleStateName = saleState.ToString()
        };
    }

    private static InposEcrSaleItem ToSdkItem(SaleItemDto item)
    {
        return new InposEcrSaleItem
        {
            unitPrice = item.UnitPrice,
            multiplier = item.Multiplier,
            discountRate = item.DiscountRate,
            discountAmount = item.DiscountAmount,
            name = item.Name,
            section = item.Section,
            unit = (Unit)item.Unit
        };
    }

    /// <summary>
    /// No card breakdowns are set here; only ReadReceipt's extended totals fill CreditCardPayment
    /// and MealCardPayment.
    /// </summary>
    private static SaleTotalsDto ToTotalsDto(InposEcrSaleTotals totals)
    {
        return new SaleTotalsDto
        {
            TotalAmount = totals.totalAmount,
            TotalVat = totals.totalVat,
            AmountToPay = totals.amountToPay,
            CashPaymentAmount = totals.cashPaymentAmount,
            CreditCardPaymentAmount = totals.creditCardPaymentAmount,
            ItemCount = totals.itemCount
        };
    }

    /// <summary>
    /// A null acquirers array gives an empty list, and entries with a zero amount are dropped. E.g.
    /// [(5, 300), (0, 0)] gives a single entry with Id 5 and Amount 300.
    /// </summary>
    private static PaymentBreakdownDto ToBreakdownDto(InposEcrPayment payment)
    {
        return new PaymentBreakdownDto
        {
            TotalAmount = payment.totalAmount,
            TotalCount = payment.totalCount,
            Acquirers = (payment.acquirers ?? [])
                .Where(a => a.amount > 0)
                .Select(a => new AcquirerAmountDto { Id = a.id, Amount = a.amount })
                .ToList()
        };
    }
}
