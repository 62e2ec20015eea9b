/*
 * Works out where the shell keeps its files on Windows. Per-user data and downloads come from
 * shell32 known-folder IDs, and other roots under local application data are listed in a fixed
 * order. A temp folder serves previews, and a fixed root gets a BrowserData subfolder.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ZenviTix.WebShell;

public static class AppPaths
{
    public const string ProfileFolder = "InboxCabin";
    /// <summary>
    /// The "Local\\" prefix places the named object in the current session's namespace.
    /// </summary>
    public const string InstanceMutex = "Local\\ZenviTix.Web.v1";

    /// <summary>
    /// Each read calls shell32 again and appends the profile and WebShell subfolders, so nothing is
    /// cached.
    /// </summary>
    public static string UserData => Path.Combine(KnownFolderFrom("A520A1A4-1780-4FF6-BD18-167343C5AF16"),
        ProfileFolder, "WebShell");

    public static string Downloads => KnownFolderFrom("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Paths are yielded lazily, so each one is built only when the caller iterates.
    /// </summary>
    public static IEnumerable<string> LegacyRoots()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "ZenviTix", "WebShell");
        yield return Path.Combine(local, "Packages", "OpenAI.Codex_2p2nqsd0c76g0", "LocalCache", "Local",
            "ZenviTix", "WebShell");
    }

    public static string PreviewData =>
        Path.Combine(Path.GetTempPath(), "ZenviTix-tests", "manual-preview");

    public static string BrowserData(string root) => Path.Combine(root, "BrowserData");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    private static string KnownFolderFrom(string id)
    {
        var guid = new Guid(id);
        // A failing HRESULT becomes an exception. On success, the text is copied before the buffer
        // the shell allocated is freed.
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref guid, 0, nint.Zero, out var pointer));
        try { return Marshal.PtrToStringUni(pointer)!; }
        finally { Marshal.FreeCoTaskMem(pointer); }
    }
}
