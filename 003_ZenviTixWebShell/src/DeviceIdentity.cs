using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZenviTix.WebShell;

/// <summary>Observable Windows signal; no fingerprinting inputs beyond the device product identity.</summary>
public static class DeviceIdentity
{
    public static string ReadProductDeviceKey()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
        if (!Guid.TryParse(key?.GetValue("MachineGuid") as string, out var guid) || guid == Guid.Empty)
            throw new InvalidDataException("Windows device identity is unavailable. Activation requires support; no new trial identity was generated.");
        return Hash(guid.ToString("N"));
    }

    /// <summary>Local, opaque, non-reversible 256-bit device key (lowercased identity, domain-tagged).</summary>
    public static string Hash(string windowsIdentity) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("InboxCabin/device/v1\0" + windowsIdentity.ToLowerInvariant())));

    /// <summary>Stable local device identifier taken from the first 16 bytes of the product device key.</summary>
    public static Guid InstallationId(string productDeviceKey) => new(Convert.FromHexString(productDeviceKey)[..16]);
}
