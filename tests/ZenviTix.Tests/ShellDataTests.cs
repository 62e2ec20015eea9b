using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviTix.Infrastructure;
using ZenviTix.WebShell;

namespace ZenviTix.Tests;

public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("zenvitix-tests-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

static class Mailboxes
{
    public static WebAccount Google(string? email = "ann@gmail.com", Guid? id = null) =>
        new(id ?? Guid.NewGuid(), "Gmail", "Google", email, null, null, null, null, null, null, null, null, null, null);
    public static WebAccount Other(string home = "https://mail.zoho.com/zm/", string origin = "https://accounts.zoho.com") =>
        new(Guid.NewGuid(), "Zoho", "Other", "bob@firm.com", null, null, null, null, null, null, null, home, origin, null);
}

public class AccountCatalogTests
{
    [Fact]
    public void CatalogIsSavedAndLoadedThroughTheProtectedStore()
    {
        using var temp = new TempFolder();
        var store = new ProtectedStore(Path.Combine(temp.Path, "settings"));
        var catalog = new AccountCatalog(store);
        var state = catalog.Load();
        Assert.Empty(state.Accounts);
        var a = Mailboxes.Google(); var b = Mailboxes.Other();
        catalog.CommitLists(state, [a, b], [], b.Id);
        var again = new AccountCatalog(new ProtectedStore(Path.Combine(temp.Path, "settings"))).Load();
        Assert.Equal([a, b], again.Accounts);
        Assert.Equal(b.Id, again.SelectedId);
        Assert.DoesNotContain("ann@gmail.com", Encoding.UTF8.GetString(File.ReadAllBytes(Directory.GetFiles(Path.Combine(temp.Path, "settings")).Single())));
    }

    [Fact]
    public void LegacyAccountsAreReadAndDuplicateIdsRefused()
    {
        using var temp = new TempFolder();
        var store = new ProtectedStore(temp.Path);
        var a = Mailboxes.Google();
        store.Write("accounts.v1", JsonSerializer.SerializeToUtf8Bytes(new List<WebAccount> { a }));
        Assert.Equal([a], new AccountCatalog(store).Load().Accounts);
        store.Write("accounts.v1", JsonSerializer.SerializeToUtf8Bytes(new List<WebAccount> { a, a with { Name = "Copy" } }));
        Assert.Throws<InvalidDataException>(() => new AccountCatalog(store).Load());
    }

    [Fact]
    public void StoreDeletesAndRefusesTamperedData()
    {
        using var temp = new TempFolder();
        var store = new ProtectedStore(temp.Path);
        store.Write("manual-login:x", [1, 2, 3]);
        var file = Directory.GetFiles(temp.Path).Single();
        var bytes = File.ReadAllBytes(file); bytes[^1] ^= 1; File.WriteAllBytes(file, bytes);
        Assert.ThrowsAny<CryptographicException>(() => store.Read("manual-login:x"));
        store.Delete("manual-login:x");
        Assert.Null(store.Read("manual-login:x"));
    }

    [Fact]
    public void ProfileMigrationCopiesTheLegacyRootWithMostIdentifiedMailboxes()
    {
        using var temp = new TempFolder();
        string legacy = Path.Combine(temp.Path, "legacy"), empty = Path.Combine(temp.Path, "empty"), destination = Path.Combine(temp.Path, "new");
        var a = Mailboxes.Google();
        new AccountCatalog(new ProtectedStore(Path.Combine(legacy, "settings"))).Save(new AccountState([a], null, []));
        new AccountCatalog(new ProtectedStore(Path.Combine(empty, "settings"))).Save(new AccountState([], null, []));
        ProfileMigration.Ensure(destination, [empty, legacy]);
        Assert.Equal([a], new AccountCatalog(new ProtectedStore(Path.Combine(destination, "settings"))).Load().Accounts);
        Assert.True(File.Exists(Path.Combine(destination, "storage-migration.txt")));
        Assert.True(Directory.Exists(Path.Combine(legacy, "settings")));
    }

    [Fact]
    public void MailboxOrderingMovesBeforeOrAfterTheTarget()
    {
        WebAccount a = Mailboxes.Google(), b = Mailboxes.Google(), c = Mailboxes.Google();
        Assert.Equal([b, c, a], MailboxOrdering.Insert([a, b, c], a.Id, c.Id, after: true));
        Assert.Equal([c, a, b], MailboxOrdering.Insert([a, b, c], c.Id, a.Id, after: false));
        Assert.Equal([a, b, c], MailboxOrdering.Insert([a, b, c], a.Id, Guid.NewGuid(), after: true));
    }

    [Fact]
    public void DownloadNamesAreMadeUniqueAndStrippedOfFolders()
    {
        using var temp = new TempFolder();
        File.WriteAllText(Path.Combine(temp.Path, "report.pdf"), "");
        var pending = new HashSet<string> { Path.Combine(temp.Path, "report (1).pdf") };
        Assert.Equal(Path.Combine(temp.Path, "report (2).pdf"), DownloadFileNames.Available(temp.Path, "report.pdf", pending));
        Assert.Equal(Path.Combine(temp.Path, "evil.sh"), DownloadFileNames.Available(temp.Path, "../../evil.sh", pending));
        Assert.Equal(Path.Combine(temp.Path, "download"), DownloadFileNames.Available(temp.Path, "", pending));
        Assert.Throws<IOException>(() => DownloadFileNames.Available("relative", "a.txt", pending));
    }
}

public class BackupCryptoTests
{
    const string Passphrase = "correct horse battery staple river";

    [Fact]
    public void OfflineBackupOpensWithItsPassphraseOnly()
    {
        var file = OfflineBackupCrypto.Seal("setup"u8.ToArray(), Passphrase);
        Assert.Equal("setup"u8.ToArray(), OfflineBackupCrypto.Open(file, Passphrase));
        Assert.ThrowsAny<CryptographicException>(() => OfflineBackupCrypto.Open(file, Passphrase + "x"));
        Assert.Throws<ArgumentException>(() => OfflineBackupCrypto.Seal([1], "short"));
        file[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => OfflineBackupCrypto.Open(file, Passphrase));
    }

    [Fact]
    public void CloudVaultEnvelopeIsBoundToRecoveryKeyAndAccount()
    {
        var key = CloudVaultCrypto.NewRecoveryKey(); var account = Guid.NewGuid();
        var envelope = CloudVaultCrypto.Seal("vault"u8.ToArray(), key, account);
        Assert.Equal("vault"u8.ToArray(), CloudVaultCrypto.Open(envelope, key, account));
        Assert.ThrowsAny<CryptographicException>(() => CloudVaultCrypto.Open(envelope, CloudVaultCrypto.NewRecoveryKey(), account));
        Assert.ThrowsAny<CryptographicException>(() => CloudVaultCrypto.Open(envelope, key, Guid.NewGuid()));
        Assert.ThrowsAny<CryptographicException>(() => CloudVaultCrypto.Open(envelope, key[..10], account));
    }
}

public class PortableSetupTests
{
    static PortableSetup Setup(params PortableMailbox[] mailboxes) => new(1, [.. mailboxes], new ShellPreferences());
    static PortableMailbox Mailbox(string email, SavedLogin? login = null) =>
        new(Guid.NewGuid(), "Google", "Gmail", email, null!, null, null, null, login);

    [Fact]
    public void SetupIsSerializedReadAndImported()
    {
        using var temp = new TempFolder();
        var store = new ProtectedStore(Path.Combine(temp.Path, "settings"));
        var catalog = new AccountCatalog(store); var state = catalog.Load();
        var login = new SavedLogin("https://accounts.google.com", "ann@gmail.com", "secret-password");
        var bytes = OfflineSetupPayload.Serialize(Setup(Mailbox("ann@gmail.com", login), Mailbox("bob@gmail.com")), null);
        var read = OfflineSetupPayload.ParseSetup(bytes, out var license);
        Assert.Null(license);
        var result = PortableSetupStore.Import(read, catalog, state, store, temp.Path, new ShellPreferences { DownloadFolder = "/downloads" });
        Assert.Equal(new PortableImportResult(2, 0), result);
        Assert.Equal(["ann@gmail.com", "bob@gmail.com"], catalog.Load().Accounts.Select(a => a.Email));
        Assert.Equal(login, JsonSerializer.Deserialize<SavedLogin>(store.Read("manual-login:" + state.Accounts[0].Id.ToString("N"))!));
        Assert.Equal("/downloads", JsonSerializer.Deserialize<ShellPreferences>(store.Read("preferences.v1")!)!.DownloadFolder);
        Assert.Equal(new PortableImportResult(0, 1), PortableSetupStore.Import(Setup(Mailbox("ANN@gmail.com")), catalog, state, store, temp.Path, new ShellPreferences()));
    }

    [Fact]
    public void InterruptedImportIsRolledBack()
    {
        using var temp = new TempFolder();
        var store = new ProtectedStore(Path.Combine(temp.Path, "settings"));
        var catalog = new AccountCatalog(store); var state = catalog.Load();
        catalog.CommitLists(state, [Mailboxes.Google()], [], null);
        Assert.Throws<IOException>(() => PortableSetupStore.Import(Setup(Mailbox("bob@gmail.com")), catalog, state, store, temp.Path,
            new ShellPreferences(), step => { if (step == 1) throw new IOException("disk full"); }));
        Assert.Single(catalog.Load().Accounts);
        Assert.Single(state.Accounts);
        Assert.Null(store.Read("portable-import-rollback.v1"));
    }

    [Fact]
    public void InvalidSetupsAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => PortableSetupStore.Serialize(new PortableSetup(1, [], new ShellPreferences { DownloadFolder = "C:\\x" })));
        Assert.Throws<InvalidDataException>(() => PortableSetupStore.Serialize(new PortableSetup(1, [], new ShellPreferences { IconSize = 10 })));
        Assert.Throws<InvalidDataException>(() => PortableSetupStore.Serialize(new PortableSetup(1, [new PortableMailbox(Guid.NewGuid(), "Yahoo", "Y", "y@yahoo.com", null!, null, null, null, null)], new ShellPreferences())));
        Assert.Throws<InvalidDataException>(() => PortableSetupStore.Serialize(Setup(Mailbox("ann@gmail.com", new SavedLogin("https://evil.example", "ann@gmail.com", "pw")))));
        Assert.Throws<JsonException>(() => PortableSetupStore.Read("{\"Version\":1,\"Mailboxes\":[],\"Preferences\":{},\"Extra\":1}"u8.ToArray()));
    }

    [Fact]
    public void LicensedEnvelopeCarriesTheKey()
    {
        var bytes = OfflineSetupPayload.Serialize(Setup(Mailbox("ann@gmail.com")), "IDK-KEY");
        var setup = OfflineSetupPayload.ParseSetup(bytes, out var license);
        Assert.Equal("IDK-KEY", license);
        Assert.Equal("ann@gmail.com", Assert.Single(setup.Mailboxes).Email);
        Assert.Throws<InvalidDataException>(() => TransferSetupEnvelope.Read("{\"Version\":2}"u8.ToArray()));
    }
}

