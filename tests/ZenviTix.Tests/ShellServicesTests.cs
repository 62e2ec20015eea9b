using ZenviTix.WebShell;

namespace ZenviTix.Tests;

public class ShellServicesTests
{
    [Fact]
    public void StorageFailureIsLoggedUnderAReferenceWithoutItsMessage()
    {
        Exception failure;
        try { throw new IOException("cannot write C:\\Users\\ann\\secret-ann@gmail.com", new UnauthorizedAccessException("token abc123")); }
        catch (Exception e) { failure = e; }
        var reference = StorageDiagnostics.Record(failure);
        Assert.Matches("^[0-9A-F]{8}$", reference);
        var log = File.ReadAllText(StorageDiagnostics.LogFile);
        var entry = log[log.LastIndexOf(reference, StringComparison.Ordinal)..];
        Assert.Contains("System.IO.IOException", entry);
        Assert.Contains("System.UnauthorizedAccessException", entry);
        Assert.DoesNotContain("ann@gmail.com", entry);
        Assert.DoesNotContain("abc123", entry);
    }

    [Fact]
    public void UnreadBadgeIsCappedAt99()
    {
        Assert.Equal("7", UnreadCounts.Badge("7"));
        Assert.Equal("99", UnreadCounts.Badge("99"));
        Assert.Equal("99+", UnreadCounts.Badge("1204"));
    }
}
