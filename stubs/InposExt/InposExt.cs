// Stand-in for Inpos's InposExt.Net.dll SDK and the ECR behind it (the real SDK is not on NuGet).
// Only the members InposManager calls, in the SDK's names and shapes.
// It keeps the ECR's state in memory and computes every answer from what it was sent.
using System.Net;
using System.Net.Sockets;

namespace Inpos
{
    public enum InposExtError
    {
        InposNoError = 0,
        InposNotInitializedError = 1,
        InposConnectionError = 2,
        InposNullArgumentError = 3,
        InposInvalidArgumentError = 4,
        InposMessageParsingError = 5,
        InposInvalidEcrStateError = 6,
        InposInvalidSaleStateError = 7,
        InposInvalidOperationError = 8,
        InposNoPrinterPaperError = 9
    }

    // Each group starts at (error << 8); members past the first of a group are this stand-in's own numbering.
    public enum InposExtErrorDetail
    {
        InposNoErrorDetail = 0,
        InposNotConnectedToDevice = 512,
        InposInvalidEcrSerialNoLength = 1024,
        InposInvalidIpAddress,
        InposInvalidPort,
        InposInvalidItemUnitPrice,
        InposInvalidItemSection,
        InposInvalidDiscountRate,
        InposInvalidItemCount,
        InposInvalidPaymentAmount,
        InposInvalidAcquirer,
        InposInvalidCustomerNo,
        InposInvalidInvoiceNo,
        InposInvalidSlipCount,
        InposReceiptNotFound
    }

    public enum InposEcrState
    {
        InposEcrInitialization = 0,
        InposEcrIdle = 1,
        InposEcrNotUsable = 2,
        InposEcrError = 3,
        InposEcrLogin = 4,
        InposEcrSale = 5,
        InposEcrSaleWithInvoice = 6,
        InposEcrMainMenu = 7,
        InposEcrReports = 8,
        InposEcrZReportRequired = 9
    }

    public enum InposEcrSaleState
    {
        InposSaleIdle = 0,
        InposSaleWaitingForInput = 1,
        InposSaleWaitingForTransactionCompleted = 6,
        InposSaleInvalidAmount = 14,
        InposSaleDataFinalized = 15
    }

    public enum InposSaleType
    {
        SaleWithReceiptType = 0,
        SaleWithInvoiceType = 1,
        SaleWithMealCardType = 2,
        AdvancePaymentType = 3,
        DelayedPaymentType = 4,
        ReturnedItemsSlipType = 5
    }

    public enum PaymentType
    {
        CreditCardPayment = 0,
        CashPayment = 1,
        MealCardPayment = 2
    }

    public enum Unit
    {
        Quantity = 0,
        Gram = 1,
        Kilogram = 2,
        Tonne = 3,
        Milliliter = 4,
        Liter = 5,
        Meter = 6,
        Kilometer = 7
    }

    public enum InvoiceType
    {
        Invoice = 0,
        EInvoice = 1,
        EArchiveInvoice = 2
    }

    public enum CustomerNoType
    {
        Id = 0,
        TaxNo = 1
    }

    // Acquirer ids (meal-card acquirers above 10000); the members are not known.
    public enum Acquirer
    {
    }

    public struct InposEcrSaleItem
    {
        public UInt64 unitPrice;
        public UInt32 multiplier;
        public Int32 discountRate;
        public UInt64 discountAmount;
        public string name;
        public byte section;
        public Unit unit;
    }

    public struct InposEcrMultipleSaleItems
    {
        public UInt16 count;
        public InposEcrSaleItem[] items;
    }

    public struct InposEcrSaleTotals
    {
        public UInt64 totalAmount;
        public UInt64 totalVat;
        public UInt64 amountToPay;
        public UInt64 cashPaymentAmount;
        public UInt64 creditCardPaymentAmount;
        public UInt32 itemCount;
    }

    public struct InposEcrAcquirerAmount
    {
        public UInt32 id;
        public UInt64 amount;
    }

