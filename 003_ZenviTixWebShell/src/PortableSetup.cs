/*
 * Builds, checks and restores a portable setup: a versioned list of mailboxes with optional
 * profile images and saved logins, plus appearance preferences. Capture gathers accounts, icon
 * files and protected-store logins, while Serialize and Read convert to and from JSON bytes under
 * the shared payload ceiling, each running Validate. Import stages a new catalog, images and store
 * entries, and records a rollback journal in the protected store before touching anything else.
 * Recover replays that journal to restore earlier store values and delete staged images, and
 * Import calls it first so an interrupted earlier import is undone before a new one starts.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;
using ZenviTix.Infrastructure;

namespace ZenviTix.WebShell;

public sealed record PortableSetup(
    int Version,
    List<PortableMailbox> Mailboxes,
    ShellPreferences Preferences
)
{
    /// <summary>
    /// Replaces the generated record text with a fixed string, so formatting a setup does not print
    /// the mailbox list, which can hold saved passwords.
    /// </summary>
    public override string ToString() => "[Portable setup: private]";
}

/// <summary>
/// Added counts incoming mailboxes that matched no local account, and Existing counts those that
/// replaced one.
/// </summary>
public sealed record PortableImportResult(int Added, int Existing);

public static class PortableSetupStore
{
    /// <summary>
    /// Protected-store key for the rollback journal; while it exists, an import has not committed.
    /// </summary>
    private const string JournalKey = "portable-import-rollback.v1";

    /// <summary>
    /// The size is checked before parsing, and the strict Json options refuse unknown members and
    /// deep nesting; a JSON null literal also ends up as InvalidDataException.
    /// </summary>
    public static PortableSetup Read(byte[] plain)
    {
        if (plain.Length > OfflineBackupCrypto.MaxPayload)
            throw new InvalidDataException("Backup is too large.");
        var setup = JsonSerializer.Deserialize<PortableSetup>(plain, Json)
            ?? throw new InvalidDataException("Invalid backup.");
        Validate(setup);
        return setup;
    }

    public static byte[] Serialize(PortableSetup setup)
    {
        Validate(setup);
        // Null members are omitted, so absent logins and images are left out; Read accepts missing
        // members, so such output parses back.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(setup, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
        if (bytes.Length > OfflineBackupCrypto.MaxPayload)
            throw new InvalidDataException("Backup is too large.");
        return bytes;
    }

    // Exporting a local login is plaintext, so it must be explicit and the
    // caller must delete the bytes after writing the encrypted backup.
    public static PortableSetup Capture(
        IEnumerable<WebAccount> accounts,
        ShellPreferences preferences,
        ProtectedStore store,
        string root,
        bool includeLogins)
    {
        var list = new List<PortableMailbox>();
        foreach (var account in accounts)
        {
            byte[]? image = null;
            // Preserve a profile image only when it is a local avatar or a
            // provider image that belongs to this mailbox's address.
            var file = account.IconFile
                ?? (account.ProviderIconEmail == account.Email
                    ? account.ProviderIconFile
                    : null);
            // Only a bare file name is used, so a stored value with directory parts cannot reach
            // outside root/Icons; such values just lose the image.
            if (file is not null && Path.GetFileName(file) == file)
            {
                var path = Path.Combine(root, "Icons", file);
                if (File.Exists(path))
                {
                    // An oversized icon aborts the whole capture instead of silently dropping the
                    // picture.
                    if (new FileInfo(path).Length > 8388608)
                        throw new InvalidDataException("A profile image is too large.");
                    image = NormalizeImage(File.ReadAllBytes(path));
                }
            }
            SavedLogin? login = null;
            if (includeLogins)
            {
                // Login keys are "manual-login:" plus the id in hyphen-free hex, the same form
                // Import writes; the raw JSON bytes are zeroed once parsed.
                var bytes = store.Read("manual-login:" + account.Id.ToString("N"));
                if (bytes is not null)
                    try { login = JsonSerializer.Deserialize<SavedLogin>(bytes); }
                    finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            list.Add(new PortableMailbox(account.Id, account.Provider, account.Name, account.Email,
                account.CustomName, account.SavePasswords, account.PlaceholderColor, image, login,
                account.WebmailUrl, account.LoginOrigin, account.RouteId));
        }
        // DownloadFolder is cleared because Validate rejects any setup that carries one.
        var setup = new PortableSetup(
            // Version 1 is enough to restore ordinary mailbox families.
            // Newer providers deliberately carry version 2 metadata.
            list.Any(a => a.Provider == "Other" || a.Provider == "Yahoo") ? 2 : 1,
            list,
            preferences with { DownloadFolder = null });
        Validate(setup);
        return setup;
    }

    /// <summary>
    /// Throws InvalidDataException at the first failed rule; the structural checks come first so
    /// the later loops can dereference every mailbox, and duplicate Ids are refused because login
    /// keys are built from the Id.
    /// </summary>
    public static void Validate(PortableSetup setup)
    {
        if (setup.Version is not (1 or 2) || setup.Mailboxes is null || setup.Mailboxes.Count > 100
            || setup.Preferences is null || setup.Mailboxes.Any(a => a is null) || setup.Mailboxes.Select(a => a.Id).Distinct().Count() != setup.Mailboxes.Count)
            throw new InvalidDataException("Unsupported backup.");
        // Imports must not carry a device path or an invalid appearance value
        // from another computer into this one.
        if (setup.Preferences.DownloadFolder is not null || setup.Preferences.IconSize is < 44 or > 90
            || setup.Preferences.SidebarWidth is < 72 or > 164
            || !AppearanceThemes.All.Any(t => t.Id == setup.Preferences.ThemeId)
            || !System.Text.RegularExpressions.Regex.IsMatch(setup.Preferences.SidebarColor ?? "", "^#[0-9a-fA-F]{6}$"))
            throw new InvalidDataException("Invalid appearance settings.");
        // Running total of image bytes; each image may reach 524288 bytes, so 32 of them total
        // exactly 16777216 and pass, while 33 total 17301504 and fail.
        var imageBytes = 0L;
        foreach (var a in setup.Mailboxes)
        {
            // A version 1 file did not know Yahoo or Other. Accepting it as a
            // fallback would conceal the incompatibility until runtime.
            if (setup.Version == 1 && a.Provider is "Yahoo" or "Other")
                throw new InvalidDataException("New providers require backup version 2.");
            if (a.Id == Guid.Empty || !BrowserPolicy.IsProvider(a.Provider) || string.IsNullOrWhiteSpace(a.Name)
                || a.Name.Length > 200 || a.CustomName?.Length > 200 || a.Email?.Length > 254
                || a.PlaceholderColor is < 0 or > 4)
                throw new InvalidDataException("Invalid mailbox.");
            // The address must come back unchanged, apart from letter case, from
            // AccountIdentity.EmailFromLabel.
            if (a.Email is not null && AccountIdentity.EmailFromLabel(a.Email) != a.Email.ToLowerInvariant())
                throw new InvalidDataException("Invalid email label.");
            // A throwaway WebAccount carrying only id, name, provider and webmail fields lets the
            // same ProviderDirectory rule judge the imported address.
            if (!ProviderDirectory.ValidAccount(
                new WebAccount(a.Id, a.Name, a.Provider, null, null, null, null, null, null, null, null,
                    a.WebmailUrl, a.LoginOrigin, a.RouteId)))
                throw new InvalidDataException("Invalid webmail address.");
            // Validate ownership without creating or caching provider data.
            if (a.Login is not null && (!LoginPolicy.IsAllowed(
                    new WebAccount(a.Id, a.Name, a.Provider, null, null, null, null, null, null, null, null,
                        a.WebmailUrl, a.LoginOrigin, a.RouteId),
                    a.Login.Origin)
                || string.IsNullOrWhiteSpace(a.Login.Username) || a.Login.Username.Length > 254
                || string.IsNullOrEmpty(a.Login.Password) || a.Login.Password.Length > 4096))
                throw new InvalidDataException("Invalid saved login.");
            if (a.Image is not null)
            {
                if (a.Image.Length > 524288)
                    throw new InvalidDataException("Profile image is too large.");
                // Called only for its exceptions; the result is discarded, so an image that cannot
                // be decoded or re-encoded within limits fails validation.
                NormalizeImage(a.Image);
                imageBytes += a.Image.Length;
            }
        }
        if (imageBytes > 16777216)
            throw new InvalidDataException("Images are too large.");
    }

    /// <summary>
    /// Checks a leading byte header, then reads the frame count and dimensions, then fully decodes
    /// at 512 pixels wide and re-encodes as PNG; with only the width set, a 2000×1000 image becomes
    /// 512×256.
    /// </summary>
    public static byte[] NormalizeImage(byte[] bytes)
    {
        if (bytes.Length is < 8 or > 8388608)
            throw new InvalidDataException("Invalid image size.");
        // Recognize only the bounded formats imported by ZenviTix.  Legacy
        // BMP remains accepted and is normalized to a trusted PNG below.
        var signature = bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpeg = bytes[0] == 0xff && bytes[1] == 0xd8;
        var bmp = bytes[0] == (byte)'B' && bytes[1] == (byte)'M';
        // Unrecognized headers are rejected before any WPF decoder sees the bytes.
        if (!signature && !jpeg && !bmp) throw new InvalidDataException("Unsupported profile image.");
        using var input = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        // Exactly one frame is allowed, and each side must be between 1 and 4096 pixels.
        if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth is < 1 or > 4096 || decoder.Frames[0].PixelHeight is < 1 or > 4096)
            throw new InvalidDataException("Unsupported image dimensions.");
        // The decoder has already read from the stream, so it is rewound before the second decode.
        input.Position = 0;
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad decodes everything in EndInit, so the stream can be disposed when the method
        // returns; Freeze makes the bitmap read-only.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.DecodePixelWidth = 512;
        source.StreamSource = input;
        source.EndInit();
        source.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        // The cap applies to the re-encoded output, so an input that grows when converted still
        // fails.
        if (output.Length > 524288)
            throw new InvalidDataException("Profile image is too large.");
        return output.ToArray();
    }

    /// <summary>
    /// Strict options used only by Read for untrusted backup bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// The provider must match first; then either the Id is equal, or the incoming address is
    /// non-null and SameEmail holds, so Gmail a@x matches a local Gmail a@x with another Id, while
    /// Outlook a@x does not.
    /// </summary>
    private static bool Same(WebAccount local, PortableMailbox incoming) =>
        local.Provider == incoming.Provider && (local.Id == incoming.Id
        || incoming.Email is not null && SignInPolicy.SameEmail(local.Email, incoming.Email));

    // An import is transactional: catalog, appearance, logins and new
    // images either commit together or roll back on interruption.
    public static void Recover(ProtectedStore store, string root)
    {
        // Without a journal there is nothing to undo.
        var bytes = store.Read(JournalKey);
        if (bytes is null) return;
        try
        {
            var journal = JsonSerializer.Deserialize<Journal>(bytes)
                ?? throw new InvalidDataException("Invalid import recovery record.");
            // A null previous value means the key did not exist before the import, so it is
            // deleted instead of written.
            foreach (var item in journal.Previous)
                if (item.Value is null) store.Delete(item.Key);
                else store.Write(item.Key, item.Value);
            foreach (var image in journal.Images)
                // Only the transient files created for this transaction may
                // be deleted; always exactly one filename, never a path.
                if (image.StartsWith("transfer-", StringComparison.Ordinal) && Path.GetFileName(image) == image)
                    File.Delete(Path.Combine(root, "Icons", image));
            // The journal is deleted last, so a crash during recovery leaves it to be replayed
            // again; replay writes the same values each time.
            store.Delete(JournalKey);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    // Match both identity and provider, so the same address under another
    // provider stays a separate account.
    public static PortableImportResult Import(
        PortableSetup setup,
        AccountCatalog catalog,
        AccountState state,
        ProtectedStore store,
        string root,
        ShellPreferences current,
        Action<int>? checkpoint = null)
    {
        // Recover runs before any staging, so leftovers from an interrupted import are rolled back
        // before the store is read.
        Validate(setup);
        Recover(store, root);
        // Works on a copy; state.Accounts is replaced only after the commit, so a failure leaves
        // the in-memory list untouched.
        var accounts = state.Accounts.ToList();
        var writes = new Dictionary<string, byte[]?>();
        var images = new Dictionary<string, byte[]>();
        var same = 0;
        foreach (var incoming in setup.Mailboxes)
        {
            var index = accounts.FindIndex(x => Same(x, incoming));
            // A matched mailbox keeps the local Id, so its existing login key and selection stay
            // valid.
            var id = index >= 0 ? accounts[index].Id : incoming.Id;
            // Example: an unmatched mailbox whose Id belongs to an unrelated account or to one
            // pending removal gets a fresh Guid, and its login key uses that new Id.
            if (index < 0 && (accounts.Any(x => x.Id == id) || state.PendingRemoval.Any(x => x.Id == id)))
                // Portable exports are expected to carry the source IDs.  If a
                // receiving device already uses that ID, preserve both accounts
                // rather than overwriting an unrelated mailbox.
                id = Guid.NewGuid();
            string? stagedImage = null;
            if (incoming.Image is not null)
            {
                // The transfer- prefix is what Recover requires before deleting a file.
                stagedImage = "transfer-" + Guid.NewGuid().ToString("N") + ".png";
                images[stagedImage] = NormalizeImage(incoming.Image);
            }
            var item = new WebAccount(id, incoming.Name, incoming.Provider, incoming.Email, incoming.CustomName,
                stagedImage, incoming.SavePasswords, null, null, null, incoming.PlaceholderColor,
                incoming.WebmailUrl, incoming.LoginOrigin, incoming.RouteId);
            if (index >= 0) { accounts[index] = item; same++; } else accounts.Add(item);
            if (incoming.Login is not null)
                writes["manual-login:" + id.ToString("N")] = JsonSerializer.SerializeToUtf8Bytes(incoming.Login);
        }
        // Restore global settings only for an empty installation. This
        // prevents preferences from being changed silently when adding
        // accounts to an existing device.
        if (state.Accounts.Count == 0)
            writes["preferences.v1"] = JsonSerializer.SerializeToUtf8Bytes(
                setup.Preferences with { DownloadFolder = current.DownloadFolder });
        writes["catalog.v2"] = JsonSerializer.SerializeToUtf8Bytes(
            new AccountState(accounts, state.SelectedId, state.PendingRemoval));
        // Records the current value of each key about to be written, or null when it is absent, so
        // Recover can restore or delete it.
        var previous = writes.Keys.ToDictionary(key => key, store.Read);
        var journalBytes = JsonSerializer.SerializeToUtf8Bytes(new Journal(previous, images.Keys.ToList()));
        try
        {
            // The journal is stored before any file or key changes, so a crash after this point is
            // undone by the next Recover.
            store.Write(JournalKey, journalBytes);
            var steps = 0;
            if (images.Count > 0) Directory.CreateDirectory(Path.Combine(root, "Icons"));
            foreach (var image in images)
            {
                // CreateNew fails rather than overwrite an existing file, and the flush puts the
                // image on disk before the catalog entries that name it are written.
                using (var output = new FileStream(Path.Combine(root, "Icons", image.Key), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(image.Value);
                    output.Flush(flushToDisk: true);
                    // The checkpoint receives a running count across images and key writes; with 2
                    // images and 3 keys it sees 1 through 5.
                    checkpoint?.Invoke(++steps);
                }
            }
            foreach (var item in writes) { store.Write(item.Key, item.Value!); checkpoint?.Invoke(++steps); }
            // Deleting the journal is the commit point; after it, Recover no longer undoes this
            // import.
            store.Delete(JournalKey);
            state.Accounts.Clear();
            state.Accounts.AddRange(accounts);
            // Added is the total minus the matched count, so 5 incoming with 2 matches gives (3,
            // 2).
            return new PortableImportResult(setup.Mailboxes.Count - same, same);
        }
        catch
        {
            // Restores earlier store values and deletes staged images, including a partly written
            // one, since its name is already in the journal.
            Recover(store, root);
            throw;
        }
        finally
        {
            // Runs on success and failure alike, wiping serialized logins, earlier store values
            // and the journal copy.
            CryptographicOperations.ZeroMemory(journalBytes);
            foreach (var bytes in writes.Values)
                CryptographicOperations.ZeroMemory(bytes);
            foreach (var bytes in previous.Values)
            {
                if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    /// <summary>
    /// Earlier store values keyed by store key, plus the staged image file names to delete on
    /// rollback.
    /// </summary>
    private sealed record Journal(Dictionary<string, byte[]?> Previous, List<string> Images);
}
