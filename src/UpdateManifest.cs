namespace AccountingSuite.Licensing;

/// <summary>A release note section shown with an update.</summary>
public sealed record ReleaseNoteSection(string Title, string[] Items);

/// <summary>The description of a release as carried in a signed update manifest.</summary>
public sealed record UpdateManifest(
    int ReleaseId,
    string Version,
    DateTimeOffset ReleasedAtUtc,
    ReleaseChannel Channel,
    UpdateRequirement Requirement,
    DateTimeOffset? RequiredAfterUtc,
    LicenseEdition Edition,
    string MinimumVersion,
    long PackageSize,
    string PackageSha256,
    string DownloadPath,
    ReleaseNoteSection[] Notes);
