/*
 * Checks the engine's account call: a fresh data folder reports an inactive account stamped with
 * the current time and rejects empty or made-up codes, while a saved state whose last-seen time
 * lies ahead of the system clock is reported as a clock check instead of active.
 */
namespace SaveMyVideo.Tests;

public class AccountTests
{
    [Fact]
    public async Task AccountIsInactiveAndPromoCodesAreRefused()
    {
        using var harness = new Harness();
        var account = (await harness.Engine.Call("account"))!;
        Assert.Equal("INACTIVE", (string)account["status"]!);
        // issued must fall within a minute either side of now, in Unix seconds.
        Assert.InRange((long)account["issued"]!, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);

        var empty = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("activate", new { code = "" }));
        Assert.Contains("Enter", empty.Message);
        var madeUp = await Assert.ThrowsAsync<IOException>(() => harness.Engine.Call("activate", new { code = "SMV-1234-ABCD" }));
        Assert.Contains("not valid", madeUp.Message);
    }

    [Fact]
    public async Task ClockTurnedBackReadsAsClockCheckRatherThanActive()
    {
        var data = Directory.CreateTempSubdirectory("savemyvideo-state-").FullName;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Written before the harness starts so the engine reads it: expiry two hours ahead would
        // alone read as active, but seen lies one hour in the future, as if the clock had been
        // moved back.
        File.WriteAllText(Path.Combine(data, "state.json"), $"{{\"expires\":{now + 7200},\"origin\":\"test\",\"seen\":{now + 3600},\"invoices\":[]}}");
        using var harness = new Harness(new { dataFolder = data });

        Assert.Equal("CLOCK_CHECK", (string)(await harness.Engine.Call("account"))!["status"]!);
        Directory.Delete(data, true);
    }
}
