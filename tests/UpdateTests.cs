/*
 * Tests the update client against canned FakeServer responses. Each test gets a new P-256
 * publisher key and a temporary download directory. Manifests are signed with the publisher's
 * private key through UpdateManifestCryptography and verified against the matching public key. The
 * package is 200,000 random bytes, and its SHA-256 in hex goes into each manifest, so a download
 * can be checked against it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace AccountingSuite.Licensing.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly Uri CheckEndpoint = new("http://127.0.0.1/updates/check");
    private static readonly Uri ServerBase = new("http://127.0.0.1/");
    /// <summary>
    /// The package is static and shared by all tests. Manifest() hashes it each time, so the hash
    /// and length always match these bytes.
    /// </summary>
    private static readonly byte[] Package = RandomNumberGenerator.GetBytes(200_000);

    private readonly ECDsa _publisherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        _publisherKey.Dispose();
        Directory.Delete(_directory, true);
    }

    private string PublicKey => _publisherKey.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// The default manifest offers version 1.2.0 of the Sqlite edition on the Stable channel. Its
    /// package path follows the Edition-Channel-Version.zip naming used for release files.
    /// </summary>
    private static UpdateManifest Manifest(string version = "1.2.0", string? sha256 = null)
        => new(7, version, DateTimeOffset.UtcNow, ReleaseChannel.Stable, UpdateRequirement.Recommended, null,
            LicenseEdition.Sqlite, "1.0.0", Package.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(Package)),
            "updates/packages/Sqlite-Stable-" + version + ".zip", []);

    /// <summary>
    /// Signing takes a PKCS#8 private-key PEM. Passing another key produces a manifest the
    /// publisher's public key will not verify.
    /// </summary>
    private SignedUpdateManifest Sign(UpdateManifest manifest, ECDsa? key = null)
        => new UpdateManifestCryptography().Sign(manifest, (key ?? _publisherKey).ExportPkcs8PrivateKeyPem());

    private static UpdateClient Client(Func<HttpRequestMessage, HttpResponseMessage> respond)
        => new(new HttpClient(new FakeServer(respond)));

    private static HttpResponseMessage Ok(SignedUpdateManifest signed)
        => new(HttpStatusCode.OK) { Content = JsonContent.Create(signed) };

    /// <summary>
    /// A check reports version 1.0.0 for the Sqlite edition on the Stable channel and verifies
    /// against the publisher's public key.
    /// </summary>
    private Task<UpdateManifest?> Check(Func<HttpRequestMessage, HttpResponseMessage> respond, string currentVersion = "1.0.0")
        => Client(respond).CheckAsync(CheckEndpoint,
            new UpdateCheckRequest("install-1", currentVersion, LicenseEdition.Sqlite, ReleaseChannel.Stable), PublicKey);

    [Fact]
    public async Task CheckAsync_OffersNewerSignedRelease()
    {
        var offered = await Check(_ => Ok(Sign(Manifest())));

        Assert.Equal("1.2.0", offered?.Version);
        Assert.Equal(UpdateRequirement.Recommended, offered?.Requirement);
    }

    [Fact]
    public async Task CheckAsync_OffersNothingForSameVersionOrNoContent()
    {
        // An offer of the same version as the current one yields null, just as a 204 No Content
        // reply does.
        Assert.Null(await Check(_ => Ok(Sign(Manifest())), currentVersion: "1.2.0"));
        Assert.Null(await Check(_ => new HttpResponseMessage(HttpStatusCode.NoContent)));
    }

    [Fact]
    public async Task CheckAsync_RefusesForeignSignatureEditionOrChannel()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // A foreign signature, or a signed manifest for another edition or channel, throws
        // CryptographicException rather than returning null.
        await Assert.ThrowsAsync<CryptographicException>(() => Check(_ => Ok(Sign(Manifest(), otherKey))));
        await Assert.ThrowsAsync<CryptographicException>(
            () => Check(_ => Ok(Sign(Manifest() with { Edition = LicenseEdition.Invoice }))));
        await Assert.ThrowsAsync<CryptographicException>(
            () => Check(_ => Ok(Sign(Manifest() with { Channel = ReleaseChannel.Beta }))));
    }

    [Fact]
    public async Task DownloadAsync_SavesVerifiedPackageAndReportsProgress()
    {
        var progress = new ProgressLog();
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) });

        var path = await new UpdateClient(new HttpClient(server))
            .DownloadAsync(ServerBase, Manifest(), "install 1", _directory, progress: progress);

        Assert.Equal(Package, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Reports[^1].Percent);
        // The manifest's relative package path resolves against the server base. The installation
        // id is added as a query parameter, with the space escaped as %20.
        Assert.Equal("http://127.0.0.1/updates/packages/Sqlite-Stable-1.2.0.zip?installationId=install%201",
            server.Requests.Single().RequestUri?.AbsoluteUri);
    }

    [Fact]
    public async Task DownloadAsync_DeletesPackageWhoseHashDiffers()
    {
        var client = Client(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) });

        await Assert.ThrowsAsync<CryptographicException>(
            () => client.DownloadAsync(ServerBase, Manifest(sha256: new string('0', 64)), "install-1", _directory));
        Assert.Empty(Directory.EnumerateFiles(_directory));
    }

    [Fact]
    public void ManifestCryptography_RefusesTamperedPayloadOrOtherAlgorithm()
    {
        var signed = Sign(Manifest());
        // This payload comes from a different manifest signed with the same key. Putting it next
        // to the first manifest's signature must fail verification and leave the out value null.
        var tampered = Sign(Manifest("9.9.9")).Payload;
        var cryptography = new UpdateManifestCryptography();

        Assert.True(cryptography.TryVerify(signed, PublicKey, out _));
        Assert.False(cryptography.TryVerify(signed with { Payload = tampered }, PublicKey, out var manifest));
        Assert.Null(manifest);
        // Only the expected algorithm name is accepted, even when the signature itself is valid.
        Assert.False(cryptography.TryVerify(signed with { Algorithm = "ECDSA-P384-SHA384" }, PublicKey, out _));
    }

    /// <summary>Keeps each report as it is made, on the downloading thread.</summary>
    private sealed class ProgressLog : IProgress<UpdateDownloadProgress>
    {
        /// <summary>
        /// Reports are kept in the order they arrive, so Reports[^1] is the last one, which is
        /// expected to be 100 percent.
        /// </summary>
        public List<UpdateDownloadProgress> Reports { get; } = [];

        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }
}
