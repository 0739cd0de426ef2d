/*
 * Integration tests that drive the api/inpos endpoints of an in-process InposService host over
 * HTTP and check the JSON each call returns. Each test builds its own host and client, brings the
 * ECR to the state it needs through the helpers, and then walks one flow: connecting, cashier
 * login, a sale from its first item to its payment or cancel, reports, the origin check or error
 * replies. Dispose cancels any open sale and disconnects before the host is torn down. Payment
 * types are sent as the plain integers declared at the top.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// api/inpos on InposService, through InposManager and the InposExt stand-in.
public sealed class InposTests : IDisposable
{
    /// <summary>
    /// Payment type codes sent in the paymentType field; sale/end and sale/payment take them as
    /// plain integers.
    /// </summary>
    private const int CreditCard = 0;
    private const int Cash = 1;
    private const int MealCard = 2;

    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own host and client.
    /// </summary>
    private readonly WebApplicationFactory<InposService.Program> _factory = new();
    private readonly HttpClient _client;

    public InposTests()
    {
        _client = _factory.CreateClient();
    }

    public void Dispose()
    {
        // Dispose is synchronous, so the posts are blocked on with Wait. Their replies are not
        // checked, so cancelling when no sale is open does not fail the test. The sale is
        // cancelled before the link is dropped.
        Post("sale/cancel").Wait();
        Post("disconnect").Wait();
        _factory.Dispose();
    }

    private Task<JObject> Post(string path, object? body = null) => _client.PostJson("api/inpos/" + path, body);

    private Task<JObject> Get(string path) => _client.GetJson("api/inpos/" + path);

    /// <summary>
    /// The default serial number is the one the tests later expect back in deviceInfo and
    /// device/status.
    /// </summary>
    private Task<JObject> Connect(string serialNo = "JH0000012345") => Post("connect", new { serialNo, ipAddress = "127.0.0.1", port = 47001 });

    // Connected, with the cashier logged in: the ECR in its main menu.
    private async Task ConnectToMainMenu()
    {
        await Connect();
        // After a connect the ECR may be in either the login state or the main menu, as the
        // connect test allows both, so the cashier logs in only when the login state is reported.
        if ((string?)(await Get("ecr-state"))["state"]!["ecrStateName"] == "InposEcrLogin")
        {
            await Post("cashier/login");
        }
    }

    private async Task StartSaleWith(uint unitPrice)
    {
        // Leaves an open sale holding one item at section 1. The tests that use it then end, pay
        // or cancel that sale.
        await ConnectToMainMenu();
        await Post("sale/start");
        await Post("sale/item", new { unitPrice, name = "Kahve", section = 1 });
    }

    [Fact]
    public async Task ConnectGivesDeviceInfoAndState()
    {
        Assert.Equal("healthy", (string?)(await Get("health"))["status"]);
        var connected = await Connect();
        Assert.True((bool)connected["success"]!);
        Assert.Equal("JH0000012345", (string?)connected["deviceInfo"]!["serialNo"]);
        Assert.True((ulong)connected["deviceInfo"]!["saleLimit"]! > 0);

        var status = await Get("device/status");
        Assert.True((bool)status["connected"]!);
        Assert.Equal("JH0000012345", (string?)status["serialNo"]);
        // Either state is accepted because it depends on whether the cashier was still logged in
        // on the device.
        Assert.Contains((string?)status["ecrStateName"], new[] { "InposEcrLogin", "InposEcrMainMenu" });

        Assert.True((long)(await Get("device/info"))["deviceInfo"]!["ecrDateTime"]! > 0);
        Assert.True((bool)(await Get("ecr-state"))["success"]!);

        Assert.True((bool)(await Post("disconnect"))["success"]!);
        Assert.False((bool)(await Get("device/status"))["connected"]!);
    }

    [Fact]
    public async Task FailedConnectIsKeptAsTheLinkError()
    {
        var failed = await Connect("short");
        Assert.False((bool)failed["success"]!);
        // "short" is too short to be a serial number. The failed connect must leave the link down
        // and report the same error text later as lastLinkError.
        Assert.Equal("InposInvalidArgumentError (InposInvalidEcrSerialNoLength)", (string?)failed["error"]);
        var status = await Get("device/status");
        Assert.False((bool)status["connected"]!);
        Assert.Equal((string?)failed["error"], (string?)status["lastLinkError"]);
    }

    [Fact]
    public async Task CashierLogsInIsNamedAndLogsOut()
    {
        await ConnectToMainMenu();
        Assert.True((bool)(await Post("cashier/name", new { name = "Ayse Yilmaz" }))["success"]!);
        Assert.True((bool)(await Post("cashier/logout"))["success"]!);
        Assert.Equal("InposEcrLogin", (string?)(await Get("ecr-state"))["state"]!["ecrStateName"]);
        Assert.True((bool)(await Post("cashier/login"))["success"]!);
        // The ECR pushes its state: the cached one follows.
        for (int i = 0; i < 50 && (string?)(await Get("device/status"))["ecrStateName"] != "InposEcrMainMenu"; i++)
        {
            await Task.Delay(20);
        }
        Assert.Equal("InposEcrMainMenu", (string?)(await Get("device/status"))["ecrStateName"]);
    }

    [Fact]
    public async Task SaleTotalsFollowTheItemsAndPaymentsEndIt()
    {
        await ConnectToMainMenu();
        Assert.True((bool)(await Post("sale/start"))["success"]!);
        Assert.True((bool)(await Post("sale/type", new { saleType = 0 }))["success"]!);
        // A multiplier of 2000 means two units: 1250 × 2 = 2500.
        var item = await Post("sale/item", new { unitPrice = 1250, name = "Ekmek", multiplier = 2000, section = 3 });
        Assert.Equal(2500UL, (ulong)item["totals"]!["totalAmount"]!);
        // 24 is 2500 × 1/101 = 24.75 with the fraction dropped.
        Assert.Equal(24UL, (ulong)item["totals"]!["totalVat"]!); // 1 % included

        // Su adds 500. Cay is 1000 × 3 = 3000 with 10 % taken off, giving 2700. The total is 2500
        // + 500 + 2700 = 5700.
        var items = await Post("sale/items", new { items = new object[] { new { unitPrice = 500, name = "Su", section = 1 }, new { unitPrice = 1000, name = "Cay", multiplier = 3000, section = 2, discountRate = -10 } } });
        Assert.Equal(5700UL, (ulong)items["totals"]!["totalAmount"]!);
        Assert.Equal(3U, (uint)items["totals"]!["itemCount"]!);
        // Only the last item added, Cay, is removed, so 5700 − 2700 = 3000 is left to pay.
        var deleted = await Post("sale/item/delete-last");
        Assert.Equal(3000UL, (ulong)deleted["totals"]!["totalAmount"]!);
        // These numbers fit section 1 at 20 % (500 × 20/120 ≈ 83) and section 2 at 10 % (2700 ×
        // 10/110 ≈ 245).
        Assert.Equal(107UL, (ulong)deleted["totals"]!["totalVat"]!); // 24 + 83: only Cay's 245 goes
        Assert.Equal(3000UL, (ulong)(await Get("sale/totals"))["totals"]!["amountToPay"]!);

        // A part payment of 1000 out of 3000 keeps the sale open and waiting for the rest.
        var partial = await Post("sale/payment", new { paymentType = Cash, amount = 1000 });
        Assert.Equal("InposSaleWaitingForTransactionCompleted", (string?)partial["state"]!["saleStateName"]);
        // The meal-card payment of 2000 covers what is left, and the sale is finalized. The
        // acquirer id is checked again on the kept receipt.
        var paid = await Post("sale/payment", new { paymentType = MealCard, amount = 2000, acquirer = 10001 });
        Assert.Equal("InposSaleDataFinalized", (string?)paid["state"]!["saleStateName"]);

        var last = await Get("sale/last-receipt");
        Assert.Equal(1000UL, (ulong)last["totals"]!["cashPaymentAmount"]!);
        Assert.Equal(10001U, (uint)last["totals"]!["mealCardPayment"]!["acquirers"]![0]!["id"]!);
        // Reading the same receipt back by its receipt and Z numbers must give the same totals and
        // eruNo as the last-receipt call.
        var byNumber = await Get($"sale/receipt?receiptNo={last["data"]!["receiptNo"]}&zNo={last["data"]!["zNo"]}");
        Assert.Equal(3000UL, (ulong)byNumber["totals"]!["totalAmount"]!);
        Assert.Equal((uint)last["data"]!["eruNo"]!, (uint)byNumber["data"]!["eruNo"]!);
    }

    [Fact]
    public async Task SaleEndsWithAPaymentTypeOrAnInvoiceOrIsCancelled()
    {
        await StartSaleWith(4000);
        // sale/end takes no amount. The whole 4000 is booked to the given payment type, and the
        // ECR returns to its main menu.
        var ended = await Post("sale/end", new { paymentType = CreditCard });
        Assert.Equal("InposEcrMainMenu", (string?)ended["state"]!["ecrStateName"]);
        Assert.Equal(4000UL, (ulong)(await Get("sale/last-receipt"))["totals"]!["creditCardPaymentAmount"]!);

        await Post("sale/start");
        // Sale type 1 is used for the sale that ends in an invoice. The invoice reply's receiptNo
        // must match the last receipt.
        await Post("sale/type", new { saleType = 1 });
        await Post("sale/item", new { unitPrice = 10000, name = "Hizmet", section = 1 });
        var invoice = await Post("sale/end-invoice", new { invoiceType = 0, noType = 1, customerNo = "1234567890", invoiceNo = "A000123" });
        Assert.True((bool)invoice["success"]!);
        Assert.Equal((uint)invoice["data"]!["receiptNo"]!, (uint)(await Get("sale/last-receipt"))["data"]!["receiptNo"]!);

        await StartSaleWith(4000);
        Assert.True((bool)(await Post("sale/cancel"))["success"]!);
        Assert.Equal("InposSaleIdle", (string?)(await Get("ecr-state"))["state"]!["saleStateName"]);
        // A second cancel fails because no sale is open any more.
        Assert.False((bool)(await Post("sale/cancel"))["success"]!);
    }

    [Fact]
    public async Task KeysAreBlockedAndZReportStartsANewDay()
    {
        await ConnectToMainMenu();
        Assert.True((bool)(await Post("keys/block"))["success"]!);
        Assert.True((bool)(await Post("keys/unblock"))["success"]!);
        Assert.True((bool)(await Post("report/x"))["success"]!);

        await Post("sale/start");
        await Post("sale/item", new { unitPrice = 100, name = "Sakiz", section = 1 });
        // A sale is closed before the Z report so that a receipt exists whose zNo can be compared
        // afterwards.
        await Post("sale/end", new { paymentType = Cash });
        var before = (await Get("sale/last-receipt"))["data"]!;
        Assert.True((bool)(await Post("report/z"))["success"]!);
        Assert.True((long)(await Get("device/info"))["deviceInfo"]!["lastZDateTime"]! > 0);

        await Post("sale/start");
        await Post("sale/item", new { unitPrice = 100, name = "Sakiz", section = 1 });
        await Post("sale/end", new { paymentType = Cash });
        var after = (await Get("sale/last-receipt"))["data"]!;
        // After the Z report the Z number goes up by one and receipt numbering starts again at 1.
        Assert.Equal((uint)before["zNo"]! + 1, (uint)after["zNo"]!);
        Assert.Equal(1U, (uint)after["receiptNo"]!);
    }

    [Fact]
    public async Task ItemListsLongerThanOneSdkCallAreAddedWhole()
    {
        await ConnectToMainMenu();
        await Post("sale/start");
        // Twelve items at 100 × i, so the total is 100 × (1 + … + 12) = 7800. Per the test name,
        // this list is longer than one SDK call takes.
        var items = Enumerable.Range(1, 12).Select(i => new { unitPrice = 100 * i, name = "Urun" + i, section = 1 }).ToArray();
        var added = await Post("sale/items", new { items });
        Assert.Equal(12U, (uint)added["totals"]!["itemCount"]!);
        Assert.Equal(7800UL, (ulong)added["totals"]!["totalAmount"]!);
    }

    [Fact]
    public async Task OnlyTheDesktopClientsOriginIsServed()
    {
        await ConnectToMainMenu();
        // A request from a foreign origin is refused with 403. The ECR staying in its main menu
        // shows that no sale was started.
        var foreign = await _client.PostFrom("http://example.com", "api/inpos/sale/start");
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, foreign.StatusCode);
        Assert.Equal("InposEcrMainMenu", (string?)(await Get("ecr-state"))["state"]!["ecrStateName"]);

        var desktop = await _client.PostFrom("file://", "api/inpos/sale/start");
        Assert.Equal("file://", desktop.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task SdkErrorsAreAnsweredWithTheirDetail()
    {
        // With no connect yet, the SDK error is reported with its detail in brackets.
        Assert.Equal("InposNotInitializedError (InposNoErrorDetail)", (string?)(await Post("sale/start"))["error"]);

        await ConnectToMainMenu();
        await Post("sale/start");
        // Section 9 is refused as invalid, and success is false.
        var item = await Post("sale/item", new { unitPrice = 100, name = "X", section = 9 });
        Assert.False((bool)item["success"]!);
        Assert.Equal("InposInvalidArgumentError (InposInvalidItemSection)", (string?)item["error"]);
    }
}