    public struct InposEcrPayment
    {
        public UInt64 totalAmount;
        public UInt32 totalCount;
        public InposEcrAcquirerAmount[] acquirers;
    }

    public struct InposEcrSaleTotalsExt
    {
        public UInt32 itemCount;
        public UInt64 totalAmount;
        public UInt64 totalVat;
        public UInt64 amountToPay;
        public UInt64 cashPaymentAmount;
        public InposEcrPayment creditCardPayment;
        public InposEcrPayment mealCardPayment;
    }

    public struct InposSaleReceipt
    {
        public UInt32 receiptNo;
        public UInt32 zNo;
        public UInt32 eruNo;
        public UInt32 dateTime;

        public InposSaleReceipt(UInt32 receiptNo, UInt32 zNo) : this(receiptNo, zNo, 0, 0)
        {
        }

        public InposSaleReceipt(UInt32 receiptNo, UInt32 zNo, UInt32 eruNo, UInt32 dateTime)
        {
            this.receiptNo = receiptNo;
            this.zNo = zNo;
            this.eruNo = eruNo;
            this.dateTime = dateTime;
        }
    }

    public struct InposInvoiceData
    {
        public InvoiceType invoiceType;
        public CustomerNoType noType;
        public string customerNo;
        public string invoiceNo;
        public UInt32 slipCount;
        public UInt32 printDeliveryNote;
    }

    public static class InposExt
    {
        public delegate void EcrStateChangeCallback(Int32 ecrState, Int32 saleState);

        private const int MaxItemsPerCall = 10;
        private const int MaxAcquirers = 8;
        private const UInt64 DeviceSaleLimit = 10_000_000; // kuruş
        // VAT rate x100 of sections 1..8
        private static readonly UInt32[] SectionVatRates = { 2000, 1000, 100, 0, 2000, 1000, 100, 0 };

        private class Receipt
        {
            public InposSaleReceipt Id;
            public InposEcrSaleTotalsExt Totals;
        }

        private static readonly object Lock = new();
        private static TcpListener? _listener;
        private static int _ownerThread;
        private static string? _serialNo;
        private static EcrStateChangeCallback? _callback;
        private static InposExtErrorDetail _lastDetail;
        private static InposEcrState _ecrState = InposEcrState.InposEcrInitialization;
        private static InposEcrSaleState _saleState = InposEcrSaleState.InposSaleIdle;
        private static bool _cashierLoggedIn;
        private static bool _keysBlocked;
        private static string _cashierName = "";
        private static InposSaleType _saleType;
        private static InposEcrSaleTotalsExt _sale;
        private static readonly List<UInt64> ItemAmounts = new();
        private static readonly List<UInt64> ItemVats = new();
        private static UInt32 _zNo = 1;
        private static UInt32 _nextReceiptNo = 1;
        private static UInt32 _eruNo;
        private static Int32 _lastZTime;
        private static readonly List<Receipt> Receipts = new();

        public static string Version() => "InposExt stand-in 1.0";

        public static InposExtErrorDetail ErrorDetail() => _lastDetail;

        public static InposExtError Initialize(UInt32 applicationNo, string serialNo, string listenIp, UInt16 port, UInt32 timeout)
        {
            lock (Lock)
            {
                _lastDetail = InposExtErrorDetail.InposNoErrorDetail;
                if (serialNo == null || listenIp == null)
                    return InposExtError.InposNullArgumentError;
                if (serialNo.Length != 12 || serialNo != serialNo.ToUpperInvariant())
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidEcrSerialNoLength);
                if (!IPAddress.TryParse(listenIp, out var address))
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidIpAddress);
                if (port == 0)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidPort);

                CloseLink();
                try
                {
                    // The PC listens and the ECR connects to it.
                    _listener = new TcpListener(address, port);
                    // Nothing here ever accepts a connection: once the listener starts, every
                    // later call answers from the in-memory ECR, where the real SDK has to reach a
                    // device on the other end.
                    _listener.Start();
                }
                catch (SocketException)
                {
                    CloseLink();
                    return Fail(InposExtError.InposConnectionError, InposExtErrorDetail.InposNotConnectedToDevice);
                }

