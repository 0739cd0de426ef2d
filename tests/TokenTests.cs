/*
 * Integration tests that drive the api/token endpoints of an in-process LantanixBridge host and
 * check its JSON replies for the two token device types. The constructor selects a device index
 * through a native setting before each test. Each test connects if it needs to and then sells a
 * basket, either paid in one request or paid in separate payment calls, and reads back the kept
 * results. One test calls TokenPosManager straight from the host's services to check that a
 * pending sale is left alone. Dispose disconnects before the host is torn down.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests;

// api/token on the bridge, through TokenPosManager, POSCommunication and the IntegrationHubCpp stand-in.
public sealed class TokenTests : IDisposable
{
    /// <summary>
    /// Device indexes written to TOKEN_DEVICE_INDEX and also expected back from device-type and
    /// lastDeviceType.
    /// </summary>
    private const int X30TR = 0;
    private const int TR300 = 1;

    private readonly WebApplicationFactory<LantanixBridge.Program> _factory = new();
    private readonly HttpClient _client;

    public TokenTests()
    {
        _client = _factory.CreateClient();
        // The setting is set through a static call, so each test resets it to X30TR here, and
        // tests that need TR300 switch before they connect.
        UseDevice(X30TR);
    }

    public void Dispose()
    {
        Post("disconnect").Wait();
        _factory.Dispose();
    }

    private static void UseDevice(int index) => Http.SetNativeSetting("TOKEN_DEVICE_INDEX", index.ToString());

    private Task<JObject> Post(string path, object? body = null) => _client.PostJson("api/token/" + path, body);

    private Task<JObject> Get(string path) => _client.GetJson("api/token/" + path);

    /// <summary>
    /// Su is 500 × 2 (quantity 2000 means two units) = 1000, and Cay is 1250 × 1. The basket is
    /// worth 2250, the amount a full payment has to cover.
    /// </summary>
    private static object Basket(string basketId, params object[] payments) => new
    {
        basketID = basketId,
        items = new[]
        {
            new { name = "Su", price = 500, quantity = 2000, sectionNo = 1, taxPercent = 2000 },
            new { name = "Cay", price = 1250, quantity = 1000, sectionNo = 2, taxPercent = 1000 }
        },
        paymentItems = payments
    };

    /// <summary>
    /// Type 1 is the cash payment, and the amount is given in the same units as the item prices.
    /// </summary>
    private static object Cash(int amount) => new { type = 1, amount, description = "NAKIT" };

    [Fact]
    public async Task ConnectReportsTheDeviceAndItsFiscalInfo()
    {
        var connected = await Post("connect");
        Assert.True((bool)connected["success"]!);
        // The device id here is the one the emulated device reports on connect.
        Assert.Equal("AT0000468783", (string?)connected["deviceId"]);

        var status = await Get("status");
        Assert.True((bool)status["isConnected"]!);
        Assert.True((bool)status["isInitialized"]!);

        var info = (await Get("fiscal-info"))["fiscalInfo"]!;
        // The device reports eight sections, and the one at index 1 carries taxPercent 1000.
        Assert.Equal(8, (int)info["sectionCount"]!);
        Assert.Equal(1000, (int)info["sections"]![1]!["taxPercent"]!);

        Assert.Equal(X30TR, (int)(await Get("device-type"))["deviceType"]!);
        Assert.Equal(X30TR, (int)(await Get("status"))["lastDeviceType"]!);
    }

    [Fact]
    public async Task BasketWithItsPaymentIsSoldAndKept()
    {
        await Post("connect");
        var sale = await Post("basket", Basket("B-100", Cash(2250)));
        Assert.True((bool)sale["success"]!);
        Assert.Equal(0, (int)sale["result"]!["status"]!);
        Assert.True((int)sale["result"]!["receiptNo"]! > 0);

        var byId = (await Get("sale/B-100"))["result"]!;
        Assert.Equal((int)sale["result"]!["receiptNo"]!, (int)byId["receiptNo"]!);
        Assert.Equal(2250, (int)byId["paymentItems"]![0]!["amount"]!);
        Assert.Equal("B-100", (string?)(await Get("sale/last"))["result"]!["basketID"]);
        // Asking for a basket id that has no sale gives an error text and no result.
        Assert.Equal("No result for this basket yet", (string?)(await Get("sale/B-999"))["error"]);
    }

    [Fact]
    public async Task BasketIdIsGeneratedWhenNotSent()
    {
        await Post("connect");
        // No basketID is sent. The reply must carry a generated GUID and repeat it inside the sale
        // result.
        var sale = await Post("basket", new { items = new[] { new { name = "Su", price = 500, quantity = 1000, sectionNo = 1 } }, paymentItems = new[] { Cash(500) } });
        var basketId = (string?)sale["basketID"];
        Assert.True(Guid.TryParse(basketId, out _));
        Assert.Equal(basketId, (string?)sale["result"]!["basketID"]);
    }

    [Fact]
    public async Task AskingForTheLastSaleLeavesTheWaitingSaleAlone()
    {
        await Post("connect");
        var manager = _factory.Services.GetRequiredService<TokenPosService.TokenPosManager>();
        // The sale is started without awaiting it. The last-sale result is then asked for while
        // this sale is still waiting. The sale must still finish within 5 s and carry its own
        // basket id.
        var sale = manager.SendBasketAsync(JsonConvert.SerializeObject(Basket("B-102", Cash(2250))));
        manager.GetLastSaleResult();
        Assert.Same(sale, await Task.WhenAny(sale, Task.Delay(5000)));
        Assert.Equal("B-102", (await sale).result!.BasketID);
    }

    [Fact]
    public async Task UncoveredBasketFailsWithoutWaiting()
    {
        await Post("connect");
        // A cash payment of 2000 is less than the 2250 total, so the sale result has a non-zero
        // status and a "do not cover" message.
        var sale = await Post("basket", Basket("B-101", Cash(2000)));
        Assert.NotEqual(0, (int)sale["result"]!["status"]!);
        Assert.Contains("do not cover", (string?)sale["result"]!["message"]);
    }

    [Fact]
    public async Task SplitPaymentOn300TRCompletesWithTheLastPayment()
    {
        UseDevice(TR300);
        await Post("connect");
        // On TR300 the basket is sent without payments. Each payment then follows in its own call,
        // and isLastPayment marks the final one.
        var ack = await Post("basket/split", Basket("B-200"));
        Assert.True((bool)ack["success"]!);
        Assert.Equal(0, (int)ack["ack"]!["status"]!);

        var first = await Post("payment", new { payment = Cash(1000), isLastPayment = false });
        Assert.Equal(0, (int)first["ack"]!["status"]!);
        // Payment type 3 adds 1250 to the earlier 1000 for the full 2250. The acknowledgement
        // lists both payment items.
        var last = await Post("payment", new { payment = new { type = 3, amount = 1250, description = "KREDI KARTI" }, isLastPayment = true });
        Assert.Equal(0, (int)last["ack"]!["status"]!);
        Assert.Equal(2, (int)last["ack"]!["paymentItems"]!.Count());
        Assert.Equal("B-200", (string?)(await Get("sale/last"))["result"]!["basketID"]);
    }

    [Fact]
    public async Task VoidWorksOn300TROnly()
    {
        await Post("connect");
        // Void is refused on the default X30TR.
        Assert.Equal("Void is supported on 300TR only", (string?)(await Post("sale/void"))["error"]);

        UseDevice(TR300);
        await Post("basket/split", Basket("B-300"));
        Assert.True((bool)(await Post("sale/void"))["success"]!);
        // The void result is read after a short delay. A status of -1 is expected for the voided
        // basket.
        await Task.Delay(200);
        Assert.Equal(-1, (int)(await Get("sale/B-300"))["result"]!["status"]!);
    }

    [Fact]
    public async Task LinkIsDroppedRestartedAndMadeAgain()
    {
        // Reconnect needs a communication object that only connect creates.
        Assert.Equal("Communication not initialized. Call Connect first.", (string?)(await Post("reconnect"))["error"]);
        await Post("connect");
        Assert.True((bool)(await Post("reconnect"))["success"]!);

        Assert.True((bool)(await Post("disconnect"))["success"]!);
        var status = await Get("status");
        Assert.False((bool)status["isConnected"]!);
        // Disconnect clears both the connected and the initialized flags.
        Assert.False((bool)status["isInitialized"]!);

        // A fresh communication object: the device answers on it again.
        Assert.True((bool)(await Post("connect"))["success"]!);
        Assert.Equal(0, (int)(await Post("basket", Basket("B-400", Cash(2250))))["result"]!["status"]!);
    }

    [Fact]
    public async Task OnlyTheDesktopClientsOriginIsServed()
    {
        // The foreign origin is refused with 403. isInitialized staying false shows that the
        // connect never ran.
        var foreign = await _client.PostFrom("http://example.com", "api/token/connect");
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, foreign.StatusCode);
        Assert.False((bool)(await Get("status"))["isInitialized"]!);

        var desktop = await _client.PostFrom("file://", "api/token/connect");
        Assert.Equal("file://", desktop.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task BasketBeforeConnectIsRefused()
    {
        // Without a connect, the basket is refused before any device call.
        var sale = await Post("basket", Basket("B-500", Cash(2250)));
        Assert.False((bool)sale["success"]!);
        Assert.Equal("No device connected", (string?)sale["error"]);
    }
}
