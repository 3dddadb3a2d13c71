/*
 * Decides whether a signed license lease lets this installation run a given edition. It checks the
 * signature, installation, status, expiry, edition and grace period in that order, and the first
 * failure ends the check with a denial carrying a localized message. Every denial after the
 * signature check also returns the lease. A lease that passes every check is allowed, and the
 * result can still ask for an online check.
 */
namespace AccountingSuite.Licensing;

/// <summary>Client-side decision layer: signature → installation → status → expiry → edition → grace.</summary>
public sealed class LicenseValidator(LicenseCryptography cryptography, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// Any TimeProvider can be passed in to fix the current time, and when none is given the system
    /// clock is used.
    /// </summary>
    private readonly TimeProvider _clock = timeProvider ?? TimeProvider.System;

    public LicenseValidationResult Validate(
        SignedLicenseEnvelope envelope,
        string publicKeyPem,
        string installationId,
        LicenseEdition requiredEdition)
    {
        // A lease that verifies but comes back null is still treated as an invalid signature.
        if (!cryptography.TryVerify(envelope, publicKeyPem, out var lease) || lease is null)
        {
            return Deny(LicenseFailure.InvalidSignature, "Лицензът няма валиден цифров подпис.");
        }

        if (!string.Equals(lease.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))
        {
            return Deny(LicenseFailure.WrongInstallation, "Лицензът е издаден за друга инсталация.", lease);
        }

        if (lease.Status is LicenseStatus.Revoked or LicenseStatus.Suspended)
        {
            return Deny(LicenseFailure.Blocked, lease.BlockReason ?? "Лицензът е блокиран.", lease);
        }

        var now = _clock.GetUtcNow();
        // Expiry is strict, so the lease is still valid at the exact ValidUntilUtc instant. An
        // Expired status denies even when the date has not passed yet.
        if (lease.Status == LicenseStatus.Expired || now > lease.License.ValidUntilUtc)
        {
            return Deny(LicenseFailure.Expired, "Срокът на лиценза е изтекъл.", lease);
        }

        if (lease.License.Edition != requiredEdition)
        {
            return Deny(LicenseFailure.EditionNotAllowed, "Лицензът е за друго издание на AccountingSuite.", lease);
        }

        if (now > lease.GraceUntilUtc)
        {
            return Deny(LicenseFailure.OnlineCheckRequired, "Необходима е успешна онлайн проверка на лиценза.", lease);
        }

        return new LicenseValidationResult(
            IsAllowed: true,
            Failure: LicenseFailure.None,
            Message: "Лицензът е валиден.",
            Lease: lease,
            OnlineCheckDue: now >= lease.NextCheckAtUtc);
    }

    private static LicenseValidationResult Deny(LicenseFailure failure, string message, LicenseLease? lease = null)
        => new(false, failure, message, lease);
}
