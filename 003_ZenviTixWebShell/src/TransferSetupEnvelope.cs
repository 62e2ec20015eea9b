using System.Text.Json;

namespace ZenviTix.WebShell;

/// <summary>The signed-in transfer account, saved as <c>transfer-session.v1</c>; Token is the bearer for the transfer API.</summary>
public sealed record TransferIdentity(Guid UserId, string? Token, string? Email);

/// <summary>A portable setup together with the license key that goes with it: <c>{"Version":2,"LicenseKey":…,"Setup":…}</c>.</summary>
public static class TransferSetupEnvelope
{
    public static byte[] Serialize(string licenseKey, PortableSetup setup)
    {
        using var output = new MemoryStream();
        using (var json = new Utf8JsonWriter(output))
        {
            json.WriteStartObject();
            json.WriteNumber("Version", 2);
            json.WriteString("LicenseKey", licenseKey);
            json.WritePropertyName("Setup");
            json.WriteRawValue(PortableSetupStore.Serialize(setup));
            json.WriteEndObject();
        }
        return output.ToArray();
    }

    public static (PortableSetup Setup, string? LicenseKey) Read(byte[] bytes)
    {
        using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 20 });
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("Version", out var version) || !version.TryGetInt32(out var number) || number != 2
            || !root.TryGetProperty("Setup", out var setup) || (root.TryGetProperty("LicenseKey", out var key) && key.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)))
            throw new InvalidDataException("Unsupported transfer setup.");
        return (PortableSetupStore.Read(JsonSerializer.SerializeToUtf8Bytes(setup)), key.ValueKind == JsonValueKind.String ? key.GetString() : null);
    }
}