public class LoginRuleTests
{
    [Fact]
    public void LoginsBelongToTheProvidersOwnSignInOrigin()
    {
        Assert.True(LoginPolicy.IsAllowed(Mailboxes.Google(), "https://accounts.google.com"));
        Assert.False(LoginPolicy.IsAllowed(Mailboxes.Google(), "https://login.live.com"));
        Assert.True(LoginPolicy.IsAllowed("MicrosoftPersonal", "https://login.live.com"));
        Assert.False(LoginPolicy.IsAllowed("Other", "https://accounts.zoho.com"));
        Assert.True(LoginPolicy.IsAllowed(Mailboxes.Other(), "https://accounts.zoho.com"));
        Assert.False(LoginPolicy.IsAllowed(Mailboxes.Other(origin: "http://accounts.zoho.com"), "http://accounts.zoho.com"));
        Assert.True(SignInPolicy.SameEmail(" Ann@Gmail.com ", "ann@gmail.com"));
        Assert.False(SignInPolicy.SameEmail(null, null));
    }

    static string Candidate(string username, string kind = "inboxcabin-save-candidate-v1") =>
        JsonSerializer.Serialize(new { kind, username, password = "pw-123" });

    [Fact]
    public void PasswordCaptureAcceptsOnlyTheMailboxOwnSignIn()
    {
        var account = Mailboxes.Google();
        Assert.Equal(new SavedLogin("https://accounts.google.com", "ann@gmail.com", "pw-123"),
            PasswordCapturePolicy.Candidate(account, "https://accounts.google.com/signin", Candidate("ANN@gmail.com")));
        Assert.Null(PasswordCapturePolicy.Candidate(account, "https://evil.example/signin", Candidate("ann@gmail.com")));
        Assert.Null(PasswordCapturePolicy.Candidate(account, "https://accounts.google.com/signin", Candidate("eve@gmail.com")));
        Assert.Null(PasswordCapturePolicy.Candidate(account, "https://accounts.google.com/signin", Candidate("ann@gmail.com", "other")));
        // Other mailboxes are captured only for Zoho.
        Assert.NotNull(PasswordCapturePolicy.Candidate(Mailboxes.Other(), "https://accounts.zoho.com/signin", Candidate("bob@firm.com")));
        Assert.Null(PasswordCapturePolicy.Candidate(Mailboxes.Other("https://mail.firm.com/", "https://login.firm.com"), "https://login.firm.com/", Candidate("bob@firm.com")));
    }
}

