/*
 * Checks for and downloads application updates. CheckAsync posts the installed edition, channel
 * and version, and treats 204 as "no update". It verifies the manifest signature, rejects a
 * manifest for another edition or channel, and returns the manifest only if its version is newer.
 * DownloadAsync takes that manifest, streams the package to a file while reporting progress, then
 * hashes the file against the manifest's SHA-256 value.
 */
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Json;

namespace AccountingSuite.Licensing;

/// <summary>Client side of the update contract.</summary>
/// <remarks>It asks the server, verifies the signed manifest with the supplied public key, then
/// downloads the package through a path supplied by that manifest and checks its hash.
/// It does not install or run code.</remarks>
public sealed class UpdateClient(HttpClient httpClient)
{
    public async Task<UpdateManifest?> CheckAsync(
        Uri endpoint,
        UpdateCheckRequest request,
        string publicKeyPem,
        CancellationToken ct = default)
    {
        using var response = await httpClient.PostAsJsonAsync(endpoint, request, ct);
        // 204 is checked before EnsureSuccessStatusCode so that an empty body is never parsed.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        var signed = await response.Content.ReadFromJsonAsync<SignedUpdateManifest>(ct);
        // A bad signature throws instead of returning null, so callers can tell tampering apart
        // from "no update".
        if (signed is null || !new UpdateManifestCryptography().TryVerify(signed, publicKeyPem, out var manifest) || manifest is null)
        {
            throw new CryptographicException("Update manifest signature is invalid.");
        }
        // A validly signed manifest for another edition or channel is rejected, so a swapped
        // response cannot cross products.
        if (manifest.Edition != request.Edition || manifest.Channel != request.Channel)
        {
            throw new CryptographicException("Update manifest does not match the installed edition or channel.");
        }

        // An unparseable version becomes 0.0, so such a manifest is never newer than a parseable
        // current version.
        return ParseVersion(manifest.Version) > ParseVersion(request.CurrentVersion) ? manifest : null;
    }

    public async Task<string> DownloadAsync(
        Uri serverBaseUri,
        UpdateManifest manifest,
        string installationId,
        string destinationDirectory,
        CancellationToken ct = default,
        IProgress<UpdateDownloadProgress>? progress = null)
    {
        Directory.CreateDirectory(destinationDirectory);
        var url = new Uri(serverBaseUri, manifest.DownloadPath + "?installationId=" + Uri.EscapeDataString(installationId));
        // Reading only the headers first lets the package body stream to disk instead of being
        // buffered in memory.
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var path = Path.Combine(destinationDirectory, "AccountingSuite-" + manifest.Version + ".zip");
        // The total falls back to the manifest size, and it is null when neither value is known.
        var total = response.Content.Headers.ContentLength ?? (manifest.PackageSize > 0 ? manifest.PackageSize : null);
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress?.Report(new UpdateDownloadProgress(received, total));
            }
        }

        string digest;
        // The hash is taken after the write stream is closed, so every byte has been flushed to
        // the file.
        await using (var verify = File.OpenRead(path))
        {
            digest = Convert.ToHexString(await SHA256.HashDataAsync(verify, ct));
        }
        // ToHexString produces uppercase hex, hence the case-insensitive comparison.
        if (!string.Equals(digest, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new CryptographicException("Downloaded update package hash is invalid.");
        }
        return path;
    }

    /// <summary>
    /// The value is cut at the first '+' or '-', so "2.1.0-beta+7" is compared as 2.1.0.
    /// </summary>
    private static Version ParseVersion(string value)
        => Version.TryParse(value.Split('+', '-')[0], out var version) ? version : new Version(0, 0);
}
