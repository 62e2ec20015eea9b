/*
 * Picks the JSON format for setup data. With no license it writes a plain setup, and with one it
 * writes a transfer envelope. Read peeks at the root's "Version" to decide which reader to use.
 */
using System.IO;
using System.Text.Json;

namespace ZenviTix.WebShell;

public static class OfflineSetupPayload
{
    public static byte[] Serialize(PortableSetup setup,string? license)=>license is null
        ?PortableSetupStore.Serialize(setup)
        :TransferSetupEnvelope.Serialize(license,setup);
    public static (PortableSetup Setup,string? License) Read(byte[] bytes)
    {
        if(bytes.Length>OfflineBackupCrypto.MaxPayload)throw new InvalidDataException("Backup is too large.");
        // The document is parsed only to inspect the root, with nesting capped at 20, and the
        // chosen reader then parses the bytes again.
        using var doc=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=20});
        // Only an integer Version of exactly 2 selects the envelope. A missing, non-integer or
        // different Version falls back to the plain setup reader with no license.
        if(doc.RootElement.TryGetProperty("Version",out var v)&&v.TryGetInt32(out var version)&&version==2)
        {
            var envelope=TransferSetupEnvelope.Read(bytes);
            return (envelope.Setup,envelope.LicenseKey);
        }
        return (PortableSetupStore.Read(bytes),null);
    }
    public static PortableSetup ParseSetup(byte[] bytes,out string? licenseKey)
    {
        var (setup,license)=Read(bytes);
        licenseKey=license;
        return setup;
    }
}
