namespace EvbeFen.BilingualManager;

/// <summary>
/// Keeps the license token and the runtime host's license snapshot in the product's local app data
/// folder, the one that also holds the updates folder.
/// </summary>
internal sealed class LicenseStore
{
    private readonly string _tokenPath;
    private readonly string _bootstrapPath;

    internal LicenseStore(string? root = null)
    {
        root ??= Path.Combine(AppPaths.LocalApplicationData, "GriptapeNodesBilingual");
        _tokenPath = Path.Combine(root, "license.token");
        _bootstrapPath = Path.Combine(root, "runtime-license.json");
    }

    internal string? Read() => File.Exists(_tokenPath) ? File.ReadAllText(_tokenPath).Trim() : null;

    internal void Write(string token) => WriteAtomically(_tokenPath, token);

    internal void Delete() => DeleteIfExists(_tokenPath);

    internal void WriteRuntimeBootstrap(string json) => WriteAtomically(_bootstrapPath, json);

    internal void DeleteRuntimeBootstrap() => DeleteIfExists(_bootstrapPath);

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Written to a unique temp file and then moved over the target, so readers never see a partial
    /// file; the temp file is removed if the move did not happen.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempFile = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(tempFile, content);
            File.Move(tempFile, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
        }
    }
}
