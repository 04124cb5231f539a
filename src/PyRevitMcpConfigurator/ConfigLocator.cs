namespace PyRevitMcpConfigurator;

/// <summary>Where the Claude products keep their MCP servers.</summary>
internal static class ConfigLocator
{
    private const string DesktopFileName = "claude_desktop_config.json";

    /// <summary>Claude Desktop's config: %APPDATA%\Claude\claude_desktop_config.json.</summary>
    public static string DesktopDefault => Path.Combine(ConfigProbe.AppData, "Claude", DesktopFileName);

    /// <summary>Claude Code's user config: ~/.claude.json.</summary>
    public static string CodeDefault => Path.Combine(ConfigProbe.Home, ".claude.json");

    /// <summary>
    /// The Claude configs that exist, each once: Desktop's (and the Microsoft Store build's
    /// redirected copy), then Claude Code's. With <paramref name="follow"/> a symbolic link is
    /// reported at its target.
    /// </summary>
    public static List<ClaudeConfigFile> Discover(bool follow)
    {
        var candidates = new List<(string Path, ClaudeKind Kind, string Source)>
        {
            (DesktopDefault, ClaudeKind.DesktopJson, "%APPDATA%\\Claude"),
        };
        string packages = Path.Combine(ConfigProbe.LocalAppData, "Packages");
        if (Directory.Exists(packages))
        {
            foreach (string package in Directory.EnumerateDirectories(packages, "Claude_*"))
            {
                candidates.Add((Path.Combine(package, "LocalCache", "Roaming", "Claude", DesktopFileName), ClaudeKind.DesktopJson, "Microsoft Store build"));
            }
        }
        candidates.Add((CodeDefault, ClaudeKind.CodeJson, "~/.claude.json"));

        var found = new List<ClaudeConfigFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, kind, source) in candidates)
        {
            if (!File.Exists(path))
            {
                continue;
            }
            string real = Path.GetFullPath(follow ? new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? path : path);
            if (seen.Add(real))
            {
                found.Add(new ClaudeConfigFile(real, kind, source));
            }
        }
        return found;
    }
}
