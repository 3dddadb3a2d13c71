namespace AccountingSuite.Licensing;

/// <summary>What the server returns after a successful activation or heartbeat check.</summary>
public sealed record SignedLicenseEnvelope(string Algorithm, string Payload, string Signature);

/// <summary>
/// Result of one validation; Lease is kept on denials after the signature check, and OnlineCheckDue
/// is only set when allowed.
/// </summary>
public sealed record LicenseValidationResult(
    bool IsAllowed,
    LicenseFailure Failure,
    string Message,
    LicenseLease? Lease = null,
    bool OnlineCheckDue = false);
