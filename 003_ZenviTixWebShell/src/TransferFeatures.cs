using System.Reflection;

namespace ZenviTix.WebShell;

public static class TransferFeatures
{
    public static bool Enabled =>
        typeof(WebShellWindow).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>()
            .Any(a => a.Key == "TransferBackupPreview" && a.Value == "true");

    /// <summary>A transfer code is eight characters of an alphabet without I, O, 0 and 1.</summary>
    public static bool IsCode(string code) => code.Length == 8 && code.All(c => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Contains(c));

    public static string NormalizeCode(string value) =>
        new(value.Where(c => !char.IsWhiteSpace(c) && c != '-').Select(char.ToUpperInvariant).ToArray());
}