public class ProviderDirectoryTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void ManifestMovesAHomeOnlyWhenValid()
    {
        var directory = new ProviderDirectory();
        var gmail = Mailboxes.Google();
        Assert.False(directory.Apply(new ProviderManifest(1, 1, Now.AddDays(1), [new ProviderRoute("Google", "https://evil.example/")]), Now, new Version(1, 0)));
        Assert.False(directory.Apply(new ProviderManifest(2, 1, Now.AddDays(1), [new ProviderRoute("Google", "https://mail.google.com/u/1/")]), Now, new Version(1, 0)));
        Assert.False(directory.Apply(new ProviderManifest(1, 1, Now.AddDays(40), [new ProviderRoute("Google", "https://mail.google.com/u/1/")]), Now, new Version(1, 0)));
        Assert.Equal("https://mail.google.com/", directory.Home(gmail));
        Assert.True(directory.Apply(new ProviderManifest(1, 1, Now.AddDays(1), [new ProviderRoute("Google", "https://mail.google.com/u/1/")]), Now, new Version(1, 0)));
        Assert.Equal("https://mail.google.com/u/1/", directory.Home(gmail));
        Assert.False(directory.Apply(new ProviderManifest(1, 1, Now.AddDays(1), [new ProviderRoute("Google", "https://mail.google.com/")]), Now, new Version(1, 0)));
        Assert.True(directory.Apply(new ProviderManifest(1, 2, Now.AddDays(1), [new ProviderRoute("Google", "https://mail.google.com/", "9.0")]), Now, new Version(1, 0)));
        Assert.True(directory.UpdateRequired);
    }

    [Fact]
    public async Task FetchAsksOnlyTheProgramsOwnHost()
    {
        Assert.Null(await ProviderDirectory.FetchAsync(new Uri("https://updates.example/preview/providers-v1.json")));
        // The window's own address is asked for real; a .example host never resolves, so the request fails.
        await Assert.ThrowsAsync<HttpRequestException>(() => ProviderDirectory.FetchAsync(new Uri("https://zendaza.example/preview/providers-v1.json")));
    }
}

