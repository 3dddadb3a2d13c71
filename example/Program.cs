/*
 * Runs the licensing library from the command line in one of two modes, chosen by matching `args`
 * against list patterns. The `license` mode validates the installation's licence at startup,
 * prints the outcome and any lease, and exits 0 if allowed or 1 if not. The `update` mode asks a
 * check endpoint for a signed manifest newer than the current version, then downloads the package
 * with console progress. Both modes share one HttpClient. Any other argument list prints the usage
 * text to standard error and exits 2.
 */
using AccountingSuite.Licensing;

const string Usage = """
    example license <edition> <version> <public-key.pem> <license-file> <installation-dir> [check-endpoint]
    example update <edition> <current-version> <update-public-key.pem> <installation-dir> <check-endpoint> <server-base> <download-dir> [channel]
    """;

using var http = new HttpClient();
switch (args)
{
    // The `..` slice takes whatever follows the fixed arguments, and the guard accepts at most one
    // of them. Seven arguments give one trailing value, used as the check endpoint; eight or more
    // fall through to the default case.
    case ["license", var edition, var version, var keyFile, var licenseFile, var installationDir, .. var rest] when rest.Length <= 1:
    {
        // Enforcement is switched on here, and the key file is read as PEM text. Without a
        // trailing argument, no check endpoint is passed.
        var options = new LicenseRuntimeOptions(true, File.ReadAllText(keyFile), licenseFile, installationDir,
            rest.Length == 1 ? new Uri(rest[0]) : null);
        // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not an
        // edition.
        var result = await new LicenseManager(options, http).ValidateStartupAsync(Enum.Parse<LicenseEdition>(edition), version);
        Console.WriteLine($"{result.Failure}: {result.Message}");
        if (result.Lease is { } lease)
        {
            Console.WriteLine($"{lease.License.Customer}, valid until {lease.License.ValidUntilUtc?.ToString("u") ?? "no end date"}");
        }
        return result.IsAllowed ? 0 : 1;
    }
    case ["update", var edition, var version, var keyFile, var installationDir, var checkEndpoint, var serverBase, var downloadDir, .. var rest] when rest.Length <= 1:
    {
        var options = new UpdateRuntimeOptions(new Uri(checkEndpoint), new Uri(serverBase),
            rest.Length == 1 ? Enum.Parse<ReleaseChannel>(rest[0]) : ReleaseChannel.Stable);
        var installationId = new InstallationIdentity(installationDir).GetOrCreate();
        var client = new UpdateClient(http);
        var manifest = await client.CheckAsync(options.CheckEndpoint,
            new UpdateCheckRequest(installationId, version, Enum.Parse<LicenseEdition>(edition), options.Channel), File.ReadAllText(keyFile));
        if (manifest is null)
        {
            Console.WriteLine("No newer release.");
            return 0;
        }

        Console.WriteLine($"Offered {manifest.Version} ({manifest.Requirement}).");
        var path = await client.DownloadAsync(options.ServerBaseUri, manifest, installationId, downloadDir, progress: new ConsoleProgress());
        // The progress output ends with a carriage return and no newline, so the leading newline
        // keeps the saved path off that line.
        Console.WriteLine($"\nSaved {path}");
        return 0;
    }
    default:
        Console.Error.WriteLine(Usage);
        return 2;
}

/// <summary>Reports on the downloading thread, so the last percent is printed before the saved path.</summary>
internal sealed class ConsoleProgress : IProgress<UpdateDownloadProgress>
{
    public void Report(UpdateDownloadProgress value) => Console.Write($"\r{value.Percent:0}% ({value.BytesReceived} bytes)");
}
