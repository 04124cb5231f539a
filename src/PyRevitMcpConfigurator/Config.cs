namespace PyRevitMcpConfigurator;

/// <summary>
/// A config file location, with where it was found.
/// </summary>
internal sealed record AgentConfigFile(string Path, string Source)
{
    public bool Exists => File.Exists(Path);

    public override string ToString() => $"{Path}  ({Source})";
}

/// <summary>Well-known locations, probed by the agents that have one.</summary>
static class ConfigProbe
{
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// Drops duplicates (the same file reached via two candidates), then keeps
    /// what actually exists.
    /// </summary>
    /// <param name="candidates">path to try, with where it came from</param>
    public static List<AgentConfigFile> Existing(IEnumerable<(string Path, string Source)> candidates)
    {
        var found = new List<AgentConfigFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (path, source) in candidates)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch
            {
                continue;
            }

            // missing, or the same file an earlier candidate already gave
            if (!File.Exists(full) || !seen.Add(full))
            {
                continue;
            }

            found.Add(new AgentConfigFile(full, source));
        }

        return found;
    }

    /// <summary>Writes a path relative to the user profile when it can.</summary>
    public static string Short(string path)
        => path.StartsWith(Home, StringComparison.OrdinalIgnoreCase)
            ? "~" + path.Substring(Home.Length)
            : path;

    /// <summary>
    /// Findability output for formats (TOML, YAML) that are not parsed as JSON -
    /// a substring probe for the known server names and for the marker of the
    /// section that holds them.
    /// </summary>
    public static void ReportEntry(string path, string marker, string? label = null)
    {
        label ??= marker;

        try
        {
            var text = File.ReadAllText(path);
            var hasNode = text.Contains(marker, StringComparison.OrdinalIgnoreCase);

            var detail = McpEntry.KnownNames.Any(n => text.Contains(n, StringComparison.OrdinalIgnoreCase))
                || text.Contains("mcp-server-for-revit-python", StringComparison.OrdinalIgnoreCase)
                ? "already has a pyRevit MCP entry"
                : hasNode
                    ? $"has a {label} node, no pyRevit entry"
                    : $"no {label} node yet";

            Ui.Info(detail);
        }
        catch (Exception ex)
        {
            Ui.Warn("could not read it: " + ex.Message);
        }
    }
}
