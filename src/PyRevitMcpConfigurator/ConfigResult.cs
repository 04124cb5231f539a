namespace PyRevitMcpConfigurator;

/// <summary>
/// What one config write did: <see cref="Action"/> reads as "{Action} "name" in path",
/// plus the stale pyRevit servers taken out and the backup made.
/// </summary>
internal sealed record ConfigResult(string Action, List<string> Removed, string? BackupPath)
{
    public static string ActionFor(bool existed, bool dryRun)
        => (dryRun ? "would " : "") + (existed ? (dryRun ? "update" : "updated") : (dryRun ? "add" : "added"));
}

/// <summary>Rewrites a config file, keeping a timestamped copy of what was there beside it.</summary>
internal static class FileBackup
{
    /// <summary>Writes <paramref name="text"/>, after the .bak when asked and the file exists; returns the .bak's path.</summary>
    public static string? Write(string path, string text, bool backup)
    {
        string? backupPath = null;
        if (backup && File.Exists(path))
        {
            backupPath = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
            File.Copy(path, backupPath, overwrite: true);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, text);
        return backupPath;
    }
}
