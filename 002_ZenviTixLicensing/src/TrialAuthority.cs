namespace ZenviTix.Licensing;

public static class TrialAuthority
{
    /// <summary>A device key is the 256-bit hash the shell makes of the Windows device identity: 64 hex digits.</summary>
    public static bool IsDeviceKeyValid(string? deviceKey) => deviceKey is { Length: 64 } && !deviceKey.AsSpan().ContainsAnyExcept("0123456789abcdefABCDEF");
}