                _ownerThread = Environment.CurrentManagedThreadId;
                _serialNo = serialNo;
                SetState(_cashierLoggedIn ? InposEcrState.InposEcrMainMenu : InposEcrState.InposEcrLogin, InposEcrSaleState.InposSaleIdle);
                return InposExtError.InposNoError;
            }
        }

        public static void Close()
        {
            lock (Lock)
            {
                CloseLink();
            }
        }

        public static InposExtError ActiveDevice(out string serialNo)
        {
            lock (Lock)
            {
                serialNo = _serialNo ?? "";
                return Check();
            }
        }

        public static void SetEcrStateCallback(EcrStateChangeCallback? cb)
        {
            lock (Lock)
            {
                _callback = cb;
            }
        }

        public static InposExtError EcrState(UInt32 t, out InposEcrState s)
        {
            lock (Lock)
            {
                s = _ecrState;
                return Check();
            }
        }

        public static InposExtError EcrSaleState(UInt32 t, out InposEcrState e, out InposEcrSaleState s)
        {
            lock (Lock)
            {
                e = _ecrState;
                s = _saleState;
                return Check();
            }
        }

        public static InposExtError SaleState(UInt32 t, out InposEcrSaleState s, ref InposEcrSaleTotals tot, ref InposSaleReceipt r)
        {
            lock (Lock)
            {
                s = _saleState;
                var err = Check();
                if (err != InposExtError.InposNoError)
                    return err;
                tot = Short(_sale);
                r = new InposSaleReceipt(_nextReceiptNo, _zNo);
                return err;
            }
        }

        public static InposExtError Login(UInt32 t)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrLogin);
                if (err != InposExtError.InposNoError)
                    return err;
                _cashierLoggedIn = true;
                _cashierName = "";
                SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
                return err;
            }
        }

        public static InposExtError Logout(UInt32 t)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrIdle, InposEcrState.InposEcrMainMenu);
                if (err != InposExtError.InposNoError)
                    return err;
                _cashierLoggedIn = false;
                _cashierName = "";
                SetState(InposEcrState.InposEcrLogin, InposEcrSaleState.InposSaleIdle);
                return err;
            }
        }

        public static InposExtError SetCashierName(UInt32 t, string name)
        {
            lock (Lock)
            {
                if (name == null)
                    return InposExtError.InposNullArgumentError;
                var err = Check();
                if (err == InposExtError.InposNoError)
                    _cashierName = name.Length > 26 ? name[..26] : name;
                return err;
            }
        }

        public static InposExtError StartSale(UInt32 t)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrIdle, InposEcrState.InposEcrMainMenu);
                if (err != InposExtError.InposNoError)
                    return err;
                _sale = new InposEcrSaleTotalsExt();
                ItemAmounts.Clear();
                ItemVats.Clear();
                _saleType = InposSaleType.SaleWithReceiptType;
                SetState(InposEcrState.InposEcrSale, InposEcrSaleState.InposSaleWaitingForInput);
                return err;
            }
        }

        public static InposExtError SetSaleType(UInt32 t, InposSaleType type)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                if (err != InposExtError.InposNoError)
                    return err;
                if (_sale.itemCount > 0)
                    return Fail(InposExtError.InposInvalidSaleStateError, InposExtErrorDetail.InposNoErrorDetail);
                if (!Enum.IsDefined(type))
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposNoErrorDetail);
                _saleType = type;
                SetState(type == InposSaleType.SaleWithInvoiceType ? InposEcrState.InposEcrSaleWithInvoice : InposEcrState.InposEcrSale, _saleState);
                return err;
            }
        }

        public static InposExtError AddSaleItem(UInt32 t, ref InposEcrSaleItem item, ref InposEcrSaleTotals tot)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                if (err == InposExtError.InposNoError)
                    err = AddItem(item);
                tot = Short(_sale);
                return err;
            }
        }

        public static InposExtError AddMultipleSaleItems(UInt32 t, ref InposEcrMultipleSaleItems items, ref InposEcrSaleTotals tot)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                int requested = items.count;
                items.count = 0;
                if (err == InposExtError.InposNoError && (items.items == null || requested > MaxItemsPerCall || requested > items.items.Length))
                    err = Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidItemCount);
                for (int i = 0; err == InposExtError.InposNoError && i < requested; i++)
                {
                    err = AddItem(items.items![i]);
                    if (err == InposExtError.InposNoError)
                        items.count++;
                }
                tot = Short(_sale);
                return err;
            }
        }

        public static InposExtError DeleteLastSaleItem(UInt32 t, ref InposEcrSaleTotals tot)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                if (err == InposExtError.InposNoError && (ItemAmounts.Count == 0 || Paid() > 0))
                    err = Fail(InposExtError.InposInvalidSaleStateError, InposExtErrorDetail.InposNoErrorDetail);
                if (err == InposExtError.InposNoError)
                {
                    var amount = ItemAmounts[^1];
                    ItemAmounts.RemoveAt(ItemAmounts.Count - 1);
                    _sale.totalVat -= ItemVats[^1];
                    ItemVats.RemoveAt(ItemVats.Count - 1);
                    _sale.totalAmount -= amount;
                    _sale.amountToPay = _sale.totalAmount;
                    _sale.itemCount--;
                    if (ItemAmounts.Count == 0)
                        SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
                }
                tot = Short(_sale);
                return err;
            }
        }

        public static InposExtError AddPayment(PaymentType type, UInt64 amount) => Pay(type, amount, 0, false);

        public static InposExtError AddPayment(PaymentType type, UInt64 amount, Acquirer acquirer) => Pay(type, amount, (UInt32)acquirer, false);

        public static InposExtError EndSale(PaymentType type)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale);
                if (err != InposExtError.InposNoError)
                    return err;
                return Pay(type, _sale.amountToPay, 0, true);
            }
        }

        public static InposExtError EndSaleWithInvoice(ref InposInvoiceData data)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSaleWithInvoice);
                if (err != InposExtError.InposNoError)
                    return err;
                if (data.customerNo == null || data.invoiceNo == null)
                    return InposExtError.InposNullArgumentError;
                int digits = data.noType == CustomerNoType.TaxNo ? 10 : 11;
                if (data.customerNo.Length != digits || !data.customerNo.All(char.IsDigit))
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidCustomerNo);
                if (data.invoiceNo.Length == 0 || data.invoiceNo.Length > 16)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidInvoiceNo);
                if (data.slipCount < 1 || data.slipCount > 2)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidSlipCount);
                if (_sale.itemCount == 0)
                    return Fail(InposExtError.InposInvalidSaleStateError, InposExtErrorDetail.InposNoErrorDetail);
                FinishSale();
                return err;
            }
        }

        public static InposExtError CancelSale(UInt32 t)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                if (err == InposExtError.InposNoError)
                    SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
                return err;
            }
        }

        public static InposExtError ReceiptData(UInt32 t, ref InposSaleReceipt r, ref InposEcrSaleTotalsExt tot)
        {
            lock (Lock)
            {
                var err = Check();
                if (err != InposExtError.InposNoError)
                    return err;
                var wanted = r;
                var receipt = wanted.receiptNo == 0 && wanted.zNo == 0
                    ? Receipts.LastOrDefault()
                    : Receipts.FirstOrDefault(x => x.Id.receiptNo == wanted.receiptNo && x.Id.zNo == wanted.zNo);
                if (receipt == null)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposReceiptNotFound);
                r = receipt.Id;
                tot = receipt.Totals;
                return err;
            }
        }

        public static InposExtError XReport()
        {
            lock (Lock)
            {
                return Check(InposEcrState.InposEcrIdle, InposEcrState.InposEcrMainMenu);
            }
        }

        public static InposExtError ZReport()
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrIdle, InposEcrState.InposEcrMainMenu, InposEcrState.InposEcrZReportRequired);
                if (err != InposExtError.InposNoError)
                    return err;
                _zNo++;
                _nextReceiptNo = 1;
                _lastZTime = Now();
                SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleIdle);
                return err;
            }
        }

        public static InposExtError SaleLimit(UInt32 t, ref UInt64 limit)
        {
            lock (Lock)
            {
                var err = Check();
                if (err == InposExtError.InposNoError)
                    limit = DeviceSaleLimit;
                return err;
            }
        }

        public static InposExtError LastZDateTime(UInt32 t, ref Int32 secs)
        {
            lock (Lock)
            {
                var err = Check();
                if (err == InposExtError.InposNoError)
                    secs = _lastZTime;
                return err;
            }
        }

        public static InposExtError EcrDateTime(UInt32 t, ref Int32 secs)
        {
            lock (Lock)
            {
                var err = Check();
                if (err == InposExtError.InposNoError)
                    secs = Now();
                return err;
            }
        }

        public static InposExtError BlockEcrKeys() => SetKeysBlocked(true);

        public static InposExtError UnblockEcrKeys() => SetKeysBlocked(false);

        private static InposExtError SetKeysBlocked(bool blocked)
        {
            lock (Lock)
            {
                var err = Check();
                if (err == InposExtError.InposNoError)
                    _keysBlocked = blocked;
                return err;
            }
        }

        private static InposExtError Pay(PaymentType type, UInt64 amount, UInt32 acquirer, bool endSale)
        {
            lock (Lock)
            {
                var err = Check(InposEcrState.InposEcrSale, InposEcrState.InposEcrSaleWithInvoice);
                if (err != InposExtError.InposNoError)
                    return err;
                if (_sale.itemCount == 0)
                    return Fail(InposExtError.InposInvalidSaleStateError, InposExtErrorDetail.InposNoErrorDetail);
                if (!Enum.IsDefined(type) || (amount == 0 && !endSale))
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidPaymentAmount);
                if (type == PaymentType.MealCardPayment && acquirer != 0 && acquirer <= 10000)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidAcquirer);

                if (type == PaymentType.CashPayment)
                    _sale.cashPaymentAmount += amount;
                else if (type == PaymentType.CreditCardPayment)
                    AddTo(ref _sale.creditCardPayment, acquirer, amount);
                else
                    AddTo(ref _sale.mealCardPayment, acquirer, amount);
                _sale.amountToPay = _sale.totalAmount > Paid() ? _sale.totalAmount - Paid() : 0;

                // The sale ends by itself once it is paid; an invoice sale ends with EndSaleWithInvoice.
                if (_sale.amountToPay == 0 && _ecrState == InposEcrState.InposEcrSale)
                    FinishSale();
                else
                    SetState(_ecrState, InposEcrSaleState.InposSaleWaitingForTransactionCompleted);
                return err;
            }
        }

        private static void AddTo(ref InposEcrPayment payment, UInt32 acquirer, UInt64 amount)
        {
            payment.acquirers ??= new InposEcrAcquirerAmount[MaxAcquirers];
            payment.totalAmount += amount;
            payment.totalCount++;
            int slot = Array.FindIndex(payment.acquirers, a => a.id == acquirer || (a.id == 0 && a.amount == 0));
            if (slot < 0)
                slot = MaxAcquirers - 1;
            payment.acquirers[slot].id = acquirer;
            payment.acquirers[slot].amount += amount;
        }

        private static UInt64 Paid() => _sale.cashPaymentAmount + _sale.creditCardPayment.totalAmount + _sale.mealCardPayment.totalAmount;

        private static InposExtError AddItem(InposEcrSaleItem item)
        {
            if (item.name == null)
                return InposExtError.InposNullArgumentError;
            if (item.section < 1 || item.section > SectionVatRates.Length)
                return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidItemSection);
            if (item.discountRate < -100 || item.discountRate > 100)
                return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidDiscountRate);
            if (Paid() > 0)
                return Fail(InposExtError.InposInvalidSaleStateError, InposExtErrorDetail.InposNoErrorDetail);

            if (item.unitPrice == 0)
            {
                // An adjustment of the receipt total.
                if (ItemAmounts.Count == 0)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidItemUnitPrice);
                var total = (long)_sale.totalAmount;
                long adjustment = item.discountRate != 0 ? total * item.discountRate / 100 : -(long)item.discountAmount;
                if (total + adjustment <= 0)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidDiscountRate);
                var vat = (UInt64)((long)_sale.totalVat * (total + adjustment) / total);
                ItemVats[^1] = ItemVats[^1] + vat - _sale.totalVat;
                _sale.totalVat = vat;
                _sale.totalAmount = (UInt64)(total + adjustment);
                ItemAmounts[^1] = (UInt64)((long)ItemAmounts[^1] + adjustment);
            }
            else
            {
                if (item.multiplier == 0)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidItemCount);
                long amount = (long)(item.unitPrice * item.multiplier / 1000);
                amount += item.discountRate != 0 ? amount * item.discountRate / 100 : -(long)item.discountAmount;
                if (amount <= 0)
                    return Fail(InposExtError.InposInvalidArgumentError, InposExtErrorDetail.InposInvalidItemUnitPrice);
                UInt64 rate = SectionVatRates[item.section - 1];
                _sale.totalAmount += (UInt64)amount;
                ItemVats.Add((UInt64)amount * rate / (10000 + rate));
                _sale.totalVat += ItemVats[^1];
                _sale.itemCount++;
                ItemAmounts.Add((UInt64)amount);
            }
            _sale.amountToPay = _sale.totalAmount;
            return InposExtError.InposNoError;
        }

        private static void FinishSale()
        {
            _eruNo++;
            Receipts.Add(new Receipt { Id = new InposSaleReceipt(_nextReceiptNo++, _zNo, _eruNo, (UInt32)Now()), Totals = _sale });
            SetState(InposEcrState.InposEcrMainMenu, InposEcrSaleState.InposSaleDataFinalized);
        }

        private static InposEcrSaleTotals Short(InposEcrSaleTotalsExt s) => new()
        {
            totalAmount = s.totalAmount,
            totalVat = s.totalVat,
            amountToPay = s.amountToPay,
            cashPaymentAmount = s.cashPaymentAmount,
            creditCardPaymentAmount = s.creditCardPayment.totalAmount,
            itemCount = s.itemCount
        };

        private static InposExtError Check(params InposEcrState[] allowed)
        {
            _lastDetail = InposExtErrorDetail.InposNoErrorDetail;
            if (_listener == null)
                return InposExtError.InposNotInitializedError;
            if (Environment.CurrentManagedThreadId != _ownerThread)
                return InposExtError.InposInvalidOperationError;
            if (allowed.Length > 0 && !allowed.Contains(_ecrState))
                return InposExtError.InposInvalidEcrStateError;
            return InposExtError.InposNoError;
        }

        private static InposExtError Fail(InposExtError error, InposExtErrorDetail detail)
        {
            _lastDetail = detail;
            return error;
        }

        private static void SetState(InposEcrState ecrState, InposEcrSaleState saleState)
        {
            _ecrState = ecrState;
            _saleState = saleState;
            var cb = _callback;
            if (cb != null)
                Notifications.Add(() => cb((Int32)ecrState, (Int32)saleState));
        }

        // State changes reach the callback in order, from the SDK's own thread.
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Notifications = StartNotifier();

        private static System.Collections.Concurrent.BlockingCollection<Action> StartNotifier()
        {
            var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            new Thread(() =>
            {
                foreach (var notify in queue.GetConsumingEnumerable())
                    notify();
            }) { IsBackground = true, Name = "InposExt callbacks" }.Start();
            return queue;
        }

        private static void CloseLink()
        {
            _listener?.Stop();
            _listener = null;
            _serialNo = null;
            _cashierName = "";
            if (_ecrState == InposEcrState.InposEcrSale || _ecrState == InposEcrState.InposEcrSaleWithInvoice)
                _ecrState = InposEcrState.InposEcrMainMenu;
        }

        private static Int32 Now() => (Int32)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
