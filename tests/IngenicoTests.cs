/*
 * Drives the bridge's Ingenico HTTP API in-process, through helpers that POST or GET JSON under
 * api/ingenico and parse each reply. Most tests need a fixed order of calls: create the interface,
 * pair, start a transaction, then add items, payments or documents. Failures such as a refused
 * item or a missing interface come back as an error field in a successful reply, because PostJson
 * and GetStringAsync throw on a non-success status. Two tests start a second WebApplicationFactory
 * with the same interface id, to check what a fresh host finds already set on the device.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// api/ingenico on the bridge, through IngenicoManager and the GMPSmartDLL stand-in.
public sealed class IngenicoTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own host and client.
    /// </summary>
    private readonly WebApplicationFactory<LantanixBridge.Program> _factory = new();
    private readonly HttpClient _client;
    /// <summary>
    /// Eight hex characters of a new GUID, for example "ECR-3f9a1c2b", give each test its own
    /// interface id.
    /// </summary>
    private readonly string _interfaceId = "ECR-" + Guid.NewGuid().ToString("N")[..8];

    public IngenicoTests()
    {
        _client = _factory.CreateClient();
    }

    public void Dispose()
    {
        // Dispose is synchronous, so it blocks on the cleanup call. It has to run before the
        // factory is disposed, because it goes through that factory's client.
        Post("cleanup").Wait();
        _factory.Dispose();
    }

    /// <summary>
    /// The path is relative to the factory client's base address. A null body is sent as an empty
    /// JSON object.
    /// </summary>
    private Task<JObject> Post(string path, object? body = null) => _client.PostJson("api/ingenico/" + path, body);

    private Task<JObject> Get(string path) => _client.GetJson("api/ingenico/" + path);

    /// <summary>
    /// Only this call sends the TCP settings. The reuse and restart checks send the interface id
    /// alone.
    /// </summary>
    private Task<JObject> CreateInterface() => Post("interface/create", new { interfaceId = _interfaceId, config = new { isTcpConnection = true, ipAddress = "127.0.0.1", port = 7500 } });

    /// <summary>
    /// The procOrderNumber "0042" comes back as result.orderNumber once pairing succeeds.
    /// </summary>
    private Task<JObject> Pair() => Post("pairing/start", new { pairingData = new { procOrderNumber = "0042", ecrSerialNumber = "JI20000123" } });

    /// <summary>
    /// The transaction is started with ticketType 1 only after the interface exists and pairing has
    /// been done.
    /// </summary>
    private async Task<JObject> StartPairedTransaction()
    {
        await CreateInterface();
        await Pair();
        return await Post("transaction/start", new { ticketType = 1 });
    }

    private Task<JObject> AddItem(string name, decimal quantity, decimal price, decimal vatRate)
    {
        return Post("item/add", new { item = new { name, quantity, price, vatRate } });
    }

    private Task<JObject> Pay(string type, decimal amount) => Post("payment/process", new { payment = new { type, amount } });

    [Fact]
    public async Task InterfaceIsCreatedReusedTestedAndCleanedUp()
    {
        // Health is checked before any interface exists, so it does not depend on one.
        Assert.Equal("healthy", (string?)(await Get("health"))["status"]);
        var created = await CreateInterface();
        var reused = await Post("interface/create", new { interfaceId = _interfaceId });
        Assert.True((bool)created["success"]!);
        // A second create with the same id and no config returns the handle of the existing
        // interface.
        Assert.Equal((uint)created["interfaceHandle"]!, (uint)reused["interfaceHandle"]!);

        var echo = await Get("connection/test");
        Assert.True((bool)echo["success"]!);
        Assert.True((bool)echo["hasPaper"]!);
        Assert.True((bool)(await Get("printer/status"))["hasPaper"]!);

        Assert.True((bool)(await Post("cleanup"))["success"]!);
        // After cleanup the connection test still answers with a successful status and puts the
        // error in the body.
        Assert.Equal("Interface not created", (string?)(await Get("connection/test"))["error"]);
    }

    [Fact]
    public async Task PrinterWithoutPaperIsReported()
    {
        await CreateInterface();
        // The setting goes into the process environment through setenv with overwrite on. The
        // finally block puts it back to "0" so later tests see paper again.
        Http.SetNativeSetting("GMP_PAPER_OUT", "1");
        try
        {
            Assert.False((bool)(await Get("printer/status"))["hasPaper"]!);
            Assert.False((bool)(await Get("connection/test"))["hasPaper"]!);
        }
        finally
        {
            Http.SetNativeSetting("GMP_PAPER_OUT", "0");
        }
    }

    [Fact]
    public async Task TransactionNeedsPairingThenPairsByItself()
    {
        await CreateInterface();
        Assert.False((bool)(await Get("pairing/status"))["isPaired"]!);
        // With no body, transaction/start sends {} and is refused while the interface is unpaired.
        Assert.Equal("Pairing required. Please pair the device first.", (string?)(await Post("transaction/start"))["error"]);

        var paired = await Pair();
        Assert.True((bool)paired["success"]!);
        Assert.Equal("0042", (string?)paired["result"]!["orderNumber"]);
        Assert.True((bool)(await Get("pairing/status"))["isPaired"]!);

        // A new link to the ECR is unpaired: the pairing data given before pairs it again.
        await Post("cleanup");
        await CreateInterface();
        Assert.False((bool)(await Get("pairing/status"))["isPaired"]!);
        // No pairing call is made after the new create, yet the start succeeds and the status
        // turns to paired.
        Assert.True((bool)(await Post("transaction/start"))["success"]!);
        Assert.True((bool)(await Get("pairing/status"))["isPaired"]!);
    }

    [Fact]
    public async Task SaleIsPaidClosedAndBecomesTheLastTransaction()
    {
        Assert.True((bool)(await StartPairedTransaction())["success"]!);
        var first = await AddItem("Ekmek", 2, 12.5m, 1);
        // Amounts are in hundredths: 2 × 12.50 = 25.00, so the total is 2500.
        Assert.Equal(2500, (int)first["ticket"]!["TotalReceiptAmount"]!);

        var batch = await Post("items/add-batch", new { items = new[] { new { name = "Su", quantity = 1m, price = 5m, vatRate = 20m }, new { name = "Cay", quantity = 3m, price = 10m, vatRate = 10m } } });
        Assert.Equal(2, (int)batch["itemsAdded"]!);

        var ticket = (await Get("ticket/current"))["ticket"]!;
        // 25.00 + 1 × 5 + 3 × 10 = 60.00, so the total is 6000.
        Assert.Equal(6000, (int)ticket["TotalReceiptAmount"]!);
        // The department of each item comes from the device's VAT map: 1 % -> 2, 20 % -> 0, 10 % -> 1.
        Assert.Equal(new[] { 2, 0, 1 }, ticket["SaleInfo"]!.Select(i => (int)i["deptIndex"]!).ToArray());

        Assert.True((bool)(await Pay("cash", 20))["success"]!);
        var card = await Pay("card", 40);
        // 20 cash + 40 card = 60.00 paid, which matches the receipt amount. The card payment is
        // reported as typeOfPayment 4.
        Assert.Equal(6000, (int)card["ticket"]!["TotalReceiptPayment"]!);
        Assert.Equal(4, (int)card["payment"]!["typeOfPayment"]!);

        Assert.True((bool)(await Post("transaction/close"))["success"]!);
        var last = (await Get("transaction/last"))["lastTransInfo"]!;
        Assert.Equal("completed", (string?)last["status"]);
        // FNo 1 is the first receipt closed by this flow.
        Assert.Equal(1, (int)last["FNo"]!);
        Assert.Equal(6000, (int)last["TotalReceiptPayment"]!);
    }

    [Fact]
    public async Task ItemsAndPaymentsAreChangedInsideTheSale()
    {
        await StartPairedTransaction();
        await AddItem("Ekmek", 2, 12.5m, 20);
        await AddItem("Su", 3, 5, 20);

        var discounted = await Post("item/discount", new { itemIndex = 0, amount = 5m, text = "INDIRIM" });
        // 2 × 12.50 + 3 × 5 = 40.00. The 5.00 discount on item 0 leaves 3500.
        Assert.Equal(3500, (int)discounted["ticket"]!["TotalReceiptAmount"]!);
        var partly = await Post("item/void", new { index = 1, quantity = 1m });
        // Voiding one of the three waters at 5.00 takes the total from 35.00 to 30.00.
        Assert.Equal(3000, (int)partly["ticket"]!["TotalReceiptAmount"]!);

        await Pay("cash", 10);
        var paymentVoided = await Post("payment/void", new { paymentIndex = 0 });
        // Voiding payment index 0 leaves the ticket with no payments.
        Assert.Equal(0, (int)paymentVoided["ticket"]!["numberOfPaymentsInThis"]!);

        // Payments standing on the ticket are voided before VoidAll and Close.
        await Pay("cash", 10);
        await Pay("card", 5);
        Assert.True((bool)(await Post("transaction/void"))["success"]!);
        var last = (await Get("transaction/last"))["lastTransInfo"]!;
        Assert.Equal("voided", (string?)last["status"]);
        // The final record shows the sale as voided and no payments remaining on it.
        Assert.Equal(0, (int)last["numberOfPaymentsInThis"]!);
    }

    [Fact]
    public async Task TransactionLeftOpenOnTheDeviceIsVoidedBeforeANewOne()
    {
        var first = await StartPairedTransaction();
        await AddItem("Su", 1, 5, 20);

        // A restarted bridge does not know the open transaction; the device still has it.
        using var restarted = new WebApplicationFactory<LantanixBridge.Program>();
        var client = restarted.CreateClient();
        // The restarted host receives only the interface id, with no config and no pairing call of
        // its own.
        await client.PostJson("api/ingenico/interface/create", new { interfaceId = _interfaceId });
        var second = await client.PostJson("api/ingenico/transaction/start", new { ticketType = 1 });
        Assert.True((bool)second["success"]!);
        // The second start gives a different handle, and the earlier transaction shows up as
        // voided in transaction/last.
        Assert.NotEqual((string?)first["transactionHandle"], (string?)second["transactionHandle"]);
        Assert.Equal("voided", (string?)(await client.GetJson("api/ingenico/transaction/last"))["lastTransInfo"]!["status"]);
    }

    [Fact]
    public async Task RecoverCompletesPaidTransactionsAndReportsTheOthers()
    {
        await CreateInterface();
        await Pair();
        // Before any transaction is started, recover reports "none".
        Assert.Equal("none", (string?)(await Post("transaction/recover"))["trxStatus"]);

        await Post("transaction/start");
        await AddItem("Su", 1, 5, 20);
        // A ticket that has items but no payment is reported as still active.
        Assert.Equal("active", (string?)(await Post("transaction/recover"))["trxStatus"]);

        await Pay("cash", 5);
        var recovered = await Post("transaction/recover");
        // A cash payment of 5.00 equals the total, so recover finishes the sale and returns it as
        // completed_paid, with cash as typeOfPayment 1.
        Assert.Equal("completed_paid", (string?)recovered["trxStatus"]);
        Assert.Equal(1, (int)recovered["lastPayment"]!["typeOfPayment"]!);
        // The first recover closed the sale, so a second call only sees it as completed.
        Assert.Equal("completed", (string?)(await Post("transaction/recover"))["trxStatus"]);

        // The EX12 log is plain text, not JSON. It must hold the recover event written above
        // before it is cleared.
        var log = await _client.GetStringAsync("api/ingenico/ex12-log");
        Assert.Contains("RecoverTransaction: payment present", log);
        var cleared = await _client.DeleteAsync("api/ingenico/ex12-log");
        Assert.True((int)JObject.Parse(await cleared.Content.ReadAsStringAsync())["cleared"]! > 0);
        // Once cleared, the log begins with a placeholder line instead of events.
        Assert.StartsWith("(no EX12 events", await _client.GetStringAsync("api/ingenico/ex12-log"));
    }

    [Fact]
    public async Task DocumentsAreSetOnTheTicket()
    {
        await StartPairedTransaction();
        await AddItem("Hizmet", 1, 100, 20);
        // A 10-digit vkNo together with a date is accepted, and the invoice number is set on the
        // ticket.
        Assert.Equal("A123", (string?)(await Post("invoice/set", new { invoice = new { invoiceNo = "A123", invoiceDate = "20261210", vkNo = "1234567890" } }))["ticket"]!["invoice"]!["invoiceNo"]);
        // A 5-digit vkNo with no date is refused, reported in the body as success false.
        Assert.False((bool)(await Post("invoice/set", new { invoice = new { invoiceNo = "A124", vkNo = "12345" } }))["success"]!);
        Assert.Equal("ACME", (string?)(await Post("invoice/online/set", new { onlineInvoice = new { customerName = "ACME", vkn = "1234567890" } }))["ticket"]!["onlineInvoice"]!["customerName"]);
        Assert.Equal("DE", (string?)(await Post("tax-free/set", new { taxFree = new { buyerName = "Hans", buyerSurname = "Muller", identificationNo = "C01X00T47", country = "DE" } }))["ticket"]!["taxFree"]!["country"]);

        // Each document line adds to the ticket: 100 + 10 + 20 % VAT, + 50 advance, + 25 non-taxable.
        var slip = await Post("gider-pusulasi", new { data = new { amount = 10m, kdvPercent = 20, kdvDahil = false, nevi = "Hurda", adet = 1 } });
        // kdvDahil false adds 20 % on top of 10, giving 12. So 100 + 12 = 112.00, or 11200.
        Assert.Equal(11200, (int)slip["ticket"]!["TotalReceiptAmount"]!);
        var avans = await Post("customer-avans", new { data = new { amount = 50m, customerName = "Ali Veli", tckn = "12345678901" } });
        Assert.Equal("Ali Veli", (string?)avans["ticket"]!["customerAvans"]!["customerName"]);
        var matrahsiz = await Post("matrahsiz", new { data = new { amount = 25m, subtypeOfTaxException = 2 } });
        // 112 + 50 advance + 25 = 187.00, or 18700.
        Assert.Equal(18700, (int)matrahsiz["ticket"]!["TotalReceiptAmount"]!);
    }

    [Fact]
    public async Task VatTableAndDepartmentsAreRead()
    {
        await CreateInterface();
        var kdv = await Get("kdv-info");
        // Rates are in hundredths of a percent: 2000 is 20 %, 1000 is 10 %, 100 is 1 %.
        Assert.Equal(new[] { 2000, 1000, 100, 0 }, kdv["kdvInfo"]!["kdvRates"]!.Take(4).Select(r => (int)r).ToArray());

        var depts = await Get("departments");
        // Department 1 uses tax index 1, the 10 % rate in the table read above.
        Assert.Equal(12, (int)depts["numberOfDepartmentsReceived"]!);
        Assert.Equal(1, (int)depts["departments"]!["departments"]![1]!["u8TaxIndex"]!);

        var mapping = (await Post("kdv-mapping/refresh"))["mapping"]!;
        // The mapping is keyed by VAT percent as a string, and each value is a department index.
        Assert.Equal(0, (int)mapping["20"]!);
        Assert.Equal(1, (int)mapping["10"]!);
        Assert.Equal(2, (int)mapping["1"]!);
        Assert.Equal(3, (int)mapping["0"]!);
    }

    [Fact]
    public async Task MealCardIsEnabledOnTheVat10Departments()
    {
        await CreateInterface();
        Assert.False((bool)(await Get("meal-card/status"))["mealCardEnabled"]!);
        var enabled = await Post("meal-card/enable");
        Assert.True((bool)enabled["enabled"]!);
        var depts = (await Get("departments"))["departments"]!["departments"]!;
        // After enabling, only department 1 has bLuchVoucher set, and that is the 10 % department.
        Assert.Equal(new[] { 1 }, depts.Where(d => (int)d["bLuchVoucher"]! == 1).Select(d => (int)d["deptIndex"]!).ToArray());

        // Pairing switches it on in the background too.
        using var other = new WebApplicationFactory<LantanixBridge.Program>();
        var client = other.CreateClient();
        await client.PostJson("api/ingenico/interface/create", new { interfaceId = _interfaceId });
        await client.PostJson("api/ingenico/pairing/start", new { pairingData = new { procOrderNumber = "0043" } });
        // The check polls up to 50 times with 100 ms waits, about 5 seconds, for the background
        // enable that follows pairing. The assertion below runs however the loop ended.
        for (int i = 0; i < 50 && !(bool)(await client.GetJson("api/ingenico/meal-card/status"))["mealCardEnabled"]!; i++)
        {
            await Task.Delay(100);
        }
        Assert.True((bool)(await client.GetJson("api/ingenico/meal-card/status"))["mealCardEnabled"]!);
    }

    [Fact]
    public async Task ItemWithoutTransactionIsRefused()
    {
        await CreateInterface();
        var result = await AddItem("Su", 1, 5, 20);
        Assert.False((bool)result["success"]!);
        // Adding an item before transaction/start is refused, and the reason is given in the error
        // field.
        Assert.Equal("No active transaction", (string?)result["error"]);
    }
}
