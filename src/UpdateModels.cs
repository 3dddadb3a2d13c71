/*
 * Carries update check inputs, endpoint settings and download progress.
 */
namespace AccountingSuite.Licensing;

public sealed record UpdateCheckRequest(string InstallationId, string CurrentVersion, LicenseEdition Edition, ReleaseChannel Channel);
public sealed record UpdateRuntimeOptions(Uri CheckEndpoint, Uri ServerBaseUri, ReleaseChannel Channel = ReleaseChannel.Stable);

public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// 512 of 2048 bytes gives 25.0; null or non-positive totals give null instead of dividing by
    /// zero.
    /// </summary>
    public double? Percent => TotalBytes is > 0 ? BytesReceived * 100.0 / TotalBytes.Value : null;
}
