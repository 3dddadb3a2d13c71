/*
 * Tests licence startup and validation. Each test gets a fresh temporary directory holding a newly
 * created installation id and a new P-256 issuer key. Leases are signed the way an issuer would
 * sign them: JSON bytes, an ECDSA signature over those bytes, and both base64-encoded in an
 * envelope. Startup tests drive a LicenseManager through FakeServer responses. Validation tests
 * call LicenseValidator directly and always check against the issuer's public key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountingSuite.Licensing.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// FakeServer answers whatever the URI is, so this endpoint only has to be well-formed.
    /// </summary>
    private static readonly Uri Endpoint = new("http://127.0.0.1/licenses/check");
    // As an issuer writes a lease: web JSON with enum members by name.
    private static readonly JsonSerializerOptions IssuerJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The key is P-256 to match the "ECDSA-P256-SHA256" algorithm name that the verifier requires.
    /// </summary>
    private readonly ECDsa _issuerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly string _installationId;

    /// <summary>
    /// The id is created before any lease is built, so Lease() binds each lease to this test's
    /// installation.
    /// </summary>
    public LicenseTests() => _installationId = new InstallationIdentity(_directory).GetOrCreate();

    public void Dispose()
    {
        _issuerKey.Dispose();
        // The recursive delete also removes the licence folder and the installation id file.
        Directory.Delete(_directory, true);
    }

    private string PublicKey => _issuerKey.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// The licence sits in a subfolder that does not exist at first, so installing a licence also
    /// exercises Save creating directories.
    /// </summary>
    private string LicenseFile => Path.Combine(_directory, "licence", "license.json");

    private LicenseLease Lease()
    {
        var now = DateTimeOffset.UtcNow;
        // The lease's two later dates lie one and two weeks ahead, so by default neither the
        // online check nor the grace period has passed.
        var claims = new LicenseClaims("L-1", "Customer Ltd", LicenseEdition.Sqlite, 3, now.AddDays(-1),
            DateOnly.FromDateTime(now.AddYears(1).UtcDateTime), now.AddDays(30), ["reports"]);
        return new LicenseLease(claims, LicenseStatus.Active, _installationId, now, now.AddDays(7), now.AddDays(14));
    }

    private static SignedLicenseEnvelope Sign(LicenseLease lease, ECDsa key)
    {
        // These exact bytes are both signed and base64-encoded. The verifier checks the decoded
        // bytes before parsing them, so re-serializing the lease would not be needed or allowed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(lease, IssuerJson);
        return new SignedLicenseEnvelope("ECDSA-P256-SHA256", Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }

    private void Install(LicenseLease lease) => new LicenseFileStore(LicenseFile).Save(Sign(lease, _issuerKey));

    /// <summary>
    /// Without a server, no check endpoint is configured, and the handler throws for any request
    /// that is made.
    /// </summary>
    private LicenseManager Manager(FakeServer? server = null, bool enforce = true, string? publicKey = null)
        => new(new LicenseRuntimeOptions(enforce, publicKey ?? PublicKey, LicenseFile, _directory, server is null ? null : Endpoint),
            new HttpClient(server ?? new FakeServer(_ => throw new InvalidOperationException("no server"))));

    /// <summary>
    /// The key argument changes only the signer. Verification always uses the issuer's public key,
    /// so a different key yields a signature that does not verify.
    /// </summary>
    private LicenseValidationResult Validate(LicenseLease lease, string? installationId = null, ECDsa? key = null)
        => new LicenseValidator(new LicenseCryptography())
            .Validate(Sign(lease, key ?? _issuerKey), PublicKey, installationId ?? _installationId, LicenseEdition.Sqlite);

    [Fact]
    public async Task Startup_WithoutEnforcementOrKey_IsDecidedBeforeAnyLicence()
    {
        var off = await Manager(enforce: false).ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");
        // A whitespace-only key counts as no key when enforcement is on. With enforcement off,
        // startup is allowed even though no licence file exists.
        var noKey = await Manager(publicKey: " ").ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");

        Assert.True(off.IsAllowed);
        Assert.False(noKey.IsAllowed);
        Assert.Equal(LicenseFailure.EnforcementNotConfigured, noKey.Failure);
    }

    [Fact]
    public async Task Startup_WithoutLicenceFile_IsMissing()
    {
        var result = await Manager().ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");

        Assert.False(result.IsAllowed);
        Assert.Equal(LicenseFailure.Missing, result.Failure);
    }

    [Fact]
    public async Task Startup_WithValidLicence_IsAllowedAndSetsCurrentLease()
    {
        Install(Lease());
        var manager = Manager();

        var result = await manager.ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");

        Assert.True(result.IsAllowed);
        Assert.False(result.OnlineCheckDue);
        Assert.Equal("Customer Ltd", manager.CurrentLease?.License.Customer);
    }

    [Fact]
    public async Task Startup_WithCheckDue_SavesAndReturnsRenewedLicence()
    {
        // A next-check time an hour ago makes the online check due at startup. The renewed
        // envelope differs only in its licence id, so the assertions can tell which lease won.
        Install(Lease() with { NextCheckAtUtc = DateTimeOffset.UtcNow.AddHours(-1) });
        var renewed = Sign(Lease() with { License = Lease().License with { LicenseId = "L-2" } }, _issuerKey);
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(renewed) });
        var manager = Manager(server);

        var result = await manager.ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");

        Assert.True(result.IsAllowed);
        Assert.Equal("L-2", manager.CurrentLease?.License.LicenseId);
        Assert.Equal(renewed, new LicenseFileStore(LicenseFile).Load());
        // The renewal request body must carry this installation's id.
        var request = await server.Requests.Single().Content!.ReadFromJsonAsync<LicenseCheckRequest>();
        Assert.Equal(_installationId, request?.InstallationId);
    }

    [Fact]
    public async Task Startup_WhenRenewalFails_KeepsLocalLicence()
    {
        Install(Lease() with { NextCheckAtUtc = DateTimeOffset.UtcNow.AddHours(-1) });
        // The stored text is captured so the test can show that neither failed renewal rewrote the
        // file.
        var stored = File.ReadAllText(LicenseFile);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = Sign(Lease() with { License = Lease().License with { LicenseId = "L-2" } }, otherKey);

        var down = await Manager(new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError)))
            .ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");
        var unsigned = await Manager(new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(forged) }))
            .ValidateStartupAsync(LicenseEdition.Sqlite, "1.0.0");

        Assert.True(down.IsAllowed);
        // The local lease is still inside its grace period, so both a server error and a badly
        // signed reply leave startup allowed. The messages are compared verbatim.
        Assert.Equal("Лицензният сървър временно не е достъпен; използва се валидният локален период.", down.Message);
        Assert.True(unsigned.IsAllowed);
        Assert.Equal("L-1", unsigned.Lease?.License.LicenseId);
        Assert.Equal("Отговорът на лицензния сървър няма валиден подпис.", unsigned.Message);
        Assert.Equal(stored, File.ReadAllText(LicenseFile));
    }

    [Fact]
    public void Validate_BindsToIssuerKeyAndInstallation()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal(LicenseFailure.InvalidSignature, Validate(Lease(), key: otherKey).Failure);
        Assert.Equal(LicenseFailure.WrongInstallation, Validate(Lease(), Guid.NewGuid().ToString()).Failure);
        // Installation ids are matched without regard to case: the upper-cased GUID is accepted.
        Assert.True(Validate(Lease(), _installationId.ToUpperInvariant()).IsAllowed);
    }

    /// <summary>
    /// Revoked and Suspended both map to Blocked, while an Expired status gets its own failure.
    /// </summary>
    [Theory]
    [InlineData(LicenseStatus.Revoked, LicenseFailure.Blocked)]
    [InlineData(LicenseStatus.Suspended, LicenseFailure.Blocked)]
    [InlineData(LicenseStatus.Expired, LicenseFailure.Expired)]
    public void Validate_RefusesLicenceByStatus(LicenseStatus status, LicenseFailure expected)
        => Assert.Equal(expected, Validate(Lease() with { Status = status }).Failure);

    [Fact]
    public void Validate_AppliesValidityEditionAndGraceDates()
    {
        // One minute in the past is enough to put each date behind the current time.
        var past = DateTimeOffset.UtcNow.AddMinutes(-1);
        var lease = Lease();

        Assert.Equal(LicenseFailure.Expired, Validate(lease with { License = lease.License with { ValidUntilUtc = past } }).Failure);
        Assert.Equal(LicenseFailure.EditionNotAllowed,
            Validate(lease with { License = lease.License with { Edition = LicenseEdition.Invoice } }).Failure);
        // A passed grace date refuses the licence outright. A passed next-check date with grace
        // remaining still allows it, only flagging the check as due.
        Assert.Equal(LicenseFailure.OnlineCheckRequired, Validate(lease with { GraceUntilUtc = past }).Failure);
        var due = Validate(lease with { NextCheckAtUtc = past });
        Assert.True(due.IsAllowed);
        Assert.True(due.OnlineCheckDue);
    }
}
