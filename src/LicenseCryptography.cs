using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountingSuite.Licensing;

/// <summary>Verifies a signed licence envelope with the publisher's public key; it never signs.</summary>
public sealed class LicenseCryptography
{
    // Editions and statuses travel by name, as the licence checks compare them by name.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public bool TryVerify(SignedLicenseEnvelope envelope, string publicKeyPem, out LicenseLease? lease)
    {
        lease = null;
        if (!string.Equals(envelope.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)) return false;
        try
        {
            var payload = Convert.FromBase64String(envelope.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // Verified over the decoded payload bytes before anything is parsed from them.
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256)) return false;
            lease = JsonSerializer.Deserialize<LicenseLease>(payload, Json);
            return lease is not null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return false;
        }
    }
}
