using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IngenicoService;

/// <summary>
/// Holds one device connection per instance. The two handles are plain fields with no lock, so
/// calls that overlap on different threads share and overwrite them; only the EX12 log and the VAT
/// map have locks. Public device operations run their blocking native calls inside Task.Run and
/// turn exceptions into { success = false, error = message }. The errorType values a caller can see
/// are paper_out, cashier_login_required, z_report_required, start_error, receipt_limit_exceeded,
/// no_active_transaction, ambiguous, post_fiscal_mark, payment_found and print_error.
/// </summary>
public class IngenicoManager
{
    /// <summary>
    /// A bare file name, so the native library is found through the normal DLL search path, such as
    /// the application directory; every extern below binds to it with the Cdecl calling convention.
    /// </summary>
    private const string DLL_PATH = "GMPSmartDLL.dll";
    /// <summary>
    /// Milliseconds, passed as the timeout argument of most native calls. It also caps the doubling
    /// delay in TryEnableMealCardPaymentWithRetry, so no single sleep there exceeds 10 s.
    /// </summary>
    private const int TIMEOUT_DEFAULT = 10000;
    /// <summary>
    /// 90 s, used for card-like payments, for VoidPayment and for the VoidAll and per-payment voids
    /// inside VoidTransaction, where the device waits on a card round trip before it replies.
    /// </summary>
    private const int TIMEOUT_CARD = 90000;
    /// <summary>
    /// 60 s per FP3_PrintMF call in PrintMFAndClose; busy retries and the outer attempt loop there
    /// each repeat the call, so the total wait can be many times this value.
    /// </summary>
    private const int TIMEOUT_PRINT_MF = 60000;

    // Number of GetTicket verification attempts run when a card payment
    // returns an ambiguous comm error. 0 disables the verification polling.
    private const int CARD_VERIFY_ATTEMPTS = 0;
    /// <summary>
    /// Pause between GetTicket verification attempts in ProcessPayment. It is only awaited between
    /// attempts, so with CARD_VERIFY_ATTEMPTS at 0 or 1 no delay ever happens.
    /// </summary>
    private const int CARD_VERIFY_DELAY_MS = 5000;

    private readonly ILogger<IngenicoManager> _logger;
    /// <summary>
    /// Native interface handle; 0 means no interface, and the device operations check it first and
    /// fail without calling the DLL. Set by CreateInterface, cleared by Cleanup and by a
    /// CreateInterface that has to replace it.
    /// </summary>
    private uint _interfaceHandle = 0;
    /// <summary>
    /// Handle of the open receipt returned by FP3_Start. Non-zero means a receipt is tracked; it is
    /// reset to 0 after Close, after VoidTransaction, on handle-error codes, by CreateInterface and
    /// by Cleanup, and RecoverTransaction or ProcessPayment can replace it with the handle the DLL
    /// reports as current.
    /// </summary>
    private ulong _transactionHandle = 0;
    /// <summary>
    /// Last data passed to StartPairing, kept so StartTransaction can pair again on its own when
    /// FP3_Start asks for pairing. It is stored before the pairing attempt, so a failed pairing
    /// still leaves it set for later auto-pairing.
    /// </summary>
    private PairingData? _lastPairingData;

    // In-memory rolling log of every EX12-routed event (ambiguous payment,
    // GetTicket verification, handle recovery, recover endpoint).
    private const int EX12_LOG_CAPACITY = 500;
    /// <summary>
    /// Guards _ex12LogBuffer for Ex12Log, GetEx12LogText and ClearEx12Log, which may run on
    /// different threads.
    /// </summary>
    private readonly object _ex12LogLock = new();
    /// <summary>
    /// Oldest entry first; Ex12Log trims from the front once it holds more than EX12_LOG_CAPACITY
    /// entries.
    /// </summary>
    private readonly LinkedList<string> _ex12LogBuffer = new();

    // VAT-rate-to-dept-index mapping read from the device.
    //
    // Key: VAT percent as integer (e.g. 20, 10, 1). Value: dept index.
    // Populated by RefreshVatRateMappingInternal() and by
    // EnableMealCardPaymentInternal(). Guarded by _vatMappingLock.
    private Dictionary<int, byte>? _vatPercentToDeptIndex;
    /// <summary>
    /// Lock for swapping and reading the VAT map. Writers always assign a new dictionary instead of
    /// editing the old one, so a reader that already holds a reference keeps a consistent snapshot.
    /// </summary>
    private readonly object _vatMappingLock = new();

    // Set once the device accepted the bLuchVoucher flag on the VAT-10
    // departments (meal-card payment). In-memory only.
    private volatile bool _mealCardEnabled = false;

        // ==================== DLL IMPORTS ====================
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_CreateInterface(ref uint phInt, byte[] szID, byte isDefault, byte[] szJsonXmlData);

