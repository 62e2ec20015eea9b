using System.Security.Cryptography;
using ZenviTix.WebShell;

namespace ZenviTix.Tests;

public class TransferTests
{
    static TransferDescriptor Transfer(string status, string? key = null) =>
        new("t-1", Guid.NewGuid().ToString(), "source", "destination", key, true, 0, "ABCD2345", status);

    [Fact]
    public void SetupSealedForAReceiverOpensOnlyWithItsKey()
    {
        using var receiver = new TransferKeys();
        using var other = new TransferKeys();
        var transfer = Transfer("ready", receiver.PublicKey);
        var sealedSetup = TransferKeys.Seal(transfer, "setup"u8.ToArray());
        Assert.Equal("setup"u8.ToArray(), receiver.Open(transfer, sealedSetup));
        Assert.ThrowsAny<CryptographicException>(() => other.Open(transfer, sealedSetup));
        Assert.ThrowsAny<CryptographicException>(() => other.Open(transfer with { DestinationKey = other.PublicKey }, sealedSetup));
        Assert.ThrowsAny<CryptographicException>(() => receiver.Open(transfer with { Id = "t-2" }, sealedSetup));
    }

    [Fact]
    public async Task PollingWaitsForTheTargetStatus()
    {
        var answers = new Queue<string>(["requested", "paired", "ready"]);
        var seen = new List<string>();
        var done = await TransferPolling.WaitAsync(Transfer("requested"), ["requested", "paired"], "ready",
            () => Task.FromResult(Transfer(answers.Dequeue())), CancellationToken.None, seen.Add);
        Assert.Equal("ready", done.Status);
        Assert.Equal(["requested", "paired", "ready"], seen);
    }

    [Fact]
    public async Task PollingFailsOnAnUnexpectedStatusAndStopsOnCancel()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => TransferPolling.WaitAsync(Transfer("paired"), ["paired"], "ready",
            () => Task.FromResult(Transfer("replaced")), CancellationToken.None));
        using var stop = new CancellationTokenSource();
        var polls = 0;
        var waiting = TransferPolling.WaitAsync(Transfer("paired"), ["paired"], "ready",
            () => { polls++; return Task.FromResult(Transfer("paired")); }, stop.Token);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        Assert.Equal(0, polls);
    }

    [Fact]
    public void CodesOfTheWrongLengthOrAlphabetAreRefused()
    {
        Assert.True(TransferFeatures.IsCode(TransferFeatures.NormalizeCode("abcd-2345")));
        Assert.False(TransferFeatures.IsCode(TransferFeatures.NormalizeCode("ABCD-2340")));
        Assert.False(TransferFeatures.IsCode(TransferFeatures.NormalizeCode("ABCD-OI23")));
        Assert.False(TransferFeatures.IsCode(TransferFeatures.NormalizeCode("ABCD-234")));
    }
}
