/*
 * Records for the license data: signed claims, the lease produced by validation with its check and
 * grace times, runtime configuration, and the body posted to the check endpoint.
 */
namespace AccountingSuite.Licensing;

public sealed record LicenseClaims(
    string LicenseId,
    string Customer,
    LicenseEdition Edition,
    int MaxWorkstations,
    DateTimeOffset IssuedAtUtc,
    DateOnly UpdatesUntil,
    DateTimeOffset? ValidUntilUtc,
    string[] Features,
    int LicenseVersion = 1);

public sealed record LicenseLease(
    LicenseClaims License,
    LicenseStatus Status,
    string InstallationId,
    DateTimeOffset CheckedAtUtc,
    DateTimeOffset NextCheckAtUtc,
    DateTimeOffset GraceUntilUtc,
    string? BlockReason = null);

/// <summary>
/// Enforce false skips all other fields in ValidateStartupAsync, and a null CheckEndpoint disables
/// the online check.
/// </summary>
public sealed record LicenseRuntimeOptions(
    bool Enforce,
    string? PublicKeyPem,
    string LicenseFilePath,
    string InstallationDirectory,
    Uri? CheckEndpoint,
    Uri? ActivationEndpoint = null,
    Uri? ServerBaseUri = null);

public sealed record LicenseCheckRequest(
    string InstallationId,
    string MachineName,
    string ApplicationVersion,
    LicenseEdition RequiredEdition);