public class PasswordManagerTests
{
    [Fact]
    public void LockIsSetCheckedAndResetWithASignedCode()
    {
        var state = PasswordManagerPolicy.Create(Guid.NewGuid(), Guid.NewGuid(), "long-enough-password");
        Assert.True(PasswordManagerPolicy.Check(state, "long-enough-password"));
        Assert.False(PasswordManagerPolicy.Check(state, "wrong-password"));
        Assert.Throws<ArgumentException>(() => PasswordManagerPolicy.Create(Guid.NewGuid(), Guid.NewGuid(), "short"));

        using var rsa = RSA.Create(3072);
        var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var now = DateTimeOffset.UtcNow;
        string Code(Guid user, long issued, RSA signer)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { purpose = "inboxcabin-password-manager-reset-v1", userId = user, deviceId = state.DeviceId, nonce = state.Nonce, issuedAt = issued, expiresAt = issued + 600_000 });
            var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        }
        var issuedAt = now.ToUnixTimeMilliseconds();
        Assert.True(PasswordManagerPolicy.VerifyReset(Code(state.UserId, issuedAt, rsa), state, publicKey, now));
        Assert.False(PasswordManagerPolicy.VerifyReset(Code(Guid.NewGuid(), issuedAt, rsa), state, publicKey, now));
        Assert.False(PasswordManagerPolicy.VerifyReset(Code(state.UserId, issuedAt - 700_000, rsa), state, publicKey, now));
        using var other = RSA.Create(3072);
        Assert.False(PasswordManagerPolicy.VerifyReset(Code(state.UserId, issuedAt, other), state, publicKey, now));
    }
}
