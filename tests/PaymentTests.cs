/*
 * Drives the engine's billing calls against a local TRON API stub run under Node: each test
 * instance starts the stub, points a harness at it, and feeds it confirmed transfers by rewriting
 * the JSON file whose path the stub received at start. The tests cover matching a payment by its
 * exact amount, unlocking a paid file export, cancelling and listing invoices, confirmation by the
 * background poll with a notice, and the error when the network cannot be reached.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace SaveMyVideo.Tests;

public class PaymentTests : IDisposable
{
    const string Wallet = "TSellerWalletForTheTests000000000";
    readonly Process tron;
    readonly Harness harness;
    readonly JsonArray transfers = new();
    /// <summary>
    /// A fresh GUID name per instance; xUnit builds a new class instance for each test, so tests
    /// never share transfers.
    /// </summary>
    readonly string transfersFile = Path.Combine(Path.GetTempPath(), $"tron-{Guid.NewGuid()}.json");

    public PaymentTests()
    {
        tron = Process.Start(new ProcessStartInfo("node") { ArgumentList = { Path.Combine(Harness.Stubs, "tron.mjs"), transfersFile }, RedirectStandardOutput = true, RedirectStandardInput = true })!;
        // The stub's first line of output is read as its port, blocking until the stub has written
        // it.
        string port = tron.StandardOutput.ReadLine()!;
        // A one-second poll keeps the background check well inside the notice test's 15 second
        // wait.
        harness = new Harness(new { tronApi = $"http://127.0.0.1:{port}", wallet = Wallet, pollSeconds = 1 });
    }

    /// <summary>A confirmed USDT transfer to the seller's wallet, as the TRON network lists it.</summary>
    void Pay(long amount, string tx)
    {
        transfers.Add(new JsonObject
        {
            ["transaction_id"] = tx, ["block_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["from"] = "TBuyer", ["to"] = Wallet,
            ["type"] = "Transfer", ["value"] = amount.ToString(), ["token_info"] = new JsonObject { ["address"] = "TR7NHqjeKQxGTCi8q8ZY4pL8otSzgjLj6t", ["decimals"] = 6 }
        });
        // The whole list is rewritten each time, so earlier transfers stay listed next to the new
        // one.
        File.WriteAllText(transfersFile, transfers.ToJsonString());
    }

    /// <summary>
    /// An empty txId asks for verification without naming a transaction, as most tests do.
    /// </summary>
    Task<JsonNode?> Verify(JsonNode invoice, string txId = "") => harness.Engine.Call("verify", new { invoiceId = (string)invoice["id"]!, txId });

    [Fact]
    public async Task ProIsPaidByTheExactAmountAndActivatesTheAccount()
    {
        var invoice = (await harness.Engine.Call("buy", new { resultId = (string?)null, kind = "pro", confirmBilling = true }))!;
        Assert.Equal("Awaiting Confirmation", (string)invoice["status"]!);
        Assert.Equal(Wallet, (string)invoice["wallet"]!);
        long amount = (long)invoice["amount"]!;
        // The amount lies just above 100000000 and never equals it; invoices of the same kind
        // differ in amount, as the cancel test asserts, so the amount alone can pick out the
        // payment.
        Assert.InRange(amount, 100000001, 100009999);

        Assert.Equal("Awaiting Confirmation", (string)(await Verify(invoice))!["status"]!);
        // A transfer one unit over the invoice amount must leave it awaiting.
        Pay(amount + 1, "other-amount");
        Assert.Equal("Awaiting Confirmation", (string)(await Verify(invoice))!["status"]!);
        Pay(amount, "exact-amount");
        var paid = (await Verify(invoice))!;
        Assert.Equal("Payment Confirmed", (string)paid["status"]!);
        Assert.Equal("exact-amount", (string)paid["tx"]!);

        var account = (await harness.Engine.Call("account"))!;
        Assert.Equal("ACTIVE", (string)account["status"]!);
        // Expiry is checked as issued plus 720 hours (2592000 seconds), allowing 60 seconds either
        // way.
        Assert.Equal((long)account["issued"]! + 720 * 3600, (long)account["expires"]!, 60.0);
    }

    [Fact]
    public async Task FileIsExportedOnlyOnceItsInvoiceIsPaid()
    {
        string photo = harness.Ffmpeg("photo.png", "-f", "lavfi", "-i", "testsrc2=size=64x48", "-frames:v", "1");
        var result = (await harness.Engine.Call("photo", new { path = photo, mode = "repair", scale = 2, marks = Array.Empty<object>(), options = new { automatic = true } }))!;
        string id = (string)result["id"]!, output = harness.PathOf("photo-recovered.png");

        // Until its invoice is paid the result is not authorised, and export is refused even with
        // overwrite confirmed.
        Assert.False((bool)(await harness.Engine.Call("get", new { resultId = id }))!["authorized"]!);
        var refused = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("export", new { resultId = id, output, confirmOverwrite = true }));
        Assert.Contains("Pay for this file", refused.Message);

        var invoice = (await harness.Engine.Call("buy", new { resultId = id, kind = "file", confirmBilling = true }))!;
        Assert.Equal("photo.png", (string)invoice["name"]!);
        Assert.Equal(id, (string)invoice["result"]!);
        Pay((long)invoice["amount"]!, "file-payment");
        Assert.Equal("Payment Confirmed", (string)(await Verify(invoice, "file-payment"))!["status"]!);
        Assert.True((bool)(await harness.Engine.Call("get", new { resultId = id }))!["authorized"]!);

        // Exporting over the source photo is refused even with overwrite confirmed.
        var original = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("export", new { resultId = id, output = photo, confirmOverwrite = true }));
        Assert.Contains("new filename", original.Message);
        var saved = (await harness.Engine.Call("export", new { resultId = id, output, confirmOverwrite = true }))!;
        Assert.Contains(output, (string)saved["saved"]!);
        // The exported bytes must equal the result's after file exactly.
        Assert.Equal(File.ReadAllBytes((string)result["after"]!), File.ReadAllBytes(output));
        // Without confirmation, the output that the previous export just created is refused.
        var exists = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("export", new { resultId = id, output, confirmOverwrite = false }));
        Assert.Contains("already exists", exists.Message);
    }

    [Fact]
    public async Task CancelledInvoicesStayListedNewestFirst()
    {
        var first = (await harness.Engine.Call("buy", new { resultId = (string?)null, kind = "pro", confirmBilling = true }))!;
        // Waits just over a second so the two invoices are created in different whole seconds
        // before newest-first order is checked.
        await Task.Delay(1100);
        var second = (await harness.Engine.Call("buy", new { resultId = (string?)null, kind = "pro", confirmBilling = true }))!;
        Assert.NotEqual((long)first["amount"]!, (long)second["amount"]!);

        var cancelled = (await harness.Engine.Call("cancelInvoice", new { invoiceId = (string)first["id"]! }))!;
        Assert.Equal("Cancelled", (string)cancelled["status"]!);
        // Cancelling the same invoice a second time must fail.
        await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("cancelInvoice", new { invoiceId = (string)first["id"]! }));

        var orders = (await harness.Engine.Call("orders"))!.AsArray();
        Assert.Equal([(string)second["id"]!, (string)first["id"]!], orders.Select(order => (string)order!["id"]!));
        Assert.Equal("Cancelled", (string)orders[1]!["status"]!);
    }

    [Fact]
    public async Task AwaitingInvoiceIsConfirmedByThePollWithANotice()
    {
        var confirmed = new TaskCompletionSource<JsonNode>();
        // Subscribed before buying so no notice is missed; TrySetResult lets repeated notices pass
        // without throwing.
        harness.Engine.Notice += notice => { if (notice?["invoice"] is { } snapshot) confirmed.TrySetResult(snapshot); };
        var invoice = (await harness.Engine.Call("buy", new { resultId = (string?)null, kind = "pro", confirmBilling = true }))!;
        // No verify call follows: only the engine's own poll can confirm this payment, and
        // WaitAsync fails the test after 15 seconds.
        Pay((long)invoice["amount"]!, "polled");

        var snapshot = await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal((string)invoice["id"]!, (string)snapshot["id"]!);
        Assert.Equal("Payment Confirmed", (string)snapshot["status"]!);
    }

    [Fact]
    public async Task VerifyFailsWithTheReasonWhenTheNetworkIsUnreachable()
    {
        // A separate harness aimed at loopback port 9, where this test starts no stub, so the
        // network request cannot succeed.
        using var offline = new Harness(new { tronApi = "http://127.0.0.1:9", wallet = Wallet });
        var invoice = (await offline.Engine.Call("buy", new { resultId = (string?)null, kind = "pro", confirmBilling = true }))!;

        var error = await Assert.ThrowsAsync<IOException>(() => offline.Engine.Call("verify", new { invoiceId = (string)invoice["id"]!, txId = "" }));
        Assert.Contains("TRON network could not be checked", error.Message);
    }

    public void Dispose()
    {
        // The harness goes first, then the stub process, and the transfers file last.
        harness.Dispose();
        tron.Kill();
        tron.Dispose();
        File.Delete(transfersFile);
    }
}
