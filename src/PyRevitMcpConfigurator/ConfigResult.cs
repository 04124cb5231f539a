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

/// <summary>The timestamped copy kept beside a file before it is rewritten.</summary>
internal static class FileBackup
{
    public static string Make(string path)
    {
        string backup = $"{path}.{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        File.Copy(path, backup, overwrite: true);
        return backup;
    }
}