        /// <summary>
        /// Opens a receipt transaction and writes its handle into hTrx through the ref argument.
        /// The unique-id, signature and user-data buffers are optional with their lengths;
        /// TryStartTransaction passes only the unique id.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_Start(
            uint hInt, ref ulong hTrx, byte IsBackground,
            byte[]? pUniqueId, int LengthOfUniqueId,
            byte[]? pUniqueIdSign, int LengthOfUniqueIdSign,
            byte[]? pUserData, int LengthOfUserData,
            int TimeoutInMiliseconds);

        /// <summary>
        /// Takes a NUL-terminated JSON item and fills two caller-owned output buffers, the echoed
        /// item and the updated ticket; each buffer's length is passed so the DLL knows how much it
        /// may write. The other Json_FP3 calls follow the same in/out buffer pattern.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_ItemSale(
            uint hInt, ulong hTrx,
            byte[] szJsonItem,
            byte[] szJsonItem_Out, int JsonItemLen_Out,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            int TimeoutInMiliseconds);

        /// <summary>
        /// Sends the payment request JSON; the device's version of the request and the updated
        /// ticket come back in the two output buffers, which ProcessPayment parses on success.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Payment(
            uint hInt, ulong hTrx,
            byte[] stPaymentRequest,
            byte[] Out_stPaymentRequest, int Out_stPaymentRequestLen,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            int TimeoutInMiliseconds);

        /// <summary>
        /// First of the three print steps of closing a receipt; CloseTransaction calls
        /// PrintTotalsAndPayments, PrintBeforeMF and PrintMF in that order before Json_FP3_Close.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_PrintTotalsAndPayments(uint hInt, ulong hTrx, int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_PrintBeforeMF(uint hInt, ulong hTrx, int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_PrintMF(uint hInt, ulong hTrx, int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Close(
            uint hInt, ulong hTrx,
            byte[] szJsonClose_Out, int szJsonCloseLen_Out, int timeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_RemoveInterfaceByHandle(uint phInt);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_RemoveInterfaceByID(string InterfaceId);

        /// <summary>
        /// Looks up an interface already registered under an ASCII id; CreateInterface uses it to
        /// reuse that interface instead of creating a second one under the same id.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_GetInterfaceHandleByID(ref uint phInt, byte[] szID);

        /// <summary>
        /// Fills a caller buffer with a unique id; TryStartTransaction passes a 24-byte buffer.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint GenerateUniqueID(byte[] szPath);

        /// <summary>
        /// Writes a text message for a return code into a caller buffer; GetErrorMsg passes a
        /// 256-byte buffer.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetErrorMessage(uint ErrorCode, byte[] Buffer);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Echo(
            uint hInt, byte[] szEcho_Out, int EchoLen_Out, int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_StartPairingInit(
            uint hInt, byte[] szPairing, byte[] szPairingResp, int PairingRespLen);

        /// <summary>
        /// Returns 0 when pairing is done; CheckPairingStatus treats any other value as not paired.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_IsGmpPairingDone(uint hInt);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_VoidAll(
            uint hInt, ulong hTrx,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds);

        /// <summary>
        /// Prints the receipt header for the ticket type given; StartTransaction calls it straight
        /// after FP3_Start.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_TicketHeader(uint hInt, ulong hTrx, int ticketType, int TimeoutInMiliseconds);

        /// <summary>
        /// Returns the live ticket JSON for a transaction handle. Used to read back state after
        /// ambiguous errors, to list payments before a void, and during recovery.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetTicket(
            uint hInt, ulong hTrx,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds);

        /// <summary>
        /// Reports the transaction handle the DLL treats as current, with its unique id in a caller
        /// buffer; ProcessPayment and RecoverTransaction use it after a handle error or when the
        /// stored handle is unknown.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_GetCurrentHandle(uint hInt, ref ulong hTrx, byte[] uniqueId, int maxLengthOfUniqueId, int timeoutInMiliseconds);

        /// <summary>
        /// Reads the active option flags and, in the same call, sets and clears the bits given in
        /// the two masks.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint FP3_OptionFlags(uint hInt, ulong hTrx, ref ulong pFlagsActive, ulong FlagsToBeSet, ulong FlagsToBeClear, int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetLastTransInfo(uint hInt, byte[] szJsonstLastTransInfo_Out, int JsonstLastTransInfoLen_Out, int timeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_SetInvoice(
            uint hInt, ulong hTrx,
            byte[] szJsonInvoiceInfo,
            byte[] szJsonInvoiceInfo_Out, int szJsonInvoiceInfoLen_Out,
            byte[] szJsonTicket_Out, int szJsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_SetOnlineInvoice(
            uint hInt, ulong hTrx,
            byte[] szJsonOnlineInvoiceInfo,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_SetTaxFree(
            uint hInt, ulong hTrx, uint Flag,
            byte[] szName, byte[] szSurname,
            byte[] szIdentificationNo, byte[] szCity, byte[] szCountry,
            byte[] szJsonTicket_Out, int szJsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_VoidItem(
            uint hInt, ulong hTrx, ushort Index,
            ulong ItemCount, byte ItemCountPrecision,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_VoidPayment(
            uint hInt, ulong hTrx, ushort Index,
            byte[] szJsonTicket_Out, int szJsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_SendGiderPusulasi(
            uint hInt, ulong hTrx,
            byte[] szJsonGiderPusulasi,
            byte[] szJsonTicket_Out, int szJsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_CustomerAvans(
            uint hInt, ulong hTrx, uint Amount,
            byte[] szJsonTicket_Out, int szJsonTicketLen_Out,
            byte[] szCustomerName, byte[] szTckn, byte[] szVkn,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Matrahsiz(
            uint hInt, ulong hTrx,
            byte[] szTck, ushort SubtypeOfTaxException, int MatrahsizAmount,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            int TimeoutInMiliseconds);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetAllowedKDVInfo(
            uint hInt,
            byte[] szJsonAllowedKdvInfo_Out, int JsonAllowedKdvInfoLen_Out,
            int TimeoutInMiliseconds);

        /// <summary>
        /// Older department reader: the counts are bytes and the last argument is a department
        /// count byte. ReadDepartmentsRoot and the public GetDepartments use it.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetDepartments(
            uint hInt,
            ref byte pNumberOfTotalDepartments,
            ref byte pNumberOfTotalDepartmentsReceived,
            byte[] szJsonDepartments,
            byte[] szJsonDepartments_Out, int JsonDepartmentsLen_Out,
            byte numberOfDepartmentRequested);

        /// <summary>
        /// Bound to the exported Json_FP3_GetTaxRates_Ex through EntryPoint, so the C# name differs
        /// from the export. Counts are ints, and the offset selects the first tax-rate slot to
        /// read.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "Json_FP3_GetTaxRates_Ex", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetTaxRates_Int(
            uint hInt,
            byte offsetOfTaxRates,
            ref int pNumberOfTotalRecords,
            ref int pNumberOfTotalRecordsReceived,
            byte[] pJsonTaxRate,
            byte[] szJsonTaxRate_Out, int JsonTaxRateLen_Out,
            int NumberOfRecordsRequested);

        /// <summary>
        /// Bound to Json_FP3_GetDepartments_Ex through EntryPoint; same int-count layout as the
        /// tax-rate reader, used by ReadDepartmentTaxIndices.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "Json_FP3_GetDepartments_Ex", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_GetDepartments_Int(
            uint hInt,
            byte offsetOfDepartments,
            ref int pNumberOfTotalDepartments,
            ref int pNumberOfTotalDepartmentsReceived,
            byte[] pJsonDepartments,
            byte[] szJsonDepartments_Out, int JsonDepartmentsLen_Out,
            int NumberOfDepartmentRequested);

        /// <summary>
        /// Writes a whole departments descriptor back to the device; EnableMealCardPaymentInternal
        /// sends the patched root object read earlier.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_SetDepartments(
            uint hInt,
            byte[] szJsonDepartments,
            byte[] szJsonResponse_Out, int JsonResponseLen_Out,
            int TimeoutInMiliseconds);

        /// <summary>
        /// Applies an amount-off to the item at IndexOfItem with a text printed next to it;
        /// ApplyDiscount sends the amount in hundredths.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint Json_FP3_Minus(
            uint hInt, ulong hTrx,
            uint Amount,
            byte[] szText,
            byte[] szJsonTicket_Out, int JsonTicketLen_Out,
            ushort IndexOfItem,
            int TimeoutInMiliseconds);

        // ==================== CONSTANTS ====================
        private const uint ERR_SUCCESS = 0x00;
        /// <summary>
        /// Both ALREADY_DONE codes are treated as success by IsAlreadyDone wherever a step may
        /// already have completed on the device, such as VoidAll and the print steps.
        /// </summary>
        private const uint ERR_ALREADY_DONE = 0x12;
        private const uint ERR_APP_ALREADY_DONE = 0x820;
        /// <summary>
        /// DEVICE_BUSY and COMM_BUSY are the only codes ExecuteWithBusyRetry retries; every other
        /// code is returned to the caller at once.
        /// </summary>
        private const uint ERR_DEVICE_BUSY = 0x811;
        private const uint ERR_COMM_BUSY = 0xF011;
        /// <summary>
        /// FP3_Start returns this when the device needs pairing; StartTransaction auto-pairs only
        /// if pairing data was stored by StartPairing.
        /// </summary>
        private const uint ERR_PAIRING_REQUIRED = 0xF020;
        // Specific paper-related error constants from Ingenico DLL
        private const uint ERR_PAPER_OUT = 0x830;           // no paper in printer
        /// <summary>
        /// Also in the IsAmbiguousError set and in IsPaperOrTimeoutError, so how a timeout is
        /// reported depends on which check a caller runs first.
        /// </summary>
        private const uint ERR_TIMEOUT = 0xF003;            // TIMEOUT_ERR
        private const uint ERR_PRN_NO_PAPER = 0xE001;       // PRN_NO_PAPRER

        // Comm-error codes where the command may still have reached the device.
        // These are routed into the GetTicket verification branch instead of
        // being surfaced as a hard fail.
        private const uint ERR_DATA_RECV_ERR = 0xF007;
        /// <summary>
        /// Together with ERR_TIMEOUT and ERR_DATA_RECV_ERR this makes up the IsAmbiguousError set.
        /// </summary>
        private const uint ERR_ACK_NOT_RECEIVED = 0xF01B;

        // Payment-specific error codes
        private const uint ERR_PAYMENT_FOUND = 0x815;       // Payment found — VoidAll cannot void
        /// <summary>
        /// VoidTransaction stops on this code: it closes the transaction, clears the handle and
        /// reports post_fiscal_mark.
        /// </summary>
        private const uint ERR_PAYMENT_CANT_VOID = 0x935;   // PAYMENT_CAN_NOT_VOID — receipt in fiscal memory

        // Cashier login required - z report not closed (firmware: MERCHANT_NOT_DEFINED = 0x805)
        private const uint ERR_CASHIER_REQUIRED = 0x805;    // MERCHANT_NOT_DEFINED — z report must be closed

        // Receipt limit exceeded - too many items on one receipt
        private const uint ERR_RECEIPT_LIMIT = 0x813;       // item/receipt limit exceeded

        // Z report required - device requires Z report before further operations
        private const uint ERR_Z_REQUIRED = 0x971;          // Z report must be done

        // Handle errors - transaction handle is missing or invalid on device
        private const uint ERR_NO_HANDLE = 0x925;           // need FP3_Start
        /// <summary>
        /// ERR_NO_HANDLE and this code make up IsHandleError; most callers respond by dropping
        /// _transactionHandle and reporting no_active_transaction.
        /// </summary>
        private const uint ERR_INVALID_HANDLE = 0x90D;      // handle lost/corrupted

        // Payment flags
        private const uint STATE_BIT_NO_PAPER = 0x20;  // NO_PAPER bit in state byte

        // Transaction flags
        private const uint FLG_BEFORE_MF_PRINTED = 0x04; // BEFORE_MF printed - point of no return

        // Retry settings for BUSY errors
        private const int BUSY_RETRY_COUNT = 5;
        /// <summary>
        /// With 5 retries ExecuteWithBusyRetry makes up to 6 calls with a 2000 ms wait between
        /// them, about 10 s of waiting before it gives up.
        /// </summary>
        private const int BUSY_RETRY_DELAY_MS = 2000;

        // Payment type constants
        private const ulong PAYMENT_CASH_TL = 1;
        /// <summary>
        /// Payment types are single bits (1, 2, 4, up to 16384); MapPaymentType picks exactly one
        /// of them per payment.
        /// </summary>
        private const ulong PAYMENT_CASH_CURRENCY = 2;
        private const ulong PAYMENT_BANK_CARD = 4;
        private const ulong PAYMENT_YEMEKCEKI = 8;           // Meal card
        private const ulong PAYMENT_MOBILE = 16;
        private const ulong PAYMENT_HEDIYE_CEKI = 32;       // Gift card/Voucher
        private const ulong PAYMENT_IKRAM = 64;
        private const ulong PAYMENT_ODEMESIZ = 128;
        private const ulong PAYMENT_KAPORA = 256;
        private const ulong PAYMENT_PUAN = 512;

        // From device documentation (ExEcrDev.bas)
        private const ulong PAYMENT_GIDER_PUSULASI = 1024;    // Gider Pusulası
        private const ulong PAYMENT_BANKA_TRANSFERI = 2048;
        private const ulong PAYMENT_CEK = 4096;               // Çek
        private const ulong PAYMENT_ACIK_HESAP = 8192;        // Açık Hesap
        private const ulong PAYMENT_DIGER = 16384;            // Diğer

        // Ticket type constants
        private const int TICKET_TYPE_SALE = 1;
        /// <summary>
        /// Ticket type values for FP3_TicketHeader; StartTransaction takes the type from its caller
        /// and defaults to 1, the sale value.
        /// </summary>
        private const int TICKET_TYPE_AVANS = 8;
        private const int TICKET_TYPE_INVOICE = 13;
        private const int TICKET_TYPE_VOID_SALE = 14;
        private const int TICKET_TYPE_REFUND = 15;
        private const int TICKET_TYPE_INFO = 19;
        private const int TICKET_TYPE_TAXFREE = 20;
        private const int TICKET_TYPE_MALI_FATURA = 28;
        private const int TICKET_TYPE_GIDER_PUSULASI = 30;

        // ==================== CONSTRUCTOR ====================
        public IngenicoManager(ILogger<IngenicoManager> logger)
        {
            // The logger is the only dependency; the handles start at 0 and the VAT map at null
            // until CreateInterface, StartTransaction or pairing fill them.
            _logger = logger;
        }

        // ==================== EX12 OBSERVABILITY ====================
        //
        // Fixed-capacity FIFO of EX12 events kept in memory so they can be
        // pulled after a failure. Each entry is a single self-contained,
        // already formatted message.
        //
        // Thread-safety: the LinkedList is guarded by _ex12LogLock.
        private void Ex12Log(string formattedMessage)
        {
            // Also surface to ILogger at Warning level so the message lands in
            // the regular log as well as the in-memory ring buffer.
            _logger.LogWarning("{Msg}", formattedMessage);

            // The timestamp is taken inside the lock, so entries carry times in the order they are
            // appended.
            lock (_ex12LogLock)
            {
                // Local time to the millisecond, then " | " and the already formatted message.
                _ex12LogBuffer.AddLast($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {formattedMessage}");
                // Keeps the buffer at EX12_LOG_CAPACITY: with 500 entries present, the 501st
                // append drops the oldest one.
                while (_ex12LogBuffer.Count > EX12_LOG_CAPACITY)
                {
                    _ex12LogBuffer.RemoveFirst();
                }
            }
        }

        /// <summary>
        /// Returns the in-memory EX12 event log as a single plain-text block
        /// (one event per line, oldest first). Returns a placeholder line if
        /// nothing has been logged since the last clear or service start.
        /// </summary>
        public string GetEx12LogText()
        {
            lock (_ex12LogLock)
            {
                // An empty buffer yields this placeholder instead of an empty string, so a caller
                // always gets readable text.
                if (_ex12LogBuffer.Count == 0) return "(no EX12 events recorded since service start)";
                // Joined inside the lock so a concurrent append or clear cannot change the list
                // while it is being enumerated.
                return string.Join("\n", _ex12LogBuffer);
            }
        }

        /// <summary>
        /// Empties the EX12 event log.
        /// Returns the number of events that were cleared.
        /// </summary>
        public int ClearEx12Log()
        {
            lock (_ex12LogLock)
            {
                // Count is read under the same lock as Clear, so the returned number is exactly
                // what was removed.
                int n = _ex12LogBuffer.Count;
                _ex12LogBuffer.Clear();
                return n;
            }
        }

        // Helper method for BUSY retry
        private async Task<uint> ExecuteWithBusyRetry(Func<uint> operation, string operationName, int maxRetries = BUSY_RETRY_COUNT)
        {
            // attempt counts calls already made; the loop runs while attempt <= maxRetries, so the
            // default of 5 allows 6 calls.
            int attempt = 0;
            while (attempt <= maxRetries)
            {
                // The native operation runs synchronously on the current thread; only the waits
                // between calls are asynchronous.
                uint result = operation();

                // COMM_BUSY/DEVICE_BUSY — wait and retry
                if (result == ERR_DEVICE_BUSY || result == ERR_COMM_BUSY)
                {
                    // No delay after the final busy reply: attempt then becomes maxRetries + 1,
                    // the loop exits and DEVICE_BUSY is reported.
                    if (attempt < maxRetries)
                    {
                        _logger.LogWarning("{Operation} returned BUSY (attempt {Attempt}/{Max}), retrying in {Delay}ms...",
                            operationName, attempt + 1, maxRetries, BUSY_RETRY_DELAY_MS);
                        await Task.Delay(BUSY_RETRY_DELAY_MS);
                    }
                    attempt++;
                    continue;
                }
                // Any non-busy code, success or failure, is returned unchanged the first time it
                // appears.
                return result;
            }
            _logger.LogError("{Operation} still BUSY after {Max} retries", operationName, maxRetries);
            // Both busy codes end up as ERR_DEVICE_BUSY here, so a caller cannot tell whether the
            // last reply was COMM_BUSY.
            return ERR_DEVICE_BUSY;
        }

        // ==================== PAYMENT TYPE MAPPING ====================
        private ulong MapPaymentType(string type)
        {
            // From ExEcrDev.bas device documentation + ENUM_PAYMENT_TYPE
            return type.ToLower() switch
            {
                "cash" => PAYMENT_CASH_TL,
                "card" => PAYMENT_BANK_CARD,
                "voucher" or "gift_card" or "hediye_ceki" => PAYMENT_HEDIYE_CEKI,
                "kaparo" or "kapora" => PAYMENT_KAPORA,
                "check" or "cek" => PAYMENT_CEK,
                "meal_card" or "yemek_ceki" => PAYMENT_YEMEKCEKI,
                "currency" => PAYMENT_CASH_CURRENCY,
                "mobile" => PAYMENT_MOBILE,
                "ikram" => PAYMENT_IKRAM,
                "puan" => PAYMENT_PUAN,
                "bank_transfer" => PAYMENT_BANKA_TRANSFERI,
                "acik_hesap" or "open_account" => PAYMENT_ACIK_HESAP,
                "other" or "diger" => PAYMENT_DIGER,
                _ => PAYMENT_CASH_TL
            };
        }

        // Returns true if the payment type is a card-like payment that requires
        // EMV processing time (manual card entry, PIN, online approval round-trip)
        // and is therefore dispatched with the extended card timeout.
        private bool IsCardLikePayment(string type)
        {
            // Matching is case-insensitive through ToLower, as in MapPaymentType, so "CARD" and
            // "card" both get the card timeout.
            string t = type.ToLower();
            // These four types get TIMEOUT_CARD and, after an ambiguous error, the GetTicket
            // verification path in ProcessPayment; every other type, including unknown ones that
            // MapPaymentType sends as cash, uses the default timeout and plain error reporting.
            return t == "card" || t == "meal_card" || t == "yemek_ceki" || t == "mobile";
        }

        // ==================== CREATE INTERFACE ====================
        public async Task<object> CreateInterface(string interfaceId, InterfaceConfig config)
        {
            // The native calls block, so the body runs on a pool thread; the lambda itself is
            // synchronous and returns an object from every branch.
            return await Task.Run(() =>
            {
                try
                {
                    // Step 1: Check if interface exists in firmware (persists across restarts)
                    uint existingHandle = 0;
                    // The id goes to the DLL as a NUL-terminated ASCII string, so non-ASCII
                    // characters become '?'. The same bytes are reused for the create call below.
                    byte[] idBytes = Encoding.ASCII.GetBytes(interfaceId + "\0");
                    uint getResult = FP3_GetInterfaceHandleByID(ref existingHandle, idBytes);

                    // Both a success code and a non-zero handle are needed to reuse; a zero handle
                    // with success falls through to creating a new interface.
                    if (getResult == ERR_SUCCESS && existingHandle != 0)
                    {
                        // Reusing an interface drops any tracked transaction handle, so a receipt
                        // still open on the device is no longer tracked here until
                        // RecoverTransaction asks the DLL for its current handle.
                        _interfaceHandle = existingHandle;
                        _transactionHandle = 0;
                        _logger.LogInformation("Reusing existing interface: {Handle}", existingHandle);
                        return new { success = true, interfaceHandle = existingHandle };
                    }

                    // Step 2: No existing interface — clear local state and create new one
                    if (_interfaceHandle != 0)
                    {
                        // The lookup found nothing, so the old local handle is released with the
                        // DLL before a new one is created; the release result is ignored.
                        FP3_RemoveInterfaceByHandle(_interfaceHandle);
                        _interfaceHandle = 0;
                        _transactionHandle = 0;
                    }

                    // Create new interface
                    uint phInt = 0;

                    // Build JSON with VML and EMV enabled
                    var jsonConfig = new
                    {
                        isTcpConnection = config.IsTcpConnection ? (byte)1 : (byte)0,
                        ip_Address = config.IpAddress,
                        port = config.Port,
                        portName = config.PortName,
                        baudRate = config.BaudRate,
                        numberOfDataBits = 8,
                        parity = 0,
                        flowControl = 0,
                        framing = 0,
                        protocolType = (byte)3,
                        vmlRetriesDuration = (byte)3,
                        vml_RuleTimeoutLimit = (uint)3000,
                        floorValueOfOptimumDuration = (uint)5000,
                        framingDelayInMs = (uint)200,
                        controlEMvRelatedMessages = (byte)1
                    };
                    // Serialized with property names exactly as written, such as ip_Address and
                    // vml_RuleTimeoutLimit, and the byte and uint values become plain JSON
                    // numbers.
                    string jsonStr = JsonConvert.SerializeObject(jsonConfig);
                    byte[] jsonData = Encoding.UTF8.GetBytes(jsonStr + "\0");
                    byte isDefault = config.IsDefault ? (byte)1 : (byte)0;

                    _logger.LogInformation("Creating interface with config: {Config}", jsonStr);

                    // On success phInt receives the new handle. On failure _interfaceHandle is
                    // left at 0, since any old handle was cleared above, so every later device
                    // call reports that no interface exists.
                    uint retcode = Json_FP3_CreateInterface(ref phInt, idBytes, isDefault, jsonData);

                    if (retcode == ERR_SUCCESS)
                    {
                        _interfaceHandle = phInt;
                        _logger.LogInformation("Interface created successfully: {Handle}", phInt);
                        return (object)new { success = true, interfaceHandle = phInt };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to create interface: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in CreateInterface");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== START TRANSACTION ====================
        public async Task<object> StartTransaction(int ticketType = 1)
        {
            // The lambda is async so it can await ExecuteWithBusyRetry; Task.Run unwraps the inner
            // task, and callers await the final result object.
            return await Task.Run(async () =>
            {
                try
                {
                    // Without an interface nothing is sent and no handle is changed.
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // Read the device's KDV slot layout once, so ItemSale targets
                    // a slot that's valid for the VatRate the POS sends. Only
                    // re-reads when the cached mapping is empty.
                    try
                    {
                        // Only a null map triggers a read. A read that fails leaves it null, so
                        // the next StartTransaction or BuildItemData tries again; a map that
                        // exists is not re-read here even if the device's VAT slots have changed.
                        if (_vatPercentToDeptIndex == null)
                        {
                            RefreshVatRateMappingInternal();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed mapping read does not stop the receipt; items then fall back to
                        // the POS department hint in BuildItemData.
                        _logger.LogWarning(ex, "StartTransaction: pre-start VAT mapping refresh threw (non-fatal)");
                    }

                    ulong hTrx;

                    // An incomplete transaction left over from a previous session
                    // (ERR_APP_ALREADY_DONE): clear it with VoidAll + Close, then
                    // try again in the same call.
                    uint retcode = TryStartTransaction(out hTrx);
                    // Needs both the already-done code and a non-zero hTrx; with hTrx 0 there is
                    // no handle to void or close, and the code drops through to the generic error
                    // reply at the end.
                    if (retcode == ERR_APP_ALREADY_DONE && hTrx != 0)
                    {
                        _logger.LogInformation("Incomplete transaction detected (handle: {Handle}), voiding and closing...", hTrx.ToString("X"));
                        // VoidAll first to undo any partial state
                        byte[] voidTicket = new byte[65536];
                        // The VoidAll result is not checked; Close below runs either way, and the
                        // second FP3_Start decides the outcome.
                        await ExecuteWithBusyRetry(() =>
                            Json_FP3_VoidAll(_interfaceHandle, hTrx, voidTicket, voidTicket.Length, TIMEOUT_DEFAULT),
                            "VoidAll (stale)"
                        );

                        // Then Close to release the handle
                        byte[] closeOut = new byte[4096];
                        // Close is called once, without busy retry, and its result is ignored.
                        Json_FP3_Close(_interfaceHandle, hTrx, closeOut, closeOut.Length, TIMEOUT_DEFAULT);

                        // Try once more with a fresh handle
                        retcode = TryStartTransaction(out hTrx);
                    }

                    // Pairing required - auto-pair if data available
                    if (retcode == ERR_PAIRING_REQUIRED && _lastPairingData != null)
                    {
                        _logger.LogInformation("Pairing required, auto-pairing...");
                        // DoPairing runs synchronously on this thread; on success it also
                        // refreshes the VAT map and starts the background meal-card enable.
                        var pairResult = DoPairing(_lastPairingData);

                        // Check if pairing succeeded
                        string pairJson = JsonConvert.SerializeObject(pairResult);
                        // DoPairing returns an anonymous object, so success is read back by
                        // serializing it and searching for "success":true; Json.NET writes compact
                        // JSON with lower-case booleans and no spaces, which this text match
                        // depends on.
                        if (pairJson.Contains("\"success\":true", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogInformation("Auto-pairing succeeded, retrying transaction...");
                            // One start attempt after pairing; its code then goes through the same
                            // success and error branches as a first attempt, including pairing
                            // being required again.
                            retcode = TryStartTransaction(out hTrx);
                        }
                        else
                        {
                            _logger.LogError("Auto-pairing failed");
                            return (object)new { success = false, error = "Pairing required but auto-pairing failed. Please pair manually." };
                        }
                    }
                    else if (retcode == ERR_PAIRING_REQUIRED)
                    {
                        // No stored pairing data, so the caller has to run StartPairing before a
                        // receipt can start.
                        return (object)new { success = false, error = "Pairing required. Please pair the device first." };
                    }

                    if (retcode == ERR_SUCCESS)
                    {
                        // The handle is stored before the header prints, so if TicketHeader fails
                        // the receipt stays tracked and VoidTransaction or RecoverTransaction can
                        // still act on it.
                        _transactionHandle = hTrx;
                        _logger.LogInformation("Transaction started: {Handle}, ticketType: {TicketType}", hTrx.ToString("X"), ticketType);

                        // Print ticket header immediately after FP3_Start
                        // This ensures header is printed even if no items are added
                        retcode = await ExecuteWithBusyRetry(() =>
                            FP3_TicketHeader(_interfaceHandle, hTrx, ticketType, TIMEOUT_DEFAULT),
                            "TicketHeader");

                        if (retcode != ERR_SUCCESS)
                        {
                            string headerError = GetErrorMsg(retcode);
                            _logger.LogError("Failed to print ticket header: {Error}", headerError);

                            // Determine error type
                            string errorType;
                            // Paper codes and the plain timeout both map to paper_out here,
                            // because IsPaperOrTimeoutError includes ERR_TIMEOUT.
                            if (IsPaperOrTimeoutError(retcode))
                            {
                                errorType = "paper_out";
                            }
                            else if (retcode == ERR_CASHIER_REQUIRED)
                            {
                                errorType = "cashier_login_required";
                            }
                            else if (retcode == ERR_Z_REQUIRED)
                            {
                                errorType = "z_report_required";
                            }
                            else
                            {
                                errorType = "start_error";
                            }

                            // errorCode is the raw native code; errorType is the coarse class the
                            // caller branches on.
                            return (object)new { success = false, error = headerError, errorCode = retcode, errorType = errorType };
                        }

                        _logger.LogInformation("Ticket header printed");
                        // The handle goes back as hexadecimal text, e.g. 255 is sent as "FF", the
                        // same form the log lines use.
                        return (object)new { success = true, transactionHandle = hTrx.ToString("X") };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to start transaction: {Error}", errorMsg);

                        // Check for Z report required error - include in error type
                        if (retcode == ERR_Z_REQUIRED)
                        {
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "z_report_required" };
                        }

                        // Check for cashier login required error
                        if (retcode == ERR_CASHIER_REQUIRED)
                        {
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "cashier_login_required" };
                        }

                        // Handle invalid/missing handle — tell service to reinitialize
                        if (IsHandleError(retcode))
                        {
                            // A handle error from FP3_Start itself is reported as
                            // no_active_transaction so the caller starts over from interface
                            // setup; _transactionHandle is not changed on this path.
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "no_active_transaction" };
                        }

                        // Any other start failure, including a second ERR_APP_ALREADY_DONE,
                        // returns only the message and code, with no errorType.
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in StartTransaction");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // FP3_Start direkt çağır, handle'ı döndür. Bkz. StartTransaction.
        private uint TryStartTransaction(out ulong hTrx)
        {
            // An out parameter must be assigned before any return; FP3_Start then overwrites it
            // through the ref argument.
            hTrx = 0;
            // isBackground=0 (FALSE)
            byte isBackground = 0;

            // Unique ID buffer: filled by the DLL, logged, then overridden with all 0xFF
            byte[] uniqueId = new byte[24]; // NELOGREF_LEN
            // The return code of GenerateUniqueID is not checked; the buffer is logged in hex and
            // then overwritten.
            GenerateUniqueID(uniqueId);
            _logger.LogWarning("TryStartTransaction: uniqueId from GenerateUniqueID = [{Hex}]", BitConverter.ToString(uniqueId));
            // Every byte is set to 0xFF, so FP3_Start receives 24 bytes of 0xFF no matter what
            // GenerateUniqueID wrote.
            for (int i = 0; i < uniqueId.Length; i++)
            {
                uniqueId[i] = 0xFF;
            }
            _logger.LogWarning("TryStartTransaction: uniqueId OVERRIDDEN to all-0xFF");

            // All optional params NULL (0)
            return FP3_Start(_interfaceHandle, ref hTrx, isBackground,
                uniqueId, uniqueId.Length, null, 0, null, 0,
                TIMEOUT_DEFAULT);
        }

        // ==================== ADD ITEM ====================
        public async Task<object> AddItem(ItemData item)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    // Items need an open receipt; without one nothing reaches the device.
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // BuildItemData may first read the VAT map from the device, so this step can
                    // issue native calls of its own before ItemSale.
                    var itemData = BuildItemData(item);
                    string itemJson = JsonConvert.SerializeObject(itemData);

                    // NUL-terminated UTF-8, so non-ASCII characters in item names go to the device
                    // as multi-byte sequences.
                    byte[] jsonItem = Encoding.UTF8.GetBytes(itemJson + "\0");
                    // Output buffers of 4 KB for the echoed item and 64 KB for the ticket; their
                    // lengths are passed as the limits the DLL may write.
                    byte[] jsonItemOut = new byte[4096];
                    byte[] jsonTicketOut = new byte[65536];

                    // The lambda captures the JSON and buffers, so each busy retry resends the
                    // same item bytes.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_ItemSale(_interfaceHandle, _transactionHandle,
                            jsonItem, jsonItemOut, jsonItemOut.Length, jsonTicketOut, jsonTicketOut.Length,
                            TIMEOUT_DEFAULT),
                        $"ItemSale ({item.Name})"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogDebug("Item added: {ItemName}", item.Name);
                        // Only the ticket buffer is parsed and returned; the echoed item in
                        // jsonItemOut is not read.
                        var ticketData = ParseJsonResponse(jsonTicketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to add item: {Error}", errorMsg);

                        // Receipt item limit — surface so the POS can stop adding items,
                        // complete the receipt, and start a follow-up one.
                        if (retcode == ERR_RECEIPT_LIMIT)
                        {
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "receipt_limit_exceeded" };
                        }

                        // Handle invalid/missing handle — clear stale handle
                        if (IsHandleError(retcode))
                        {
                            // The handle is dropped so later calls fail fast with "No active
                            // transaction" until StartTransaction opens a new receipt.
                            _transactionHandle = 0;
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "no_active_transaction" };
                        }

                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in AddItem");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== ADD CONSECUTIVE ITEMS ====================
        public async Task<object> AddItems(List<ItemData> items)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // results holds only items the device accepted, so on failure itemsAdded
                    // equals the position of the failed item in the list.
                    var results = new List<object>();

                    // Items go one by one in list order; an empty list sends nothing and returns
                    // success with itemsAdded 0.
                    foreach (var item in items)
                    {
                        var itemData = BuildItemData(item);
                        string itemJson = JsonConvert.SerializeObject(itemData);

                        _logger.LogDebug("ItemSale JSON: {Json}", itemJson);

                        byte[] jsonItem = Encoding.UTF8.GetBytes(itemJson + "\0");
                        byte[] jsonItemOut = new byte[4096];
                        byte[] jsonTicketOut = new byte[65536];

                        uint retcode = await ExecuteWithBusyRetry(() =>
                            Json_FP3_ItemSale(_interfaceHandle, _transactionHandle,
                                jsonItem, jsonItemOut, jsonItemOut.Length, jsonTicketOut, jsonTicketOut.Length,
                                TIMEOUT_DEFAULT),
                            $"ItemSale ({item.Name})"
                        );

                        // The first failure stops the loop: the items before it stay on the device
                        // receipt, and the items after it are never sent.
                        if (retcode != ERR_SUCCESS)
                        {
                            string errorMsg = GetErrorMsg(retcode);
                            _logger.LogError("Failed to add item '{Name}': {Error}", item.Name, errorMsg);

                            // Receipt item limit — surface errorType so POS stops trying to add
                            // more items, completes the receipt, then retries with a fresh one.
                            string? batchErrorType = null;
                            if (retcode == ERR_RECEIPT_LIMIT)
                            {
                                batchErrorType = "receipt_limit_exceeded";
                            }
                            else if (IsHandleError(retcode))
                            {
                                _transactionHandle = 0;
                                batchErrorType = "no_active_transaction";
                            }

                            // Return partial results with error
                            return (object)new
                            {
                                success = false,
                                error = errorMsg,
                                errorCode = retcode,
                                failedItem = item.Name,
                                itemsAdded = results.Count,
                                errorType = batchErrorType
                            };
                        }

                        _logger.LogDebug("Item added: {ItemName}", item.Name);
                        results.Add(new { name = item.Name, success = true });
                    }

                    // Only the count goes back on success; the per-item results and tickets are
                    // not returned.
                    return (object)new { success = true, itemsAdded = results.Count };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in AddItems");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== PROCESS PAYMENT ====================
        public async Task<object> ProcessPayment(PaymentData payment)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Full payment structure with proper defaults
                    // From ExEcrDev.bas: Paymentlist is "FIXED PART OF STRUCT: DON'T CHANGE" (12 bytes for 6 shorts)
                    var paymentReq = new
                    {
                        paymentType = MapPaymentType(payment.Type),
                        subtype = (uint)payment.Subtype,     // Subtype for fiscal classification
                        amount = (uint)(payment.Amount * 100),
                        digits = 0,
                        currency = (ushort)949, // TL currency (949)
                        bankID = (ushort)payment.BankId,
                        installments = (ushort)payment.Installments,
                        reserved = new byte[8],
                        filler = "",
                        paymentList = new { onlineFI = 0, offlineFI = 0, onlineCIMode = 0, stAmount = (byte[]?)null, szCurrency = (byte[]?)null, stPaymentList = (byte[]?)null, stFD = (byte[]?)null, iCIMode = (byte)0, szFD = (byte[]?)null },
                        ent = 0,
                        eft = 0,
                        eftReturnCode = (ushort)0,
                        discountDates = new byte[512],
                        paymentDescription = payment.PaymentName ?? "",
                        paymentInfo = payment.PaymentInfo ?? "",
                        balanceExcessReceiptPayment = 0,
                        balanceExcessReceiptFlags = 0,
                        podDeviceId = "",
                        serviceProviderName = "",
                        officialRegistrationSpec = (ushort)0,
                        reserved01 = (byte)0
                    };

                    // The JSON carries the mapped single-bit payment type, the amount in
                    // hundredths (12.50 becomes 1250; a finer fraction is dropped by the uint
                    // cast), currency 949 and zero or empty values for every field the POS does
                    // not supply. Json.NET writes the byte arrays such as reserved and
                    // discountDates as base64 strings and the null arrays as JSON null.
                    string paymentJson = JsonConvert.SerializeObject(paymentReq);
                    byte[] jsonPayReq = Encoding.UTF8.GetBytes(paymentJson + "\0");
                    byte[] jsonPayReqOut = new byte[4096];
                    // Same 64 KB ticket buffer size as the other ticket calls; the 4 KB buffer
                    // above receives the device's copy of the request.
                    byte[] jsonTicketOut = new byte[65536];

                    // Card-family payments (card / meal_card / mobile) wait on the EMV
                    // round trip — manual entry, PIN, online approval — and routinely
                    // exceed the standard 10s timeout. Use the extended card timeout
                    // so the DLL blocks until the device finishes the flow.
                    int timeout = IsCardLikePayment(payment.Type) ? TIMEOUT_CARD : TIMEOUT_DEFAULT;
                    // timeout is captured by the lambda, so each call can block up to 90 s for
                    // card-like payments, and a busy reply leads to up to five more calls.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_Payment(_interfaceHandle, _transactionHandle,
                            jsonPayReq, jsonPayReqOut, jsonPayReqOut.Length,
                            jsonTicketOut, jsonTicketOut.Length, timeout),
                        $"Payment ({payment.Type})"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Payment processed: {Type} - {Amount}", payment.Type, payment.Amount);
                        // Both outputs are parsed and returned: the device's version of the
                        // payment request and the updated ticket.
                        var paymentData = ParseJsonResponse(jsonPayReqOut);
                        var ticketData = ParseJsonResponse(jsonTicketOut);
                        return (object)new { success = true, payment = paymentData, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Payment failed: {Error}", errorMsg);
                        if (IsHandleError(retcode))
                        {
                            _transactionHandle = 0; // Clear stale handle — forces reinit on next transaction
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "no_active_transaction" };
                        }
                        // Ambiguous comm error on a card payment: the device may still
                        // have processed the payment, so poll GetTicket for a late approval.
                        if (IsAmbiguousError(retcode) && IsCardLikePayment(payment.Type))
                        {
                            // Goes to both the regular log and the in-memory EX12 buffer, so the
                            // event can be read later through GetEx12LogText.
                            Ex12Log($"[EX12] Ambiguous card payment error 0x{retcode:X} ({errorMsg}) for amount {payment.Amount} — " +
                                    $"polling Json_FP3_GetTicket up to {CARD_VERIFY_ATTEMPTS}x to detect a late approval (Worldline negative-situation flow)");

                            // settledCount is filled by TicketHasPayment only when a ticket with a
                            // payment is found; it feeds the confirmation log line.
                            JObject? settledTicket = null;
                            int settledCount = 0;
                            // With CARD_VERIFY_ATTEMPTS at 0 the loop body never runs,
                            // settledTicket stays null and the method goes straight to the
                            // ambiguous reply below.
                            for (int attempt = 1; attempt <= CARD_VERIFY_ATTEMPTS; attempt++)
                            {
                                // A fresh buffer per attempt, so a shorter reply cannot leave
                                // bytes of an earlier one behind.
                                byte[] verifyOut = new byte[65536];
                                uint verifyRetcode = await ExecuteWithBusyRetry(() =>
                                    Json_FP3_GetTicket(_interfaceHandle, _transactionHandle, verifyOut, verifyOut.Length, TIMEOUT_DEFAULT),
                                    $"GetTicket (card verify {attempt}/{CARD_VERIFY_ATTEMPTS})"
                                );

                                // Handle lost after the comm error — ask the DLL for the current one
                                if (IsHandleError(verifyRetcode))
                                {
                                    ulong currentHandle = 0;
                                    byte[] currentUniqueId = new byte[64];
                                    // Asks the DLL which handle it treats as current; the 64-byte
                                    // buffer receives its unique id, which is not read here.
                                    uint handleRetcode = FP3_GetCurrentHandle(_interfaceHandle, ref currentHandle, currentUniqueId, currentUniqueId.Length, TIMEOUT_DEFAULT);
                                    Ex12Log($"[EX12] GetTicket handle error 0x{verifyRetcode:X}; FP3_GetCurrentHandle -> 0x{handleRetcode:X}, handle=0x{currentHandle:X}");
                                    // Only a successful, non-zero answer replaces
                                    // _transactionHandle; otherwise the failed GetTicket code
                                    // stands for this attempt.
                                    if (handleRetcode == ERR_SUCCESS && currentHandle != 0)
                                    {
                                        _transactionHandle = currentHandle;
                                        // Cleared before the second GetTicket so the payload check
                                        // below reads only this reply, not the failed first one.
                                        Array.Clear(verifyOut, 0, verifyOut.Length);
                                        verifyRetcode = await ExecuteWithBusyRetry(() =>
                                            Json_FP3_GetTicket(_interfaceHandle, _transactionHandle, verifyOut, verifyOut.Length, TIMEOUT_DEFAULT),
                                            $"GetTicket (after handle recovery {attempt}/{CARD_VERIFY_ATTEMPTS})"
                                        );
                                    }
                                }

                                // Payload length is the index of the first NUL; a buffer with no
                                // NUL is taken in full.
                                int verifyLen = Array.IndexOf(verifyOut, (byte)0);
                                if (verifyLen < 0) verifyLen = verifyOut.Length;
                                string verifyRaw = verifyLen > 0 ? Encoding.UTF8.GetString(verifyOut, 0, verifyLen) : string.Empty;
                                Ex12Log($"[EX12] GetTicket attempt {attempt}/{CARD_VERIFY_ATTEMPTS} returned code=0x{verifyRetcode:X}, raw payload ({verifyLen} bytes): {verifyRaw}");

                                if (verifyRetcode == ERR_SUCCESS)
                                {
                                    // Success alone is not enough: the ticket must parse to an
                                    // object and show a payment total, count or entry; otherwise
                                    // the loop waits and tries again.
                                    if (ParseJsonResponse(verifyOut) is JObject verifyTicket && TicketHasPayment(verifyTicket, out settledCount))
                                    {
                                        settledTicket = verifyTicket;
                                        break;
                                    }
                                }

                                // No wait after the last attempt.
                                if (attempt < CARD_VERIFY_ATTEMPTS)
                                {
                                    await Task.Delay(CARD_VERIFY_DELAY_MS);
                                }
                            }

                            if (settledTicket != null)
                            {
                                Ex12Log($"[EX12] Payment CONFIRMED on device despite our timeout (paymentCount={settledCount}) — reflecting success so the receipt is COMPLETED (not voided)");
                                // The last entry of the payment array is returned as payment; it
                                // is null when the ticket showed a payment only through a total or
                                // count field.
                                var lastPayment = ExtractLastPayment(settledTicket);
                                // verifiedAfterAmbiguous tells the caller this success came from
                                // the ticket read, not from the payment call's own return code.
                                return (object)new { success = true, payment = lastPayment, ticket = settledTicket, verifiedAfterAmbiguous = true };
                            }

                            Ex12Log("[EX12] GetTicket polling saw no payment within the window — returning errorType=ambiguous for void + clean retry");
                            // errorType ambiguous: the device may or may not have taken the
                            // payment, and _transactionHandle is kept, possibly replaced during
                            // handle recovery, so a following VoidTransaction works on this
                            // receipt.
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "ambiguous" };
                        }
                        // Among the remaining codes only ERR_CASHIER_REQUIRED gets an errorType;
                        // everything else, including ambiguous codes on non-card payments, returns
                        // just the message and raw code.
                        if (retcode == ERR_CASHIER_REQUIRED)
                            return (object)new { success = false, error = errorMsg, errorCode = retcode, errorType = "cashier_login_required" };
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in ProcessPayment");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== VOID TRANSACTION ====================
        /// <summary>
        /// Safe void: read the live ticket → void each recorded payment → VoidAll → Close.
        ///
        /// Payments are voided one by one with Json_FP3_VoidPayment before VoidAll,
        /// because VoidAll returns 0x815 (PAYMENT_FOUND) while a payment is still
        /// on the ticket. A payment that is already in fiscal memory
        /// (PAYMENT_CAN_NOT_VOID) closes the slot and is reported as post_fiscal_mark.
        /// </summary>
        public async Task<object> VoidTransaction()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Collect live payment indices before VoidAll
                    var paymentIndices = await GetSuccessfulPaymentIndices();
                    // A ticket that cannot be read yields an empty list, so the method goes
                    // straight to VoidAll.
                    if (paymentIndices.Count > 0)
                    {
                        _logger.LogInformation(
                            "VoidTransaction: voiding {Count} payment(s) before VoidAll",
                            paymentIndices.Count);

                        // Void in reverse order (highest index first)
                        for (int i = paymentIndices.Count - 1; i >= 0; i--)
                        {
                            // Indices are array positions 0..n-1 of the ticket's payment list,
                            // used from the highest down; with three payments the order is 2, 1,
                            // 0.
                            int idx = paymentIndices[i];
                            byte[] szVoidPaymentOut = new byte[65536];
                            // Each reversal gets the 90 s card timeout plus busy retries, so a
                            // receipt with several card payments can take minutes here.
                            uint payRetcode = await ExecuteWithBusyRetry(() =>
                                Json_FP3_VoidPayment(
                                    _interfaceHandle, _transactionHandle,
                                    (ushort)idx,
                                    szVoidPaymentOut, szVoidPaymentOut.Length,
                                    TIMEOUT_CARD),
                                $"VoidPayment (index={idx})");

                            // PAYMENT_CAN_NOT_VOID ends the whole void at the first payment that
                            // returns it; success moves on to the next lower index.
                            switch (payRetcode)
                            {
                                case ERR_SUCCESS:
                                case ERR_PAYMENT_CANT_VOID:
                                    if (payRetcode == ERR_PAYMENT_CANT_VOID)
                                    {
                                        // Fiscally recorded — this receipt physically printed.
                                        // Close to release the slot, then surface POST_FISCAL_MARK.
                                        _logger.LogError(
                                            "VoidPayment index={Idx} returned PAYMENT_CAN_NOT_VOID — receipt is in fiscal memory",
                                            idx);
                                        byte[] closeOutFiscal = new byte[4096];
                                        Json_FP3_Close(_interfaceHandle, _transactionHandle,
                                            closeOutFiscal, closeOutFiscal.Length, TIMEOUT_DEFAULT);
                                        // The handle is dropped even though Close's result is not
                                        // checked, so no later call targets this receipt.
                                        _transactionHandle = 0;
                                        // paymentFiscallyRecorded tells the caller the receipt
                                        // cannot be undone here; no VoidAll was sent.
                                        return (object)new
                                        {
                                            success = false,
                                            error = GetErrorMsg(payRetcode),
                                            errorCode = payRetcode,
                                            errorType = "post_fiscal_mark",
                                            paymentFiscallyRecorded = true
                                        };
                                    }
                                    break;
                                // Any other code, busy included after retries, is logged and
                                // skipped; VoidAll below then shows whether payments are still
                                // present.
                                default:
                                    // Non-fatal — log and continue. VoidAll below may still resolve it.
                                    _logger.LogWarning(
                                        "VoidPayment index={Idx} returned 0x{Code:X} — continuing",
                                        idx, payRetcode);
                                    break;
                            }
                        }
                    }

                    // Now void the transaction header
                    byte[] voidTicket = new byte[65536];
                    // VoidAll also uses TIMEOUT_CARD; a PAYMENT_FOUND reply here means at least
                    // one payment survived the loop above.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_VoidAll(_interfaceHandle, _transactionHandle, voidTicket, voidTicket.Length, TIMEOUT_CARD),
                        "VoidAll"
                    );
                    _logger.LogInformation("VoidAll result: 0x{Code:X}", retcode);

                    // Even after the per-payment pass, VoidAll can still return 0x815.
                    // Close the slot and surface the error so the caller can decide.
                    if (retcode == ERR_PAYMENT_FOUND)
                    {
                        _logger.LogError("VoidAll still returned ERR_PAYMENT_FOUND after per-payment void");
                        byte[] closeOutStuck = new byte[4096];
                        // Close is sent once without retry and its result is not checked; the
                        // handle is cleared next regardless.
                        Json_FP3_Close(_interfaceHandle, _transactionHandle, closeOutStuck, closeOutStuck.Length, TIMEOUT_DEFAULT);
                        _transactionHandle = 0;
                        // Close was sent and the handle cleared before this reply, so calling
                        // VoidTransaction again would only report that there is no active
                        // transaction.
                        return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "payment_found" };
                    }

                    // ALREADY_DONE = 0x12 - transaction already voided, still need to Close
                    if (retcode != ERR_SUCCESS && !IsAlreadyDone(retcode))
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        // Failures other than ALREADY_DONE are only logged here; Close below still
                        // runs and the failure is reported after it.
                        _logger.LogWarning("VoidAll returned: {Error} — will still try to close", errorMsg);
                    }

                    // Close transaction after void (mandatory)
                    // ALREADY_DONE and other errors are non-critical - we still need to release the handle
                    byte[] closeOut = new byte[4096];
                    // Close runs for every VoidAll outcome that gets this far, success or not, and
                    // its own code is only logged.
                    uint closeRetcode = Json_FP3_Close(_interfaceHandle, _transactionHandle, closeOut, closeOut.Length, TIMEOUT_DEFAULT);
                    _logger.LogInformation("Close voided transaction result: 0x{Code:X}", closeRetcode);

                    // Cleared unconditionally, so after any VoidTransaction that reaches this
                    // point the manager tracks no receipt.
                    _transactionHandle = 0;

                    // Return success if VoidAll succeeded OR transaction was already voided
                    if (retcode == ERR_SUCCESS || IsAlreadyDone(retcode))
                    {
                        _logger.LogInformation("Transaction voided and closed successfully");
                        return (object)new { success = true };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to void transaction: {Error}", errorMsg);
                        // This failure reply carries only the message, unlike the payment_found
                        // and post_fiscal_mark replies which also give errorCode and errorType.
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in VoidTransaction");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // Helper: Check if error is a paper-related error
        private bool IsPaperOrTimeoutError(uint retcode)
        {
            // ERR_TIMEOUT is in both this set and IsAmbiguousError. CloseTransaction checks
            // ambiguity first, so there a timeout goes to GetTicket verification, while
            // StartTransaction and the post-verify retry in PrintMFAndClose map a timeout to
            // paper_out.
            return retcode == ERR_PAPER_OUT ||
                   retcode == ERR_PRN_NO_PAPER ||
                   retcode == ERR_TIMEOUT;
        }

        // Helper: Check if error is an ambiguous comm error where the device
        // MAY have processed the request even though our DLL couldn't get the ACK.
        //
        // 0xF003  ERR_TIMEOUT              — device did not respond in time
        // 0xF007  ERR_DATA_RECV_ERR        — RX-side I/O failure
        // 0xF01B  ERR_ACK_NOT_RECEIVED     — device did not ACK the frame
        private bool IsAmbiguousError(uint retcode)
        {
            return retcode == ERR_TIMEOUT ||
                   retcode == ERR_DATA_RECV_ERR ||
                   retcode == ERR_ACK_NOT_RECEIVED;
        }

        // Helper: Check if error indicates no valid handle (needs FP3_Start)
        private bool IsHandleError(uint retcode)
        {
            // ERR_NO_HANDLE      = 0x925
            // ERR_INVALID_HANDLE = 0x90D
            return retcode == ERR_NO_HANDLE || retcode == ERR_INVALID_HANDLE;
        }

        // Helper: Check if error indicates operation already done (success-adjacent)
        private bool IsAlreadyDone(uint retcode)
        {
            // ALREADY_DONE replies count as success for VoidAll and the print steps, since the
            // step's effect is already on the device.
            return retcode == ERR_ALREADY_DONE || retcode == ERR_APP_ALREADY_DONE;
        }

        // Helper: Get ticket flags from device to check if BEFORE_MF was printed.
        // Also returns the parsed ticket so callers can reuse it; the ticket is
        // null if GetTicket failed or the JSON could not be parsed.
        private async Task<(bool Printed, object? Ticket)> CheckTicketFooterPrinted()
        {
            try
            {
                byte[] ticketOut = new byte[65536];
                // Reads the ticket for the stored handle, with busy retries.
                uint retcode = await ExecuteWithBusyRetry(() =>
                    Json_FP3_GetTicket(_interfaceHandle, _transactionHandle, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                    "GetTicket (footer check)"
                );

                if (retcode != ERR_SUCCESS)
                {
                    _logger.LogWarning("CheckTicketFooterPrinted: GetTicket returned 0x{Code:X}", retcode);
                    // A failed read reports not printed, so callers fall back to their ambiguous
                    // or post_fiscal_mark replies instead of moving on.
                    return (false, null);
                }

                var ticket = ParseJsonResponse(ticketOut);
                if (ticket is JObject ticketObj)
                {
                    // Both key casings are accepted; the lower-case key is tried first here, the
                    // reverse of RecoverTransaction.
                    var flagsToken = ticketObj["transactionFlags"] ?? ticketObj["TransactionFlags"];
                    if (flagsToken != null)
                    {
                        // ToObject<uint> throws on a non-numeric value, which the catch below
                        // turns into (false, null).
                        uint flags = flagsToken.ToObject<uint>();
                        // BEFORE_MF printed is bit 0x04: flags 0x0C give true, flags 0x08 give
                        // false.
                        bool printed = (flags & FLG_BEFORE_MF_PRINTED) != 0;
                        _logger.LogInformation("CheckTicketFooterPrinted: flags=0x{Flags:X}, printed={Printed}", flags, printed);
                        return (printed, ticket);
                    }
                }

                // No flags field: the parsed ticket is still returned, but reported as not
                // printed.
                return (false, ticket);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in CheckTicketFooterPrinted");
                return (false, null);
            }
        }

        // Helper: Get current payment indices from device ticket
        private async Task<List<int>> GetSuccessfulPaymentIndices()
        {
            // Returns a list in every case, empty on any failure, so VoidTransaction can use Count
            // directly.
            var indices = new List<int>();
            try
            {
                byte[] ticketOut = new byte[65536];
                uint retcode = await ExecuteWithBusyRetry(() =>
                    Json_FP3_GetTicket(_interfaceHandle, _transactionHandle, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                    "GetTicket (payment check)"
                );

                if (retcode == ERR_SUCCESS)
                {
                    var ticket = ParseJsonResponse(ticketOut);
                    if (ticket is JObject ticketObj)
                    {
                        var paymentArray = GetPaymentArray(ticketObj);
                        if (paymentArray != null)
                        {
                            // No entry is filtered: positions 0..Count-1 are returned for every
                            // element of the array, e.g. an array of 2 gives [0, 1].
                            for (int i = 0; i < paymentArray.Count; i++)
                            {
                                indices.Add(i);
                            }
                            _logger.LogInformation("GetSuccessfulPaymentIndices: found {Count} payment(s)", paymentArray.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in GetSuccessfulPaymentIndices");
            }
            return indices;
        }

        // Helper: payment array of a ticket, whichever key the device used
        private static JArray? GetPaymentArray(JObject ticket)
        {
            // The first key present wins, in the order shown; a key that exists but does not hold
            // an array yields null without trying the later keys.
            return (ticket["stPayment"] ?? ticket["StPayment"] ?? ticket["payments"] ?? ticket["Payments"]) as JArray;
        }

        /// <summary>
        /// Returns the first key whose value converts to long; null or unconvertible values fall
        /// through to the next key, and null comes back when none fit.
        /// </summary>
        private static long? TryGetLongField(JObject obj, params string[] keys)
        {
            foreach (var k in keys)
            {
                var t = obj[k];
                if (t == null || t.Type == JTokenType.Null) continue;
                // Value<long?> throws for values it cannot convert, such as a non-numeric string,
                // and the catch moves on to the next key.
                try { return t.Value<long?>(); }
                catch { continue; }
            }
            return null;
        }

        // Helper: true if the ticket shows any payment (total, count or payment array)
        private static bool TicketHasPayment(JObject ticket, out int count)
        {
            long? totalPayment = TryGetLongField(ticket, "TotalReceiptPayment", "totalReceiptPayment");
            long? paymentCount = TryGetLongField(ticket, "numberOfPaymentsInThis", "NumberOfPaymentsInThis", "totalNumberOfPayments", "TotalNumberOfPayments");
            var payments = GetPaymentArray(ticket);
            int arrayCount = payments?.Count ?? 0;
            // count prefers the array length, then the count field, then 0: a ticket with two
            // array entries and a count of 3 gives 2; one with no array and a count of 3 gives 3.
            count = arrayCount > 0 ? arrayCount : paymentCount.HasValue ? (int)paymentCount.Value : 0;
            // Any one signal is enough: a positive total, a positive count or a non-empty array. A
            // ticket with total 1500 and no count or array returns true with count 0.
            return (totalPayment.HasValue && totalPayment.Value > 0)
                || (paymentCount.HasValue && paymentCount.Value > 0)
                || arrayCount > 0;
        }

        private static JToken? ExtractLastPayment(JObject ticket)
        {
            var payments = GetPaymentArray(ticket);
            // Null when there is no payment array or it is empty.
            if (payments == null || payments.Count <= 0) return null;
            return payments.Last;
        }

        // Helper: PrintMF (with retries) → Close sequence. Called from CloseTransaction
        // and RecoverTransaction so the BEFORE_MF recovery path can finish the receipt
        // without re-issuing PrintTotalsAndPayments and PrintBeforeMF.
        private async Task<object> PrintMFAndClose()
        {
            _logger.LogInformation("PrintMFAndClose: PrintMF (post-fiscal mark point)...");
            // Starting value only; the loop below always runs at least once and overwrites it.
            uint printMFRetcode = ERR_TIMEOUT;
            // Outer attempts: up to BUSY_RETRY_COUNT + 1 = 6, each wrapped in
            // ExecuteWithBusyRetry, so a device that stays busy sees up to 36 PrintMF calls before
            // the failure branch below.
            for (int mfAttempt = 0; mfAttempt <= BUSY_RETRY_COUNT; mfAttempt++)
            {
                printMFRetcode = await ExecuteWithBusyRetry(() =>
                    FP3_PrintMF(_interfaceHandle, _transactionHandle, TIMEOUT_PRINT_MF),
                    "PrintMF"
                );
                // Success or ALREADY_DONE ends the loop and leads straight to Close.
                if (printMFRetcode == ERR_SUCCESS || IsAlreadyDone(printMFRetcode)) break;

                // Ambiguous communication errors (0xF003, 0xF007, 0xF01B) —
                // go straight to GetTicket verification instead of retrying.
                // If the BeforeMF flag is confirmed, PrintMF is retried once; otherwise
                // the post_fiscal_mark errorType tells POS the receipt may have printed.
                if (IsAmbiguousError(printMFRetcode))
                {
                    _logger.LogWarning(
                        "PrintMF attempt {Attempt} failed with communication error 0x{Code:X} — skipping to GetTicket verification",
                        mfAttempt + 1, printMFRetcode);
                    break; // will be caught by IsAmbiguousError block below
                }

                // Other failure (e.g. paper out) — wait before retrying.
                if (mfAttempt < BUSY_RETRY_COUNT)
                {
                    _logger.LogWarning(
                        "PrintMF attempt {Attempt}/{Max} failed: 0x{Code:X} — retrying in {Delay}ms",
                        mfAttempt + 1, BUSY_RETRY_COUNT, printMFRetcode, BUSY_RETRY_DELAY_MS);
                    // A fixed 2 s between outer attempts and none after the sixth; a device still
                    // busy then ends with DEVICE_BUSY, which is reported as post_fiscal_mark.
                    await Task.Delay(BUSY_RETRY_DELAY_MS);
                }
            }
            // ALREADY_DONE = success (receipt already printed)
            if (printMFRetcode != ERR_SUCCESS && !IsAlreadyDone(printMFRetcode))
            {
                // Ambiguous errors — go straight to GetTicket verification
                if (IsAmbiguousError(printMFRetcode))
                {
                    _logger.LogWarning(
                        "PrintMF ambiguous error 0x{Code:X} — verifying with GetTicket then retrying",
                        printMFRetcode);
                    // The flag read is BEFORE_MF printed (0x04); if the ticket cannot be read or
                    // the flag is clear, the receipt state is reported as unknown below.
                    var (printed, _) = await CheckTicketFooterPrinted();
                    if (printed)
                    {
                        _logger.LogInformation("PrintMF: BeforeMF flag confirmed via GetTicket. Retrying PrintMF...");
                        // One more PrintMF with busy retries; ALREADY_DONE here means the earlier
                        // ambiguous call did print.
                        var retryRetcode = await ExecuteWithBusyRetry(() =>
                                FP3_PrintMF(_interfaceHandle, _transactionHandle, TIMEOUT_PRINT_MF),
                            "PrintMF (post-verify retry)");
                        if (retryRetcode == ERR_SUCCESS || IsAlreadyDone(retryRetcode))
                        {
                            _logger.LogInformation("PrintMF recovered: 0x{Code:X} (ALREADY_DONE = original succeeded on device)", retryRetcode);
                            printMFRetcode = retryRetcode;
                        }
                        else
                        {
                            _logger.LogWarning("PrintMF post-verify retry also failed: 0x{Code:X}", retryRetcode);
                            var verifyErrorType = IsPaperOrTimeoutError(retryRetcode) ? "paper_out" : "post_fiscal_mark";
                            // The retry's own code decides the type: a paper code or a timeout
                            // gives paper_out, anything else post_fiscal_mark; in both cases no
                            // Close is sent and the handle stays set.
                            return (object)new { success = false, error = GetErrorMsg(retryRetcode), errorCode = retryRetcode, errorType = verifyErrorType, paymentFiscallyRecorded = true };
                        }
                    }
                    else
                    {
                        _logger.LogWarning("PrintMF: GetTicket verification failed, cannot determine state");
                        // Reported as post_fiscal_mark with paymentFiscallyRecorded; Close is not
                        // sent and the handle stays set.
                        return (object)new { success = false, error = GetErrorMsg(printMFRetcode), errorCode = printMFRetcode, errorType = "post_fiscal_mark", paymentFiscallyRecorded = true };
                    }
                }
                else
                {
                    // PrintMF failed — cashier must remove paper and reprint.
                    // DO NOT Close — transaction stays active so reprint is possible.
                    string printMfErrorType = IsPaperOrTimeoutError(printMFRetcode) ? "paper_out" : "post_fiscal_mark";
                    _logger.LogError("PrintMF failed after retries: {Error} (errorType={Type})", GetErrorMsg(printMFRetcode), printMfErrorType);
                    // Returns without Close and without clearing _transactionHandle, so a later
                    // call such as RecoverTransaction still has the receipt to finish once the
                    // printer is ready.
                    return (object)new { success = false, error = GetErrorMsg(printMFRetcode), errorCode = printMFRetcode, errorType = printMfErrorType, paymentFiscallyRecorded = true };
                }
            }

            _logger.LogInformation("PrintMFAndClose: Close...");
            // Close ONLY after successful PrintMF
            byte[] closeOut = new byte[4096];
            // Reached only after PrintMF succeeded or returned ALREADY_DONE, directly or through
            // the post-verify retry.
            uint closeRetcode = Json_FP3_Close(_interfaceHandle, _transactionHandle, closeOut, closeOut.Length, TIMEOUT_DEFAULT);

            // Cleared whatever Close returns.
            _transactionHandle = 0;

            if (closeRetcode == ERR_SUCCESS)
            {
                _logger.LogInformation("Transaction closed successfully");
                return (object)new { success = true };
            }
            else
            {
                _logger.LogWarning("Close failed after PrintMF: {Error} (non-critical)", GetErrorMsg(closeRetcode));
                // A failed Close still counts as success because PrintMF has completed; the Close
                // message comes back in warning.
                return (object)new { success = true, warning = GetErrorMsg(closeRetcode) };
            }
        }

        // ==================== CLOSE TRANSACTION ====================
        public async Task<object> CloseTransaction()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // PrintTotalsAndPayments first
                    _logger.LogInformation("CloseTransaction: PrintTotalsAndPayments...");
                    // Totals first, with busy retries; each print step below only runs after the
                    // one before it succeeded or was confirmed.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        FP3_PrintTotalsAndPayments(_interfaceHandle, _transactionHandle, TIMEOUT_DEFAULT),
                        "PrintTotalsAndPayments"
                    );

                    // ALREADY_DONE counts as done, so running CloseTransaction again after a
                    // partial close moves on to the next step.
                    if (retcode != ERR_SUCCESS && !IsAlreadyDone(retcode))
                    {
                        // Check if handle error — clear stale handle and abort
                        if (IsHandleError(retcode))
                        {
                            _transactionHandle = 0;
                            return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "no_active_transaction" };
                        }
                        // Ambiguous errors (e.g. 0xF003=timeout): verify with GetTicket —
                        // the device may have already processed the command despite the comm error.
                        if (IsAmbiguousError(retcode))
                        {
                            // Confirmation comes from the BEFORE_MF flag (0x04) read through
                            // GetTicket; when it is set the totals step is taken as done and the
                            // close continues.
                            var (printed, _) = await CheckTicketFooterPrinted();
                            if (printed)
                            {
                                _logger.LogInformation("PrintTotalsAndPayments ambiguous but footer flag confirms — continuing");
                            }
                            else
                            {
                                _logger.LogWarning("PrintTotalsAndPayments ambiguous — not confirmed");
                                // Handle kept and nothing closed, so the caller can retry the
                                // close or void the receipt.
                                return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "ambiguous" };
                            }
                        }
                        else
                        {
                            // Determine error type
                            string errorType;
                            // Only paper codes can match here, since ERR_TIMEOUT was already taken
                            // by the ambiguous branch; other codes become print_error.
                            if (IsPaperOrTimeoutError(retcode))
                            {
                                errorType = "paper_out";
                            }
                            else
                            {
                                errorType = "print_error";
                            }
                            _logger.LogWarning("PrintTotalsAndPayments failed: {Error} (errorType: {Type})",
                                GetErrorMsg(retcode), errorType);
                            return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = errorType };
                        }
                    }

                    _logger.LogInformation("CloseTransaction: PrintBeforeMF...");
                    retcode = await ExecuteWithBusyRetry(() =>
                        FP3_PrintBeforeMF(_interfaceHandle, _transactionHandle, TIMEOUT_DEFAULT),
                        "PrintBeforeMF"
                    );

                    // ALREADY_DONE counts as success, as for the totals step.
                    bool beforeMfSucceeded = (retcode == ERR_SUCCESS || IsAlreadyDone(retcode));
                    if (!beforeMfSucceeded)
                    {
                        // Check if handle error — clear stale handle and abort
                        if (IsHandleError(retcode))
                        {
                            _transactionHandle = 0;
                            return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "no_active_transaction" };
                        }
                        // Ambiguous EX12: device may already have printed BEFORE_MF and
                        // set the flag confirming it. Check via GetTicket.
                        if (IsAmbiguousError(retcode))
                        {
                            // Same flag check as for the totals step; a confirmed flag lets the
                            // close go on to PrintMF even though the call itself reported a
                            // communication error.
                            var (beforeMfPrinted, _) = await CheckTicketFooterPrinted();
                            if (beforeMfPrinted)
                            {
                                _logger.LogWarning("PrintBeforeMF ambiguous but FLG confirmed — advancing to PrintMF");
                                beforeMfSucceeded = true;
                            }
                            else
                            {
                                _logger.LogWarning("PrintBeforeMF ambiguous and flag not confirmed");
                                return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "ambiguous" };
                            }
                        }
                        else
                        {
                            // Determine error type
                            string errorType;
                            if (IsPaperOrTimeoutError(retcode))
                            {
                                errorType = "paper_out";
                            }
                            else
                            {
                                errorType = "print_error";
                            }
                            _logger.LogWarning("PrintBeforeMF failed: {Error} (errorType: {Type})",
                                GetErrorMsg(retcode), errorType);
                            return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = errorType };
                        }
                    }

                    // Shared tail with RecoverTransaction: PrintMF → Close,
                    // `post_fiscal_mark` on failure.
                    return await PrintMFAndClose();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in CloseTransaction");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== TEST CONNECTION ====================
        public async Task<object> TestConnection()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    byte[] echoOut = new byte[4096];
                    // Echo is called once, without busy retry.
                    uint retcode = Json_FP3_Echo(_interfaceHandle, echoOut, echoOut.Length, TIMEOUT_DEFAULT);

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Connection test successful");
                        var responseData = ParseJsonResponse(echoOut);

                        // Check device state from echo response
                        bool hasPaper = true;
                        // Without a status field hasPaper stays true, so a reply that omits it
                        // reads as paper present.
                        if (responseData is JObject echoObj && echoObj["status"] != null)
                        {
                            uint deviceState = echoObj["status"]!.ToObject<uint>();
                            // Paper is missing when bit 0x20 is set: status 0x21 gives hasPaper
                            // false, status 0x01 gives true.
                            hasPaper = (deviceState & STATE_BIT_NO_PAPER) == 0;
                            _logger.LogInformation("Echo status: 0x{Status:X}, hasPaper: {HasPaper}", deviceState, hasPaper);
                        }

                        return (object)new { success = true, response = responseData, hasPaper = hasPaper };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Connection test failed: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in TestConnection");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== CHECK PRINTER STATUS ====================
        public async Task<object> CheckPrinterStatus()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // Use Echo to check device status - this includes paper status
                    byte[] echoOut = new byte[4096];
                    // Same echo and status-bit reading as TestConnection, returning only hasPaper
                    // and not the echo reply.
                    uint retcode = Json_FP3_Echo(_interfaceHandle, echoOut, echoOut.Length, TIMEOUT_DEFAULT);

                    if (retcode == ERR_SUCCESS)
                    {
                        var responseData = ParseJsonResponse(echoOut);
                        bool hasPaper = true;

                        if (responseData is JObject echoObj && echoObj["status"] != null)
                        {
                            uint deviceState = echoObj["status"]!.ToObject<uint>();
                            hasPaper = (deviceState & STATE_BIT_NO_PAPER) == 0;
                        }

                        _logger.LogInformation("Printer status check - hasPaper: {HasPaper}", hasPaper);
                        return (object)new { success = true, hasPaper = hasPaper };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Printer status check failed: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in CheckPrinterStatus");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== CLEANUP ====================
        public async Task<object> Cleanup()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Only the handles are reset; the pairing data, the VAT map, the EX12 log and
                    // the meal-card flag keep their values.
                    if (_interfaceHandle != 0)
                    {
                        // The DLL's return code is ignored; the local handle is cleared
                        // regardless.
                        FP3_RemoveInterfaceByHandle(_interfaceHandle);
                        _interfaceHandle = 0;
                    }
                    _transactionHandle = 0;
                    _logger.LogInformation("Cleanup completed");
                    return (object)new { success = true };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in Cleanup");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== START PAIRING ====================
        /// <summary>
        /// Enhanced JSON builder per Ingenico EXECR3 protocol documentation.
        /// Required fields: orderNumber, date (YYYYMMDD), time (HHmmss)
        /// Optional fields: deviceBrand, deviceModel, deviceSerialNumber, ecrSerialNumber
        /// date and time are auto-generated if not provided.
        /// </summary>
        public async Task<object> StartPairing(PairingData pairingData)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // Store pairing data for auto-pairing on transaction start
                    _lastPairingData = pairingData;

                    // DoPairing's result is returned as is; it is the same kind of object
                    // StartTransaction inspects during auto-pairing.
                    return DoPairing(pairingData);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in StartPairing");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== CHECK PAIRING STATUS ====================
        public async Task<object> CheckPairingStatus()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created", isPaired = false };

                    // Any non-zero code, including a communication failure, reads as not paired;
                    // success=true is returned either way.
                    uint retcode = FP3_IsGmpPairingDone(_interfaceHandle);

                    // FP3_IsGmpPairingDone returns 0 if paired, non-zero if not paired
                    bool isPaired = retcode == ERR_SUCCESS;

                    _logger.LogInformation("Pairing status check: {IsPaired} (code: 0x{Code:X})", isPaired, retcode);

                    return (object)new { success = true, isPaired = isPaired };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in CheckPairingStatus");
                    return (object)new { success = false, error = ex.Message, isPaired = false };
                }
            });
        }

        // ==================== GET TICKET DATA ====================
        public async Task<object> GetTicket()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // Use stored handle
                    ulong handleToQuery = _transactionHandle;

                    byte[] ticketOut = new byte[65536];
                    // The handle is copied before the call, so the query uses the value at entry
                    // even if another call changes _transactionHandle meanwhile; with no tracked
                    // receipt 0 is passed and the device's answer is returned as it comes.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_GetTicket(_interfaceHandle, handleToQuery, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                        "GetTicket"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        // Clear stale handle so RecoverTransaction knows there's no tracked transaction
                        if (IsHandleError(retcode))
                        {
                            _transactionHandle = 0;
                            return (object)new { success = false, error = GetErrorMsg(retcode), errorCode = retcode, errorType = "no_active_transaction" };
                        }
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in GetTicket");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== GET LAST TRANS INFO ====================
        public async Task<object> GetLastTransInfo()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    byte[] jsonOut = new byte[65536];
                    // Needs only the interface, not an open receipt.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_GetLastTransInfo(_interfaceHandle, jsonOut, jsonOut.Length, TIMEOUT_DEFAULT),
                        "GetLastTransInfo"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        var transData = ParseJsonResponse(jsonOut);
                        return (object)new { success = true, lastTransInfo = transData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        // No errorCode in this reply, unlike the transaction calls.
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in GetLastTransInfo");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== RECOVER TRANSACTION ====================
        // Decides what to do with a transaction the POS lost track of.
        //
        // Branches:
        //   FP3_GetCurrentHandle returns a handle → it replaces the stored one.
        //   Ticket fetched OK:
        //      → payment present: CloseTransaction(); "completed_paid" / "active_paid".
        //      → BEFORE_MF flag set: PrintMF + Close; "recovered" / "active_post_fiscal".
        //      → otherwise: "active".
        //   IsAmbiguousError: "communication_error", handle preserved.
        //   IsHandleError: handle cleared, falls through to GetLastTransInfo.
        //   GetLastTransInfo OK, no handle left → "completed"; otherwise "communication_error" while
        //   a handle is still tracked, else "none".
        public async Task<object> RecoverTransaction()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created", trxStatus = "disconnected" };

                    ulong currentHandle = 0;
                    byte[] currentUniqueId = new byte[64];
                    // Asked first, so a handle the DLL still holds replaces a stored one that is
                    // stale or 0.
                    uint handleRetcode = FP3_GetCurrentHandle(_interfaceHandle, ref currentHandle, currentUniqueId, currentUniqueId.Length, TIMEOUT_DEFAULT);
                    Ex12Log($"[EX12] RecoverTransaction: FP3_GetCurrentHandle -> 0x{handleRetcode:X}, handle=0x{currentHandle:X} (stored was 0x{_transactionHandle:X})");
                    // A failed or zero answer leaves the stored handle as it was.
                    if (handleRetcode == ERR_SUCCESS && currentHandle != 0)
                    {
                        _transactionHandle = currentHandle;
                    }

                    // With no handle from either source the method skips to GetLastTransInfo.
                    if (_transactionHandle != 0)
                    {
                        try
                        {
                            ulong flagsActive = 0;
                            // Both masks are 0, so no option bit is changed; any exception from
                            // the call is swallowed so recovery still reaches GetTicket.
                            FP3_OptionFlags(_interfaceHandle, _transactionHandle, ref flagsActive, 0, 0, TIMEOUT_DEFAULT);
                        }
                        catch
                        {
                        }

                        byte[] ticketOut = new byte[65536];
                        uint retcode = await ExecuteWithBusyRetry(() =>
                            Json_FP3_GetTicket(_interfaceHandle, _transactionHandle, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                            "RecoverTransaction GetTicket"
                        );

                        // The preview is capped at 600 bytes for the EX12 log; a buffer without a
                        // NUL is measured in full first.
                        int rawLen = Array.IndexOf(ticketOut, (byte)0);
                        if (rawLen < 0) rawLen = ticketOut.Length;
                        string rawPreview = rawLen > 0 ? Encoding.UTF8.GetString(ticketOut, 0, Math.Min(rawLen, 600)) : "";
                        Ex12Log($"[EX12] RecoverTransaction: GetTicket(handle=0x{_transactionHandle:X}) -> 0x{retcode:X}, raw: {rawPreview}");

                        if (retcode == ERR_SUCCESS)
                        {
                            var ticket = ParseJsonResponse(ticketOut);
                            var ticketObj = ticket as JObject;
                            uint flags = 0;
                            if (ticketObj != null)
                            {
                                // The upper-case key is tried first here, the lower-case one
                                // second.
                                var flagsToken = ticketObj["TransactionFlags"] ?? ticketObj["transactionFlags"];
                                if (flagsToken != null)
                                {
                                    flags = flagsToken.ToObject<uint>();
                                }
                            }
                            // The count is discarded; only whether a payment exists decides the
                            // branch.
                            bool hasPayment = ticketObj != null && TicketHasPayment(ticketObj, out _);
                            Ex12Log($"[EX12] RecoverTransaction: flags=0x{flags:X}, hasPayment={hasPayment}");

                            // A payment on the ticket means the receipt is finished through the
                            // full CloseTransaction path, which sends PrintTotalsAndPayments,
                            // PrintBeforeMF and PrintMF again; steps already done on the device
                            // pass through their ALREADY_DONE replies.
                            if (hasPayment)
                            {
                                Ex12Log("[EX12] RecoverTransaction: payment present on reloaded ticket — completing the receipt");
                                JToken? lastPayment = ticketObj != null ? ExtractLastPayment(ticketObj) : null;
                                // CloseTransaction starts its own Task.Run and reads
                                // _transactionHandle, which may have been set from
                                // FP3_GetCurrentHandle above.
                                object closeResult = await CloseTransaction();
                                bool closed = false;
                                if (closeResult != null)
                                {
                                    // The result is an anonymous object, so success is read by
                                    // reflection; a missing or false property leaves closed false.
                                    var successProp = closeResult.GetType().GetProperty("success");
                                    if (successProp != null && (bool)successProp.GetValue(closeResult)!)
                                    {
                                        closed = true;
                                    }
                                }
                                Ex12Log($"[EX12] RecoverTransaction: CloseTransaction closed={closed}, result={JsonConvert.SerializeObject(closeResult)}");
                                // active_paid means the payment is there but closing did not
                                // succeed; the close result is returned for the caller to inspect.
                                return (object)new { success = true, trxStatus = closed ? "completed_paid" : "active_paid", ticket = ticket, lastPayment = lastPayment, closeResult = closeResult };
                            }

                            // No payment but BEFORE_MF already printed: only PrintMF and Close
                            // remain, so the totals and BEFORE_MF steps are not sent again.
                            if ((flags & FLG_BEFORE_MF_PRINTED) != 0)
                            {
                                _logger.LogInformation("RecoverTransaction: BeforeMF printed, no new payment — PrintMF + Close");
                                object mfResult = await PrintMFAndClose();
                                bool mfClosed = false;
                                if (mfResult != null)
                                {
                                    var successProp = mfResult.GetType().GetProperty("success");
                                    if (successProp != null && (bool)successProp.GetValue(mfResult)!)
                                    {
                                        mfClosed = true;
                                    }
                                }
                                if (mfClosed)
                                {
                                    return (object)new { success = true, trxStatus = "recovered", ticket = ticket };
                                }
                                // PrintMF failed again; the receipt stays open with
                                // paymentFiscallyRecorded set and the handle still tracked.
                                return (object)new { success = true, trxStatus = "active_post_fiscal", ticket = ticket, paymentFiscallyRecorded = true };
                            }

                            // Neither a payment nor the BEFORE_MF flag: the receipt is still open
                            // and the handle stays tracked.
                            return (object)new { success = true, trxStatus = "active", ticket = ticket };
                        }

                        if (IsAmbiguousError(retcode))
                        {
                            _logger.LogWarning("RecoverTransaction: GetTicket comm error 0x{Code:X} — preserving handle", retcode);
                            // The handle is kept because the device may still hold the receipt;
                            // the caller can call RecoverTransaction again once the link is back.
                            return (object)new { success = false, trxStatus = "communication_error", error = "Device unreachable: " + GetErrorMsg(retcode) };
                        }

                        if (IsHandleError(retcode))
                        {
                            _logger.LogWarning("RecoverTransaction: GetTicket handle error 0x{Code:X} — clearing handle", retcode);
                            // Cleared so the last-transaction check below can report completed.
                            _transactionHandle = 0;
                        }
                    }

                    byte[] lastTransOut = new byte[65536];
                    // Called once, without busy retry; it is reached after a handle error, after
                    // any other non-ambiguous GetTicket failure, or when no handle was known.
                    uint lastRetcode = Json_FP3_GetLastTransInfo(_interfaceHandle, lastTransOut, lastTransOut.Length, TIMEOUT_DEFAULT);
                    // completed needs both a readable last-transaction record and no tracked
                    // handle.
                    if (lastRetcode == ERR_SUCCESS && _transactionHandle == 0)
                    {
                        var lastTrans = ParseJsonResponse(lastTransOut);
                        _transactionHandle = 0;
                        return (object)new { success = true, trxStatus = "completed", lastTransInfo = lastTrans };
                    }

                    // A non-zero handle here means GetTicket failed with a code that was neither
                    // ambiguous nor a handle error; the handle is kept and GetLastTransInfo's
                    // answer is not used.
                    if (_transactionHandle != 0)
                    {
                        _logger.LogWarning("RecoverTransaction: GetTicket failed for the tracked handle — preserving handle");
                        return (object)new { success = false, trxStatus = "communication_error", error = "Cannot communicate with device" };
                    }

                    // No handle and no readable last-transaction record: there is nothing to
                    // recover.
                    return (object)new { success = true, trxStatus = "none" };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in RecoverTransaction");
                    return (object)new { success = false, error = ex.Message, trxStatus = "error" };
                }
            });
        }

        /// <summary>
        /// Re-reads the device's tax-rate slots and department slots and caches a
        /// VAT-percent → dept-index map so ItemSale can dispatch to the slot
        /// whose configured percent equals the item's VatRate.
        ///
        /// Best-effort: if the read fails we keep whatever map we already have
        /// and return false.
        /// </summary>
        private bool RefreshVatRateMappingInternal()
        {
            // Up to 8 rate slots; dept slot count is 12.
            var taxRates = ReadTaxRatePercents(maxRates: 8);
            // Two reads: the percentage of each tax-rate slot, then the tax-rate slot each
            // department points to.
            var deptTaxIndices = ReadDepartmentTaxIndices(maxDepts: 12);
            // An empty tax-rate list passes this check, but then every department is skipped and
            // the empty-map check below returns false.
            if (taxRates == null || deptTaxIndices == null || deptTaxIndices.Count == 0)
            {
                _logger.LogWarning(
                    "RefreshVatRateMapping: read failed (taxRates={T}, depts={D})",
                    taxRates?.Count, deptTaxIndices?.Count);
                return false;
            }

            var map = new Dictionary<int, byte>();
            // Example: tax-rate percents [0, 1, 10, 20] and department tax indices [2, 3, 1, 3]
            // give {10: 0, 20: 1, 1: 2}; department 3 repeats 20 and is ignored because the first
            // department for a percent wins.
            for (int d = 0; d < deptTaxIndices.Count; d++)
            {
                int taxIdx = deptTaxIndices[d];
                // An index of -1 (field missing in the reply) or one past the rates read is
                // skipped.
                if (taxIdx < 0 || taxIdx >= taxRates.Count) continue;
                int pct = taxRates[taxIdx];
                // -1 marks a rate slot without a taxRate field and is skipped.
                if (pct >= 0 && !map.ContainsKey(pct))
                {
                    map[pct] = (byte)d;
                }
            }

            if (map.Count == 0)
            {
                _logger.LogWarning("RefreshVatRateMapping: no dept->VAT entries resolved");
                return false;
            }

            // The new map replaces the old one only when at least one entry resolved; on any
            // failure the previous map stays cached.
            lock (_vatMappingLock)
            {
                _vatPercentToDeptIndex = map;
            }

            _logger.LogWarning(
                "RefreshVatRateMapping: cached {Count} VAT rates: {Mapping}",
                map.Count,
                string.Join(", ", map.Select(kv => $"%{kv.Key}=>dept{kv.Value}")));
            return true;
        }

        /// <summary>
        /// Reads the device's tax-rate slots (`Json_FP3_GetTaxRates_Ex`
        /// with `offsetOfTaxRates=0`) and returns their VAT percentages.
        ///
        /// Returns null on any DLL or parse failure.
        /// </summary>
        private List<int>? ReadTaxRatePercents(int maxRates = 8)
        {
            if (_interfaceHandle == 0) return null;

            try
            {
                var jsonSb = new StringBuilder("[");
                // The input is a template array of maxRates objects, e.g. for 2:
                // [{"taxRate":0},{"taxRate":0}].
                for (int k = 0; k < maxRates; k++)
                {
                    if (k > 0) jsonSb.Append(',');
                    jsonSb.Append("{\"taxRate\":0}");
                }
                jsonSb.Append(']');

                byte[] jsonIn  = Encoding.ASCII.GetBytes(jsonSb.ToString() + "\0");
                byte[] jsonOut = new byte[65536];
                int totalRates = 0, receivedRates = 0;

                // Offset 0 reads from the first slot; totalRates and receivedRates come back
                // through the ref arguments.
                uint rc = Json_FP3_GetTaxRates_Int(
                    _interfaceHandle,
                    0,
                    ref totalRates,
                    ref receivedRates,
                    jsonIn, jsonOut, jsonOut.Length,
                    maxRates);

                if (rc != ERR_SUCCESS)
                {
                    _logger.LogWarning("ReadTaxRatePercents: GetTaxRates 0x{Code:X}", rc);
                    return null;
                }

                // The text ends at the first NUL; a full buffer without one is taken whole.
                int rateTermIdx = Array.IndexOf(jsonOut, (byte)0);
                if (rateTermIdx < 0) rateTermIdx = jsonOut.Length;
                string rateJson = Encoding.UTF8.GetString(jsonOut, 0, rateTermIdx);
                _logger.LogWarning(
                    "ReadTaxRatePercents: total={T} recv={R} json={J}",
                    totalRates, receivedRates, rateJson);

                var arr = JsonConvert.DeserializeObject<JArray>(rateJson);
                if (arr == null) return null;

                // receivedRates limits how many array entries count, and 0 means the whole parsed
                // array is used: with 6 received and an 8-entry array, 6 percents are returned.
                int wantedCount = receivedRates > 0 ? Math.Min(receivedRates, arr.Count) : arr.Count;
                var pcts = new List<int>();
                // Values are in hundredths of a percent and are rounded to whole percents with
                // Math.Round's default to-even rule: 2000 gives 20, 1000 gives 10, 1050 gives 10,
                // and a missing field gives -1.
                for (int i = 0; i < wantedCount; i++)
                {
                    var tokObj = arr[i] as JObject;
                    var taxToken = tokObj?["taxRate"];
                    if (taxToken == null) taxToken = tokObj?["TaxRate"];
                    // VAT is stored in 1/100 units: 1%=100, 10%=1000, 20%=2000.
                    pcts.Add(taxToken == null
                        ? -1
                        : (int)Math.Round(taxToken.ToObject<int>() / 100.0));
                }
                return pcts;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadTaxRatePercents failed");
                return null;
            }
        }

        /// <summary>
        /// Reads the device's department slots (`Json_FP3_GetDepartments_Ex`)
        /// and returns each slot's tax-rate index.
        ///
        /// Returns null on any DLL or parse failure.
        /// </summary>
        private List<int>? ReadDepartmentTaxIndices(int maxDepts = 12)
        {
            if (_interfaceHandle == 0) return null;

            try
            {
                // Build a JSON request that asks for `maxDepts` slots dynamically so
                // the array length matches the caller's expectation. The DLL writes
                // numberOfDepartmentsReceived back and we only read up to that.
                var jsonSb = new StringBuilder("[");
                // Each template entry carries every department field with zero or empty values,
                // one entry per requested slot.
                for (int k = 0; k < maxDepts; k++)
                {
                    if (k > 0) jsonSb.Append(',');
                    jsonSb.Append("{\"szDeptName\":\"\",\"u8TaxIndex\":0,\"iCurrencyType\":0,\"iUnitType\":0,\"u64Limit\":0,\"u64Price\":0,\"bLuchVoucher\":0}");
                }
                jsonSb.Append(']');

                byte[] jsonIn  = Encoding.ASCII.GetBytes(jsonSb.ToString() + "\0");
                byte[] jsonOut = new byte[65536];
                int totalDepts = 0, receivedDepts = 0;

                // Uses the _Ex export with named arguments for the offset and count; offset 0
                // starts at the first department.
                uint rc = Json_FP3_GetDepartments_Int(
                    _interfaceHandle,
                    offsetOfDepartments: 0,
                    ref totalDepts,
                    ref receivedDepts,
                    jsonIn, jsonOut, jsonOut.Length,
                    NumberOfDepartmentRequested: maxDepts);

                if (rc != ERR_SUCCESS)
                {
                    _logger.LogWarning("ReadDepartmentTaxIndices: GetDepartments 0x{Code:X}", rc);
                    return null;
                }

                int termIdx = Array.IndexOf(jsonOut, (byte)0);
                if (termIdx < 0) termIdx = jsonOut.Length;
                string json = Encoding.UTF8.GetString(jsonOut, 0, termIdx);
                _logger.LogWarning(
                    "ReadDepartmentTaxIndices: total={T} recv={R} json={J}",
                    totalDepts, receivedDepts, json);

                var arr = JsonConvert.DeserializeObject<JArray>(json);
                if (arr == null) return null;

                // numberOfDepartmentsReceived tells how many entries in `arr` are
                // valid; if missing fall back to whole array length.
                int wantedCount = receivedDepts > 0 ? Math.Min(receivedDepts, arr.Count) : arr.Count;
                var indices = new List<int>();
                // Only the tax index of each slot is kept, in slot order, so a list position is
                // the department index RefreshVatRateMappingInternal stores.
                for (int i = 0; i < wantedCount; i++)
                {
                    var slot = arr[i] as JObject;
                    var taxIdxToken = slot?["u8TaxIndex"];
                    // Falls back through three other spellings before giving -1, which
                    // RefreshVatRateMappingInternal skips.
                    if (taxIdxToken == null) taxIdxToken = slot?["U8TaxIndex"] ?? slot?["taxIndex"] ?? slot?["TaxIndex"];
                    // ToObject<int> throws on a non-numeric value, and the catch below turns the
                    // whole read into null.
                    indices.Add(taxIdxToken == null ? -1 : taxIdxToken.ToObject<int>());
                }
                return indices;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReadDepartmentTaxIndices failed");
                return null;
            }
        }

        /// <summary>
        /// Looks up the dept index that matches a target VAT percent, with
        /// fallbacks 18 → 20 and 8 → 10 if the exact percent is missing.
        /// Returns false when no match is found — caller should leave deptIndex alone.
        /// </summary>
        private bool TryResolveDeptIndexForVat(decimal vatRate, out byte deptIndex)
        {
            // deptIndex is 0 on every false return; BuildItemData keeps its own value in that
            // case.
            deptIndex = 0;
            // Normalization accepts percent, hundredths or fraction forms: 2000, 20 and 0.20 all
            // give 20.
            int roundedPct = NormalizeVatPercent(vatRate);

            lock (_vatMappingLock)
            {
                var map = _vatPercentToDeptIndex;
                if (map == null || map.Count == 0)
                    return false;

                // Exact match — the normal path.
                if (map.TryGetValue(roundedPct, out var exact))
                {
                    deptIndex = exact;
                    return true;
                }

                // 18% falls back to the slot keyed 20.
                if (roundedPct == 18 && map.TryGetValue(20, out var twentyPctDept))
                {
                    deptIndex = twentyPctDept;
                    return true;
                }
                // Only 18 and 8 have fallbacks; any other missing percent, such as 5, returns
                // false.
                if (roundedPct == 8 && map.TryGetValue(10, out var tenPctDept))
                {
                    // 8% falls back to the 10% slot.
                    deptIndex = tenPctDept;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forces a fresh read of the device's dept<->rate map and returns the
        /// map that's now cached.
        /// </summary>
        public async Task<object> RefreshVatRateMapping()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // ok is false when the read failed, but the mapping returned below is then the
                    // older cached one, or null.
                    bool ok = RefreshVatRateMappingInternal();
                    Dictionary<int, byte>? snapshot;
                    // The reference is taken under the lock; since writers replace the whole
                    // dictionary, the returned map does not change afterwards.
                    lock (_vatMappingLock) { snapshot = _vatPercentToDeptIndex; }
                    return (object)new { success = ok, mapping = snapshot };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in RefreshVatRateMapping");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        /// <summary>
        /// Read without a lock; the field is volatile, so the latest write is seen.
        /// </summary>
        public bool IsMealCardEnabled => _mealCardEnabled;

        /// <summary>
        /// Reads the department descriptor with Json_FP3_GetDepartments, trying a
        /// list of request payload / offset combinations until one succeeds.
        /// Returns the raw response and the parsed root object.
        /// </summary>
        private (bool OK, JObject? Root, string? RawResponse)
            ReadDepartmentsRoot()
        {
            if (_interfaceHandle == 0)
                return (false, null, null);

            (string Label, string JsonPayload, byte Offset)[] attempts = new (string, string, byte)[]
            {
                ("fromIndex+4",            "{\"fromIndex\":0}\0",             4),
                ("fromIndex+16",           "{\"fromIndex\":0}\0",             16),
                ("fromIndex+0",            "{\"fromIndex\":0}\0",             0),
                ("departments[]+4",        "{\"departments\":[]}\0",          4),
                ("startIndex+4",           "{\"startIndex\":0}\0",            4),
                ("indexes+4",              "{\"indexes\":[0,1,2,3]}\0",       4),
                ("count+4",                "{\"count\":4}\0",                 4),
                ("empty-string",           "\0",                              4),
                ("emptyobj+4",             "{}\0",                            4),
                ("emptyobj+0",             "{}\0",                            0),
                ("emptyobj+16-legacy",     "{}\0",                            16),
            };

            // Eleven payload variants are tried in order; the third value of each tuple is passed
            // as the last argument of Json_FP3_GetDepartments, which that extern declares as
            // numberOfDepartmentRequested.
            byte[] outBuf = new byte[65536];
            foreach (var (label, json, offset) in attempts)
            {
                // Counts are bytes in this older API, unlike the int counts of the _Ex calls.
                byte    total = 0;
                byte    received = 0;
                // Each payload string already ends with \0, so no terminator is added here; the
                // empty-string variant sends a single NUL byte.
                byte[]  jsonBytes = Encoding.UTF8.GetBytes(json);
                // The shared output buffer is zeroed before each call so the NUL search finds the
                // end of this reply, not an earlier one.
                Array.Clear(outBuf, 0, outBuf.Length);
                uint rc = Json_FP3_GetDepartments(_interfaceHandle, ref total, ref received, jsonBytes, outBuf, outBuf.Length, offset);

                int termIdx = Array.IndexOf(outBuf, (byte)0);
                if (termIdx < 0) termIdx = outBuf.Length;
                // The preview for failed attempts is at most 512 bytes.
                string outPreview = termIdx > 0
                    ? Encoding.UTF8.GetString(outBuf, 0, Math.Min(termIdx, 512))
                    : "";
                // The first success ends the search.
                if (rc == ERR_SUCCESS)
                {
                    string raw    = Encoding.UTF8.GetString(outBuf, 0, termIdx);
                    _logger.LogInformation(
                        "ReadDepartments: SUCCESS via {Label} — total={Total} received={Received} raw={Raw}",
                        label, total, received, raw);
                    try
                    {
                        // JObject.Parse needs an object at the root; an array reply throws and is
                        // reported as a parse failure.
                        return (true, JObject.Parse(raw), raw);
                    }
                    catch (Exception pex)
                    {
                        _logger.LogWarning(pex, "ReadDepartments: parse failed for raw {Raw}", raw);
                        // A parse failure returns at once with the raw text; the remaining
                        // variants are not tried.
                        return (false, null, raw);
                    }
                }

                _logger.LogWarning(
                    "ReadDepartments: {Label} -> 0x{Code:X} total={Total} recv={Recv} outBytes={OutLen} outPreview={Preview}",
                    label, rc, total, received, termIdx, outPreview);
            }

            _logger.LogWarning("ReadDepartments: all {Count} attempts failed", attempts.Length);
            return (false, null, null);
        }

        /// <summary>
        /// Helpers: read numeric tokens safely from a Newtonsoft.Json JObject,
        /// trying each key in turn.
        /// </summary>
        private static int? TryGetInt(JObject obj, params string[] keys)
        {
            foreach (var k in keys)
            {
                var t = obj[k];
                if (t == null || t.Type == JTokenType.Null) continue;
                // Value<int?> converts numeric tokens and throws on values it cannot convert,
                // moving on to the next key.
                try { return t.Value<int?>(); }
                catch { continue; }
            }
            return null;
        }

        private static decimal? TryGetDecimal(JObject obj, params string[] keys)
        {
            foreach (var k in keys)
            {
                var t = obj[k];
                if (t == null || t.Type == JTokenType.Null) continue;
                // Same per-key fallback as TryGetInt, for decimal values such as 18 or 0.18.
                try { return t.Value<decimal?>(); }
                catch { continue; }
            }
            return null;
        }

        private static int NormalizeVatPercent(decimal raw)
        {
            // Above 100 the value is read as hundredths: 2000 gives 20, 1800 gives 18. Exactly 100
            // stays 100.
            if (raw > 100) return (int)Math.Round(raw / 100m);
            // From 1 up to 100 it is already a percent and is rounded to even: 18.4 gives 18, 10.5
            // gives 10.
            if (raw >= 1) return (int)Math.Round(raw);
            // Below 1 it is a fraction: 0.2 gives 20, 0.08 gives 8, and 0 stays 0.
            return (int)Math.Round(raw * 100m);
        }

        /// <summary>
        /// GetDepartments yanıtından (deptIndex, vatRate) çiftlerini çıkartır.
        /// </summary>
        private List<(byte DeptIndex, int VatPercent, JObject Raw)>
            ParseDepartments(JArray deptsArr)
        {
            var result = new List<(byte, int, JObject)>();

            foreach (var tok in deptsArr)
            {
                // Non-object entries are skipped.
                if (tok is not JObject o) continue;
                // The department index is the first of these keys that holds an integer; taxIndex
                // and TaxIndex are among them, so a reply carrying only those uses that value as
                // the department index.
                int?   dept = TryGetInt(o, "deptIndex", "DeptIndex", "taxIndex", "TaxIndex", "index", "Index");
                decimal? vat = TryGetDecimal(o,
                    "vatRate", "VatRate", "kdv", "KDV",
                    "fVATRate", "VATRate",
                    "percent", "Percent", "rate", "Rate");

                // Both values are required; an entry missing either is left out, so it neither
                // enters the VAT cache nor gets patched for meal-card use.
                if (dept.HasValue && vat.HasValue)
                    result.Add(((byte)dept.Value, NormalizeVatPercent(vat.Value), o));
            }

            return result;
        }

        /// <summary>
        /// Meal-card enable: read the department descriptor, refresh the VAT cache,
        /// set bLuchVoucher=1 on every VAT-10 department and write it back with
        /// Json_FP3_SetDepartments.
        /// </summary>
        private bool EnableMealCardPaymentInternal()
        {
            if (_interfaceHandle == 0)
            {
                _logger.LogWarning(
                    "EnableMealCardPayment skipped: interface not created");
                return false;
            }

            // Step 1 — read the root.
            var (readOk, rootJson, rawDepts) = ReadDepartmentsRoot();
            if (!readOk || rootJson == null)
            {
                _logger.LogWarning(
                    "EnableMealCardPayment: ReadDepartmentsRoot failed");
                return false;
            }

            _logger.LogInformation(
                "EnableMealCardPayment: read departments JSON ({Bytes} bytes)",
                rawDepts?.Length ?? 0);

            // The departments array is looked for under two casings of the key; any other layout
            // makes the method return false.
            var deptsArr = (rootJson["departments"] as JArray)
                        ?? (rootJson["Departments"] as JArray);
            if (deptsArr == null)
            {
                _logger.LogWarning(
                    "EnableMealCardPayment: no 'departments' array in response");
                return false;
            }

            // Parse (dept, vatRate) pairs via shared numeric extractor.
            var parsed = ParseDepartments(deptsArr);
            // The cache is rebuilt only when at least one department parsed; the first department
            // for each percent wins, as in RefreshVatRateMappingInternal.
            if (parsed.Count > 0)
            {
                var fresh = new Dictionary<int, byte>();
                foreach (var (d, pct, _) in parsed)
                {
                    if (!fresh.ContainsKey(pct))
                        fresh[pct] = d;
                }
                lock (_vatMappingLock)
                {
                    // This replaces the map built from the tax-rate and department reads;
                    // whichever method wrote _vatPercentToDeptIndex last decides which departments
                    // items go to.
                    _vatPercentToDeptIndex = fresh;
                }
                _logger.LogInformation(
                    "EnableMealCardPayment: refreshed VAT cache: {Mapping}",
                    string.Join(", ", fresh.Select(kv => $"%{kv.Key}=>dept{kv.Value}")));
            }

            // Step 2 — set bLuchVoucher on every slot whose VAT is 10.
            int patchedCount = 0;
            // parsed holds the same JObject instances that sit inside rootJson, so setting a field
            // here changes the object written back below.
            foreach (var (dIdx, vat, obj) in parsed)
            {
                // Only departments whose normalized VAT is exactly 10 are marked.
                if (vat != 10) continue;

                // An existing BLuchVoucher key keeps its casing; otherwise the lower-case key is
                // set, and created if it is absent.
                if (obj["bLuchVoucher"] != null)
                    obj["bLuchVoucher"] = 1;
                else if (obj["BLuchVoucher"] != null)
                    obj["BLuchVoucher"] = 1;
                else
                    obj["bLuchVoucher"] = 1;

                patchedCount++;
                _logger.LogInformation(
                    "EnableMealCardPayment: marking dept {Dept} (VAT %{Vat}) as voucher-eligible",
                    dIdx, vat);
            }

            // Nothing marked means nothing to write, so the device is not touched and the
            // meal-card flag stays as it was.
            if (patchedCount == 0)
            {
                _logger.LogWarning(
                    "EnableMealCardPayment: no VAT-10 department found to patch (device may not have a %10 bracket configured)");
                return false;
            }

            // Step 3 — write back the whole root object.
            string rootPatched = rootJson.ToString(Formatting.None);
            // The whole root is sent compact and NUL-terminated, so every department, marked or
            // not, is written back with the values just read.
            byte[] jsonIn  = Encoding.UTF8.GetBytes(rootPatched + "\0");
            byte[] jsonOut = new byte[65536];

            // 12000 ms timeout and no busy retry; TryEnableMealCardPaymentWithRetry repeats the
            // whole read-patch-write cycle instead.
            uint setRc = Json_FP3_SetDepartments(
                _interfaceHandle,
                jsonIn,
                jsonOut, jsonOut.Length,
                12000);

            if (setRc == ERR_SUCCESS)
            {
                _logger.LogInformation(
                    "EnableMealCardPayment: set bLuchVoucher=1 on {Count} department(s)",
                    patchedCount);
                // Nothing in this class sets the flag back to false, so a later failed enable
                // leaves it true.
                _mealCardEnabled = true;
                return true;
            }

            _logger.LogWarning(
                "EnableMealCardPayment: SetDepartments failed with code 0x{Code:X}",
                setRc);
            return false;
        }

        /// <summary>
        /// Retry-wrapped variant: geçici hatalarda birkaç kez daha dene. Başarı ya da
        /// maxAttempts bitince nihai sonucu dön.
        /// </summary>
        private bool TryEnableMealCardPaymentWithRetry(int maxAttempts, int initialDelayMs)
        {
            // Delays double after each failure, capped at 10000 ms: with 6 attempts from 1500 ms
            // the sleeps are 1500, 3000, 6000, 10000 and 10000, 30.5 s in all; with 4 attempts
            // from 800 ms they are 800, 1600 and 3200.
            int delay = initialDelayMs;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                _logger.LogInformation(
                    "EnableMealCardPayment: attempt {Attempt}/{Max}",
                    attempt, maxAttempts);

                bool ok;
                // An exception counts as a failed attempt, so the retries go on.
                try   { ok = EnableMealCardPaymentInternal(); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "EnableMealCardPayment attempt {Attempt} threw", attempt);
                    ok = false;
                }

                if (ok) return true;

                if (attempt < maxAttempts)
                {
                    // Thread.Sleep blocks the calling thread; both callers run this inside
                    // Task.Run.
                    System.Threading.Thread.Sleep(delay);
                    delay = Math.Min(delay * 2, TIMEOUT_DEFAULT);
                }
            }
            return false;
        }

        public async Task<object> EnableMealCardPayment()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, enabled = false, error = "Interface not created" };
                    // Up to 4 attempts, blocking this pool thread for up to 5.6 s of sleeps plus
                    // the device calls.
                    bool ok = TryEnableMealCardPaymentWithRetry(maxAttempts: 4, initialDelayMs: 800);
                    // enabled reflects the flag, which can be true from an earlier success even
                    // when this run failed.
                    return (object)new { success = ok, enabled = _mealCardEnabled };
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in EnableMealCardPayment");
                    return (object)new { success = false, enabled = _mealCardEnabled, error = ex.Message };
                }
            });
        }

        /// <summary>
        /// Snapshot status: the in-memory flag set by EnableMealCardPayment()
        /// after the device accepted the bLuchVoucher patch.
        /// </summary>
        public object GetMealCardStatus()
        {
            // Reports only the in-memory flag; nothing is read from the device.
            return new { mealCardEnabled = _mealCardEnabled };
        }

        // ==================== HELPER METHODS ====================

        private object BuildItemData(ItemData item)
        {
            // IngenicoItem struct order — all explicit to avoid NULL markers
            //
            // The department is resolved from the item's VatRate using the
            // device's dept<->VAT mapping; the POS-provided DepartmentIndex is
            // used as a fallback hint.
            byte deptIndex = (byte)item.DepartmentIndex;

            // A negative VatRate skips the lookup and the POS department hint is sent unchanged; 0
            // is looked up like any other rate.
            if (item.VatRate >= 0m)
            {
                // Lazy first-fetch if the mapping was not read yet.
                if (_vatPercentToDeptIndex == null)
                {
                    _logger.LogInformation("BuildItemData: VAT mapping empty, refreshing from device");
                    // Same lazy read as in StartTransaction; a failure leaves the map null and the
                    // lookup below returns false.
                    RefreshVatRateMappingInternal();
                }

                if (TryResolveDeptIndexForVat(item.VatRate, out byte resolved))
                {
                    if (resolved != deptIndex)
                    {
                        _logger.LogInformation(
                            "BuildItemData: VAT %{Rate} -> dept {Resolved} (frontend hint dept {Hint})",
                            item.VatRate, resolved, deptIndex);
                    }
                    // The device map wins over the POS hint whenever it has the rate or its
                    // fallback.
                    deptIndex = resolved;
                }
                else
                {
                    string mapDump;
                    lock (_vatMappingLock)
                    {
                        // A null map is described in the log as a GetDepartments failure; a map
                        // that lacks the rate is listed entry by entry.
                        mapDump = _vatPercentToDeptIndex == null
                            ? "(empty — GetDepartments failed)"
                            : string.Join(", ", _vatPercentToDeptIndex
                                .Select(kv => $"%{kv.Key}=>dept{kv.Value}"));
                    }

                    _logger.LogWarning(
                        "BuildItemData: VAT %{Rate} not in device map ({Map}). " +
                        "Falling back to frontend hint dept {Hint}. If KDV slots were " +
                        "reconfigured on the device (TR01), call POST " +
                        "/api/ingenico/kdv-mapping/refresh after a Z report.",
                        item.VatRate, mapDump, deptIndex);
                }
            }

            // Money goes in hundredths and quantity in thousandths: price 12.50 becomes 1250 and
            // quantity 1.5 becomes 1500, and the uint casts drop finer fractions. Every string
            // field is sent as at least an empty string, never null.
            return new
            {
                itemType = (byte)IngenicoItemType.ITEM_SALE,
                reserved1 = (byte)0,
                deptIndex,                          // Resolved from VAT percent (see comment above)
                reserved2 = (byte)0,
                price = (uint)(item.Price * 100),
                currency = (ushort)949, // TL
                count = (uint)(item.Quantity * 1000), // Multiply by 1000
                discount = (uint)0,
                step = (byte)3,
                forceZeroMoney = (byte)0,
                name = item.Name ?? "",
                barcode = item.Barcode ?? "",
                extraInfo = "",
                serialNumber = "",
                imei = "",
                notes = "",
                pluIndex = (uint)0,
                articleCode = "",
                promotion = new
                {
                    promotionType = (byte)item.PromotionType,
                    promotionAmount = (uint)(item.PromotionAmount * 100),
                    promotionMessage = item.PromotionMessage ?? ""
                },
                onlineInvoiceItemExceptionCode = (ushort)item.OnlineInvoiceItemExceptionCode,
            };
        }

        private string GetErrorMsg(uint errorCode)
        {
            try
            {
                byte[] buffer = new byte[256];
                // The DLL writes into a zeroed 256-byte buffer; ASCII decoding turns any byte
                // above 127 into '?'.
                GetErrorMessage(errorCode, buffer);
                // TrimEnd removes only trailing NULs, so the text runs up to the last non-zero
                // byte in the buffer.
                string message = Encoding.ASCII.GetString(buffer).TrimEnd('\0');
                // The result reads like "message (0x90D)"; the hex code is always appended.
                return $"{message} (0x{errorCode:X})";
            }
            catch
            {
                // If the native call throws, for example when the DLL cannot be loaded, only the
                // hex code is returned.
                return $"Error code: 0x{errorCode:X}";
            }
        }

        private object? ParseJsonResponse(byte[] buffer)
        {
            try
            {
                // The whole buffer is decoded and trailing NULs trimmed; an all-zero buffer
                // becomes empty and returns null.
                string jsonStr = Encoding.UTF8.GetString(buffer).TrimEnd('\0');
                if (!string.IsNullOrWhiteSpace(jsonStr))
                {
                    // Untyped deserialization gives Json.NET tokens, a JObject for an object
                    // reply, which callers test with "is JObject"; invalid JSON is logged and
                    // returns null.
                    return JsonConvert.DeserializeObject(jsonStr);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to parse JSON response");
                return null;
            }
        }

        // ==================== INVOICE INFO ====================
        public async Task<object> SetInvoiceInfo(InvoiceData invoice)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // source and flag are cast to the byte and uint widths the DLL expects, and
                    // null texts become empty strings.
                    var invoiceInfo = new
                    {
                        source = (byte)invoice.Source,
                        invoiceNo = invoice.InvoiceNo ?? "",
                        invoiceDate = invoice.InvoiceDate ?? "",
                        tckNo = invoice.TckNo ?? "",
                        vkNo = invoice.VkNo ?? "",
                        flag = (uint)invoice.Flag
                    };

                    string invoiceJson = JsonConvert.SerializeObject(invoiceInfo);
                    byte[] jsonInvoice = Encoding.UTF8.GetBytes(invoiceJson + "\0");
                    byte[] jsonInvoiceOut = new byte[4096];
                    byte[] ticketOut = new byte[65536];

                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_SetInvoice(_interfaceHandle, _transactionHandle,
                            jsonInvoice, jsonInvoiceOut, jsonInvoiceOut.Length,
                            ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                        "SetInvoice"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Invoice info set: {InvoiceNo}", invoice.InvoiceNo);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        // Failure replies here carry only the message, with no errorCode or
                        // errorType.
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in SetInvoiceInfo");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        public async Task<object> SetOnlineInvoiceInfo(OnlineInvoiceData onlineInvoice)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // type is sent as a two-byte array, the type value followed by 0, which
                    // Json.NET writes as a base64 string; null texts become empty strings.
                    var onlineInvoiceInfo = new
                    {
                        customerName = onlineInvoice.CustomerName ?? "",
                        vkn = onlineInvoice.VKN ?? "",
                        homeAddress = onlineInvoice.HomeAddress ?? "",
                        district = onlineInvoice.District ?? "",
                        city = onlineInvoice.City ?? "",
                        country = onlineInvoice.Country ?? "",
                        mail = onlineInvoice.Mail ?? "",
                        phone = onlineInvoice.Phone ?? "",
                        taxOffice = onlineInvoice.TaxOffice ?? "",
                        type = new byte[] { (byte)onlineInvoice.Type, 0 },
                        ettn = onlineInvoice.Ettn ?? ""
                    };

                    string onlineInvoiceJson = JsonConvert.SerializeObject(onlineInvoiceInfo);
                    byte[] jsonOnlineInvoice = Encoding.UTF8.GetBytes(onlineInvoiceJson + "\0");
                    byte[] ticketOut = new byte[65536];

                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_SetOnlineInvoice(_interfaceHandle, _transactionHandle,
                            jsonOnlineInvoice, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                        "SetOnlineInvoice"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Online invoice info set");
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in SetOnlineInvoiceInfo");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== TAX FREE ====================
        public async Task<object> SetTaxFree(TaxFreeData taxFree)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Concatenating null with "\0" gives "\0", so a missing field is sent as an
                    // empty C string.
                    byte[] szName = Encoding.UTF8.GetBytes(taxFree.BuyerName + "\0");
                    byte[] szSurname = Encoding.UTF8.GetBytes(taxFree.BuyerSurname + "\0");
                    byte[] szId = Encoding.UTF8.GetBytes(taxFree.IdentificationNo + "\0");
                    byte[] szCity = Encoding.UTF8.GetBytes(taxFree.City + "\0");
                    byte[] szCountry = Encoding.UTF8.GetBytes(taxFree.Country + "\0");
                    byte[] ticketOut = new byte[65536];

                    // The buyer fields go as separate NUL-terminated UTF-8 buffers rather than as
                    // JSON.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_SetTaxFree(_interfaceHandle, _transactionHandle, (uint)taxFree.Flag,
                            szName, szSurname, szId, szCity, szCountry,
                            ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                        "SetTaxFree"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("TaxFree info set for: {Name} {Surname}", taxFree.BuyerName, taxFree.BuyerSurname);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in SetTaxFree");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== DISCOUNT ====================
        public async Task<object> ApplyDiscount(int itemIndex, decimal amount, string text = "INDIRIM")
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Amount in hundredths: 5.25 becomes 525.
                    uint amountInKurus = (uint)(amount * 100);
                    byte[] szText = Encoding.UTF8.GetBytes(text + "\0");
                    byte[] ticketOut = new byte[65536];

                    _logger.LogInformation("Applying discount: item={Index}, amount={Amount} TL, text={Text}", itemIndex, amount, text);

                    // itemIndex is cast to ushort, so values outside 0..65535 wrap; the same
                    // amount and text are resent on busy retries.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_Minus(_interfaceHandle, _transactionHandle, amountInKurus, szText,
                            ticketOut, ticketOut.Length, (ushort)itemIndex, TIMEOUT_DEFAULT),
                        $"Minus (item {itemIndex})"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Discount applied: item={Index}, amount={Amount} TL", itemIndex, amount);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to apply discount: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in ApplyDiscount");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== VOID METHODS ====================
        public async Task<object> VoidItem(int index, decimal quantity = 0)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Json_FP3_VoidItem(hInt, hTrx, Index, ItemCount, ItemCountPrecision, ...)
                    ulong itemCount = quantity > 0 ? (ulong)(quantity * 1000) : 0;
                    // A quantity of 0 or less sends count 0; otherwise the count is in thousandths
                    // with precision 3, e.g. 2 becomes 2000 and 0.5 becomes 500, the same scale
                    // BuildItemData uses for sales.
                    byte countPrecision = 3; // 1000 = quantity precision

                    byte[] voidTicket = new byte[65536];
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_VoidItem(_interfaceHandle, _transactionHandle, (ushort)index, itemCount, countPrecision, voidTicket, voidTicket.Length, TIMEOUT_DEFAULT),
                        $"VoidItem (index={index})"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Item voided: index={Index}, quantity={Quantity}", index, quantity);
                        var ticketData = ParseJsonResponse(voidTicket);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to void item: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in VoidItem");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        public async Task<object> VoidPayment(int paymentIndex)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // VoidTransaction passes positions 0..n-1 of the ticket's payment array to the
                    // same native call.
                    byte[] voidTicket = new byte[65536];
                    // Payment reversal is an EMV round trip — use the extended card timeout.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_VoidPayment(_interfaceHandle, _transactionHandle, (ushort)paymentIndex, voidTicket, voidTicket.Length, TIMEOUT_CARD),
                        $"VoidPayment (index={paymentIndex})"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Payment voided: index={Index}", paymentIndex);
                        var ticketData = ParseJsonResponse(voidTicket);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        _logger.LogError("Failed to void payment: {Error}", errorMsg);
                        return (object)new { success = false, error = errorMsg, errorCode = retcode };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in VoidPayment");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== GIDER PUSULASI ====================
        public async Task<object> SendGiderPusulasi(GiderPusulasiData data)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // GiderPusulasiJSONStruct fields:
                    // amount(uint), kDVPercent(ushort), TeknikServis(128), Taraf(128), Adet(ushort), Nevi(128), KDVDahil(int)
                    var jsonGP = new
                    {
                        amount = (uint)(data.Amount * 100), // float->uint
                        kDVPercent = (ushort)data.KDVPercent,
                        TeknikServis = data.TeknikServis ?? "",
                        Taraf = data.Taraf ?? "",
                        Adet = (ushort)data.Adet,
                        Nevi = data.Nevi ?? "",
                        KDVDahil = data.KDVDahil ? 1 : 0  // int (0/1)
                    };

                    // amount in hundredths and KDVDahil as 1 or 0; the property names keep the
                    // exact casing shown because they are serialized as written.
                    string gpJson = JsonConvert.SerializeObject(jsonGP);
                    byte[] jsonInput = Encoding.UTF8.GetBytes(gpJson + "\0");
                    byte[] ticketOut = new byte[65536];

                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_SendGiderPusulasi(_interfaceHandle, _transactionHandle, jsonInput, ticketOut, ticketOut.Length, TIMEOUT_DEFAULT),
                        "SendGiderPusulasi"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Gider Pusulasi sent: {Amount}", data.Amount);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in SendGiderPusulasi");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== CUSTOMER AVANS (DEPOSIT) ====================
        public async Task<object> CustomerAvans(CustomerAvansData data)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Json_FP3_CustomerAvans(hInt, hTrx, Amount, szJsonTicket_Out, szJsonTicketLen_Out, szCustomerName, szTckn, szVkn, timeout)
                    uint amount = (uint)(data.Amount * 100); // float->uint (kurus)

                    // Null name, TCKN or VKN values go as empty C strings, as in SetTaxFree.
                    byte[] customerName = Encoding.UTF8.GetBytes(data.CustomerName + "\0");
                    byte[] tckn = Encoding.UTF8.GetBytes(data.Tckn + "\0");
                    byte[] vkn = Encoding.UTF8.GetBytes(data.Vkn + "\0");

                    byte[] ticketOut = new byte[65536];

                    // The ticket buffer comes before the customer strings in the argument list,
                    // matching the extern declaration.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_CustomerAvans(_interfaceHandle, _transactionHandle, amount,
                            ticketOut, ticketOut.Length, customerName, tckn, vkn,
                            TIMEOUT_DEFAULT),
                        "CustomerAvans"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Customer Avans processed: {Amount} for {Customer}",
                            data.Amount, data.CustomerName);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in CustomerAvans");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== MATRAHSIZ (NON-TAXABLE) ====================
        public async Task<object> Matrahsiz(MatrahsizData data)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_transactionHandle == 0)
                        return (object)new { success = false, error = "No active transaction" };

                    // Json_FP3_Matrahsiz(hInt, hTrx, szTck, SubtypeOfTaxException(ushort), MatrahsizAmount(int), ...)
                    byte[] szTck = Encoding.UTF8.GetBytes(data.TckNo + "\0");
                    // A signed int, unlike the uint amounts elsewhere; 100.00 becomes 10000.
                    int matrahsizAmount = (int)(data.Amount * 100); // float->int (kurus)

                    byte[] ticketOut = new byte[65536];

                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_Matrahsiz(_interfaceHandle, _transactionHandle,
                            szTck,
                            (ushort)data.SubtypeOfTaxException,
                            matrahsizAmount,
                            ticketOut, ticketOut.Length,
                            TIMEOUT_DEFAULT),
                        "Matrahsiz"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        _logger.LogInformation("Matrahsiz item added: type={Type}, amount={Amount}",
                            data.SubtypeOfTaxException, data.Amount);
                        var ticketData = ParseJsonResponse(ticketOut);
                        return (object)new { success = true, ticket = ticketData };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in Matrahsiz");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== GET KDV INFO ====================
        public async Task<object> GetKDVInfo()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    byte[] jsonKDVInfoOut = new byte[65536];

                    // Json_FP3_GetAllowedKDVInfo(hInt, szJsonAllowedKdvInfo_Out, JsonAllowedKdvInfoLen_Out, timeout)
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_GetAllowedKDVInfo(_interfaceHandle,
                            jsonKDVInfoOut, jsonKDVInfoOut.Length,
                            TIMEOUT_DEFAULT),
                        "GetAllowedKDVInfo"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        // The KDV reply is returned as parsed, without any change to the cached
                        // VAT map.
                        var kdvInfo = ParseJsonResponse(jsonKDVInfoOut);
                        return (object)new { success = true, kdvInfo = kdvInfo };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in GetKDVInfo");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        // ==================== GET DEPARTMENTS ====================
        public async Task<object> GetDepartments()
        {
            return await Task.Run(async () =>
            {
                try
                {
                    if (_interfaceHandle == 0)
                        return (object)new { success = false, error = "Interface not created" };

                    // The byte counts are filled by the DLL; the lambda captures them and passes
                    // them by ref on each retry, so the values reported come from the last call.
                    byte totalDepts = 0, receivedDepts = 0;
                    byte[] jsonRequest = Encoding.UTF8.GetBytes("{}\0");
                    byte[] jsonOutput = new byte[65536];

                    // Requests 12 departments with an empty JSON object as input.
                    uint retcode = await ExecuteWithBusyRetry(() =>
                        Json_FP3_GetDepartments(_interfaceHandle,
                            ref totalDepts, ref receivedDepts,
                            jsonRequest, jsonOutput, jsonOutput.Length,
                            12),
                        "GetDepartments"
                    );

                    if (retcode == ERR_SUCCESS)
                    {
                        var deptInfo = ParseJsonResponse(jsonOutput);
                        // The two counts are returned next to the parsed reply so a partial read
                        // can be told apart from a full one.
                        return (object)new
                        {
                            success = true,
                            numberOfTotalDepartments = totalDepts,
                            numberOfDepartmentsReceived = receivedDepts,
                            departments = deptInfo
                        };
                    }
                    else
                    {
                        string errorMsg = GetErrorMsg(retcode);
                        return (object)new { success = false, error = errorMsg };
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception in GetDepartments");
                    return (object)new { success = false, error = ex.Message };
                }
            });
        }

        private object DoPairing(PairingData pairingData)
        {
            // One timestamp feeds both date and time, so the two defaults belong to the same
            // moment.
            var now = DateTime.Now;

            // Build enhanced JSON per EXECR3 documentation
            // Required fields: orderNumber, date (YYYYMMDD), time (HHmmss)
            var jsonData = new
            {
                orderNumber = string.IsNullOrEmpty(pairingData.ProcOrderNumber) ? "0001" : pairingData.ProcOrderNumber,
                date = string.IsNullOrEmpty(pairingData.ProcDate) ? now.ToString("yyyyMMdd") : pairingData.ProcDate,
                time = string.IsNullOrEmpty(pairingData.ProcTime) ? now.ToString("HHmmss") : pairingData.ProcTime,
                deviceBrand = pairingData.DeviceBrand,
                deviceModel = pairingData.DeviceModel,
                deviceSerialNumber = pairingData.DeviceSerialNumber,
                ecrSerialNumber = pairingData.EcrSerialNumber
            };

            // Optional device fields are serialized even when null, as JSON null.
            string jsonStr = JsonConvert.SerializeObject(jsonData);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonStr + "\0");
            byte[] respOut = new byte[65536];

            _logger.LogInformation("Starting pairing with data: {Data}", jsonStr);

            // Called once, without busy retry.
            uint retcode = Json_FP3_StartPairingInit(
                _interfaceHandle, jsonBytes, respOut, respOut.Length);

            if (retcode == ERR_SUCCESS)
            {
                var responseData = ParseJsonResponse(respOut);
                _logger.LogInformation("Pairing completed successfully");

                // Refresh the KDV→dept mapping now that the device is paired.
                try
                {
                    // The VAT map is re-read after every successful pairing and replaces the cache
                    // when the read succeeds.
                    if (RefreshVatRateMappingInternal())
                        _logger.LogInformation("Dinamik KDV mapping cached at pairing");
                    else
                        _logger.LogWarning("Dinamik KDV mapping could not be read at pairing");
                }
                catch (Exception mappingEx)
                {
                    _logger.LogWarning(mappingEx, "Dinamik KDV mapping refresh at pairing threw");
                }

                // Enable meal-card payment in the background (fire-and-forget);
                // the manual /meal-card/enable route remains available as retry path.
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Fire-and-forget: up to 6 attempts with doubling delays from 1.5 s run in
                        // the background, and the pairing reply does not wait for them.
                        bool ok = TryEnableMealCardPaymentWithRetry(
                            maxAttempts: 6, initialDelayMs: 1500);
                        if (!ok)
                            _logger.LogWarning(
                                "Meal-card payment could not be enabled after pairing " +
                                "(all retries exhausted). Use POST /api/ingenico/meal-card/enable to retry manually.");
                    }
                    catch (Exception autoEx)
                    {
                        _logger.LogWarning(autoEx,
                            "Unhandled exception while enabling meal-card payment after pairing");
                    }
                });

                // This object is what StartTransaction serializes to check for success after
                // auto-pairing.
                return new { success = true, result = responseData };
            }
            else
            {
                string errorMsg = GetErrorMsg(retcode);
                _logger.LogError("Pairing failed: {Error}", errorMsg);
                return new { success = false, error = errorMsg };
            }
        }
}
