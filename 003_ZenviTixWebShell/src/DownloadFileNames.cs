/*
 * Chooses a full path in the download folder that no existing file, directory or pending download
 * uses. It tries "name.ext", then "name (1).ext", up to "name (9999).ext".
 */
namespace ZenviTix.WebShell;

/// <summary>
/// Picks a free name for a suggested download, also skipping names of downloads still pending.
/// </summary>
public static class DownloadFileNames
{
    public static string Available(string folder, string suggested, ISet<string> pending)
    {
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            throw new IOException("Download folder is unavailable.");
        // Only the final name segment of the suggestion is kept, so directory parts cannot steer
        // the path.
        var name = Path.GetFileName(suggested);
        if (string.IsNullOrWhiteSpace(name)) name = "download";
        var baseName = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 0; n < 10_000; n++)
        {
            var candidate = Path.GetFullPath(Path.Combine(folder, n == 0 ? name : $"{baseName} ({n}){extension}"));
            // Pending entries must be full paths in GetFullPath form to match.
            if (!File.Exists(candidate) && !Directory.Exists(candidate) && !pending.Contains(candidate))
            {
            	return candidate;
            }
        }
        throw new IOException("Too many files with this name. Choose another download folder.");
    }
}
