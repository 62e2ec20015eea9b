using System.Security.Cryptography;
using System.Text;

namespace ZenviTix.Infrastructure;

/// <summary>The per-user key-to-bytes store under <c>&lt;root&gt;/settings</c>: one file a key, protected by
/// Windows DPAPI for the current user (bound to the key, not the folder, so a copied store still reads).</summary>
public sealed class ProtectedStore
{
    readonly string directory;

    public ProtectedStore(string directory) => this.directory = directory;

    string PathOf(string key) => Path.Combine(directory, Uri.EscapeDataString(key) + ".bin");

    public byte[]? Read(string key)
    {
        var path = PathOf(key);
        if (!File.Exists(path)) return null;
        var sealedBytes = File.ReadAllBytes(path);
        return ProtectedData.Unprotect(sealedBytes, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser);
    }

    // Written beside the old value and moved over it, so a reader sees the old or the new value, never half.
    public void Write(string key, byte[] value)
    {
        Directory.CreateDirectory(directory);
        var path = PathOf(key);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(ProtectedData.Protect(value, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser));
                output.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    public void Delete(string key) => File.Delete(PathOf(key));
}
