namespace ZenviTix.Licensing;

/// <summary>A signed payload: base64 of a <see cref="LicenseLease"/>'s or a <see cref="ReleaseNotice"/>'s JSON and base64 of its RSA-PSS (SHA-256) signature.</summary>
public sealed record SignedLicense(string Payload, string Signature);
