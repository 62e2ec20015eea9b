namespace ZenviTix.WebShell;

public static class SignInPolicy
{
    /// <summary>Two addresses name the same mailbox: trimmed, case-insensitive, never for a blank one.</summary>
    public static bool SameEmail(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>A login may be saved or filled only on the sign-in origin of the mailbox's own provider.</summary>
public static class LoginPolicy
{
    public static bool IsAllowed(WebAccount account, string origin)
    {
        try { return ProviderDirectory.LoginFor(account) == origin; }
        catch (InvalidDataException) { return false; }
    }

    // Without an account only the fixed providers are known; Other needs its saved sign-in origin.
    public static bool IsAllowed(string provider, string origin) => provider != "Other" &&
        IsAllowed(new WebAccount(Guid.Empty, provider, provider, null, null, null, null, null, null, null, null, null, null, null), origin);
}
