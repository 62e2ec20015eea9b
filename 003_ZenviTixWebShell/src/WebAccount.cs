namespace ZenviTix.WebShell;

/// <summary>One mailbox on the rail. Provider is Google, MicrosoftWork, MicrosoftPersonal, Yahoo or Other;
/// Email stays null until the signed-in address is identified. Saved as JSON in the catalog.</summary>
public sealed record WebAccount(
    Guid Id,
    string Name,
    string Provider,
    string? Email,
    string? CustomName,
    string? IconFile,
    bool? SavePasswords,
    string? ProviderIconFile,
    string? ProviderIconEmail,
    DateTimeOffset? ProviderIconUpdatedAt,
    int? PlaceholderColor,
    string? WebmailUrl,
    string? LoginOrigin,
    string? RouteId);

/// <summary>A login the user saved for a mailbox; Origin is the scheme and host of its sign-in page.</summary>
public sealed record SavedLogin(string Origin, string Username, string Password)
{
    public override string ToString() => "[Saved login: redacted]";
}

/// <summary>The shell's appearance and behaviour settings, saved as <c>preferences.v1</c> and in backups.</summary>
public sealed record ShellPreferences
{
    public string? DownloadFolder { get; init; }
    public int IconSize { get; init; } = 56;
    public int SidebarWidth { get; init; } = 72;
    public string ThemeId { get; init; } = "original";
    public string? SidebarColor { get; init; } = "#123E64";
    public bool Thin { get; init; }
    public bool ThinLowerBar { get; init; }
    public bool ShowAccent { get; init; } = true;
    public bool SavePasswords { get; init; } = true;
}
