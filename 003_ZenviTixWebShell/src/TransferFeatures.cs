using System.Reflection;

namespace ZenviTix.WebShell;

public static class TransferFeatures
{
    public static bool Enabled =>
        typeof(WebShellWindow).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "TransferBackupPreview" && a.Value == "true");

    public static string NormalizeCode(string value) =>
        new(value.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());
}
