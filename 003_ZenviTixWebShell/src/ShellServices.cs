using System.Windows;
using Microsoft.Win32;

namespace ZenviTix.WebShell;

/// <summary>Keeps the details of a storage failure for support, and gives the user a short reference to quote.</summary>
public static class StorageDiagnostics
{
    public static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppPaths.ProfileFolder, "logs", "storage.log");

    // Messages can carry addresses, paths or keys, so only exception types, codes and stack frames are written.
    public static string Record(Exception exception)
    {
        var reference = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        try
        {
            var lines = new List<string> { $"{DateTimeOffset.UtcNow:O} {reference}" };
            for (var e = exception; e is not null; e = e.InnerException)
                lines.Add($"  {e.GetType().FullName} 0x{e.HResult:X8}\n{e.StackTrace}");
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllLines(LogFile, lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return reference;
    }
}

/// <summary>The terms are accepted once; the acceptance is kept under the data folder.</summary>
public static class TermsAcceptance
{
    const string Terms = "InboxCabin shows your webmail providers' own websites. Your mail stays with your providers; saved passwords and settings are encrypted on this computer for your Windows account. Backups and transfer codes are encrypted before they leave it. Use InboxCabin only with mailboxes you are allowed to use.";

    public static bool EnsureAccepted(string dataRoot)
    {
        var record = Path.Combine(dataRoot, "terms-accepted.v1");
        if (File.Exists(record)) return true;
        if (MessageBox.Show(Terms + "\n\nDo you accept these terms?", "InboxCabin terms", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return false;
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(record, DateTimeOffset.UtcNow.ToString("O"));
        return true;
    }

    public static void ShowAgreement(Window owner) => MessageBox.Show(owner, Terms, "InboxCabin terms", MessageBoxButton.OK, MessageBoxImage.Information);
}

/// <summary>Start with Windows, through the current user's Run key.</summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "InboxCabin";

    public static bool Enabled
    {
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(Name) is string; }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
        else key.DeleteValue(Name, false);
    }
}

public static class UnreadCounts
{
    /// <summary>The rail badge: the count the webmail reported, shortened to 99+.</summary>
    public static string Badge(string count) => int.TryParse(count, out var n) && n > 99 ? "99+" : count;
}
