namespace AccountingSuite.Licensing;

/// <summary>The id of one installation, made once and kept in a file in its directory.</summary>
public sealed class InstallationIdentity(string installationDirectory)
{
    private readonly string _path = Path.Combine(installationDirectory, "installation.id");

    public string GetOrCreate()
    {
        if (File.Exists(_path))
        {
            var existing = File.ReadAllText(_path).Trim();
            if (existing.Length > 0) return existing;
        }

        var created = Guid.NewGuid().ToString();
        Directory.CreateDirectory(installationDirectory);
        File.WriteAllText(_path, created);
        return created;
    }
}
