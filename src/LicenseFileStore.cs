/*
 * Reads and writes the signed licence envelope as web-style JSON (camelCase names,
 * case-insensitive on read) at one path. Load returns null when the file does not exist.
 */
using System.Text.Json;

namespace AccountingSuite.Licensing;

/// <summary>Keeps the signed licence envelope as JSON at one path.</summary>
public sealed class LicenseFileStore(string licenseFilePath)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SignedLicenseEnvelope? Load()
        => File.Exists(licenseFilePath)
            ? JsonSerializer.Deserialize<SignedLicenseEnvelope>(File.ReadAllText(licenseFilePath), Json)
            : null;

    public void Save(SignedLicenseEnvelope envelope)
    {
        // Creating the parent directory first lets the licence path point into a folder that does
        // not exist yet.
        var directory = Path.GetDirectoryName(Path.GetFullPath(licenseFilePath));
        if (directory is not null) Directory.CreateDirectory(directory);
        File.WriteAllText(licenseFilePath, JsonSerializer.Serialize(envelope, Json));
    }
}
