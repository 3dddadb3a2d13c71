/*
 * Declares license edition, status and failure value sets; None is first, so it is
 * LicenseFailure's default value.
 */
namespace AccountingSuite.Licensing;

public enum LicenseEdition
{
    Sqlite,
    SqlServer,
    Invoice
}

public enum LicenseStatus
{
    Active,
    Suspended,
    Revoked,
    Expired
}

public enum LicenseFailure
{
    None,
    EnforcementNotConfigured,
    Missing,
    Malformed,
    InvalidSignature,
    WrongInstallation,
    Blocked,
    Expired,
    OnlineCheckRequired,
    EditionNotAllowed
}
