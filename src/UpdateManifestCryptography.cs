/*
 * Signs an update manifest by serializing it to web-default JSON, signing those exact bytes with
 * ECDSA and SHA-256, and storing both Base64-encoded in an envelope tagged with the algorithm
 * name. Verification checks the tag, verifies the signature over the decoded payload, and only
 * then deserializes, so any manifest returned comes from the signed bytes.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace AccountingSuite.Licensing;

public sealed record SignedUpdateManifest(string Algorithm, string Payload, string Signature);

public sealed class UpdateManifestCryptography
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public SignedUpdateManifest Sign(UpdateManifest manifest, string privateKeyPem)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        return new SignedUpdateManifest("ECDSA-P256-SHA256", Convert.ToBase64String(payload), Convert.ToBase64String(ecdsa.SignData(payload, HashAlgorithmName.SHA256)));
    }

    public bool TryVerify(SignedUpdateManifest envelope, string publicKeyPem, out UpdateManifest? manifest)
    {
        manifest = null;
        // Exact, case-sensitive match; other tags fail before any decoding.
        if (!string.Equals(envelope.Algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)) return false;
        try
        {
            var payload = Convert.FromBase64String(envelope.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256)) return false;
            manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, Json);
            // A payload of JSON null verifies but still yields false here.
            return manifest is not null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }
}
