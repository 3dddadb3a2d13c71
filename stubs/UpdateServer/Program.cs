// Stand-in for the update server, for trying the library here; it is not the publisher's server.
// It offers the newest package in a releases folder, named <Edition>-<Channel>-<Version>.zip, as a
// manifest signed with the publisher's private key, and serves the package's bytes.
// Run: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5080 --Releases <folder> --PrivateKey <key.pem>
using System.Security.Cryptography;
using AccountingSuite.Licensing;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var releases = Path.GetFullPath(app.Configuration["Releases"] ?? "releases");
var privateKeyPem = File.ReadAllText(app.Configuration["PrivateKey"] ?? "update-private.pem");

app.MapPost("/updates/check", (UpdateCheckRequest request) =>
{
    var newest = Directory.EnumerateFiles(releases, "*.zip")
        .Select(path => (Path: path, Parts: Path.GetFileNameWithoutExtension(path).Split('-', 3)))
        .Where(package => package.Parts.Length == 3
            && package.Parts[0] == request.Edition.ToString()
            && package.Parts[1] == request.Channel.ToString())
        .Select(package => (package.Path, package.Parts, Version: Version.TryParse(package.Parts[2], out var version) ? version : null))
        .Where(package => package.Version is not null)
        .OrderByDescending(package => package.Version)
        .FirstOrDefault();
    if (newest.Path is null) return Results.NoContent();

    var file = new FileInfo(newest.Path);
    using var stream = file.OpenRead();
    var manifest = new UpdateManifest(
        0, newest.Parts[2], file.LastWriteTimeUtc, request.Channel, UpdateRequirement.Optional, null, request.Edition,
        "0.0", file.Length, Convert.ToHexString(SHA256.HashData(stream)), "updates/packages/" + file.Name, []);
    return Results.Ok(new UpdateManifestCryptography().Sign(manifest, privateKeyPem));
});

app.MapGet("/updates/packages/{name}", (string name) =>
{
    var path = Path.Combine(releases, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/zip") : Results.NotFound();
});

app.Run();
