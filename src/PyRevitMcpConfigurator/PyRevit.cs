using System.Net.Sockets;

namespace PyRevitMcpConfigurator;

/// <summary>Where pyRevit keeps its settings and extensions.</summary>
internal static class PyRevitLocator
{
    /// <summary>%APPDATA%\pyRevit.</summary>
    public static string AppDataRoot => Path.Combine(ConfigProbe.AppData, "pyRevit");

    public static bool IsInstalled
        => Directory.Exists(AppDataRoot) || Directory.Exists(Path.Combine(ConfigProbe.AppData, "pyRevit-Master"));

    public static string ConfigIniPath => Path.Combine(AppDataRoot, "pyRevit_config.ini");

    /// <summary>
    /// The installed extension's main.py: in a folder directly under Extensions that holds
    /// main.py next to revit-mcp-python.extension, as the extension's repository is laid out.
    /// </summary>
    public static string? FindMainPy()
    {
        string extensions = Path.Combine(AppDataRoot, "Extensions");
        if (!Directory.Exists(extensions))
        {
            return null;
        }
        return Directory.EnumerateDirectories(extensions)
            .OrderBy(d => d)
            .Where(d => Directory.Exists(Path.Combine(d, "revit-mcp-python.extension")))
            .Select(d => Path.Combine(d, "main.py"))
            .FirstOrDefault(File.Exists);
    }
}

/// <summary>The [routes] section of pyRevit_config.ini, which turns pyRevit's Routes server on.</summary>
internal static class RoutesConfig
{
    private static readonly (string Key, string Value)[] Wanted = [("enabled", "true"), ("port", "48884")];

    /// <summary>
    /// Makes [routes] hold enabled = true and port = 48884. Returns one entry per key changed,
    /// empty when nothing was; writes only then, and not on a dry run.
    /// </summary>
    public static List<string> Apply(string configIni, bool dryRun, bool backup, out string? backupPath)
    {
        backupPath = null;
        string text = File.ReadAllText(configIni);
        string newline = text.Contains("\r\n") ? "\r\n" : Environment.NewLine;
        List<string> lines = text.TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var changes = new List<string>();

        int section = lines.FindIndex(l => l.Trim().Equals("[routes]", StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
            {
                lines.Add("");
            }
            lines.Add("[routes]");
            section = lines.Count - 1;
        }
        int end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0)
        {
            end = lines.Count;
        }
        int insertAt = end;
        while (insertAt > section + 1 && lines[insertAt - 1].Trim().Length == 0)
        {
            insertAt--;
        }

        foreach (var (key, value) in Wanted)
        {
            string line = key + " = " + value;
            int at = lines.FindIndex(section + 1, insertAt - section - 1,
                l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase) && l.Contains('='));
            if (at < 0)
            {
                lines.Insert(insertAt++, line);
                changes.Add(line);
            }
            else if (!lines[at][(lines[at].IndexOf('=') + 1)..].Trim().Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                lines[at] = line;
                changes.Add(line);
            }
        }

        if (changes.Count > 0 && !dryRun)
        {
            backupPath = FileBackup.Write(configIni, string.Join(newline, lines) + newline, backup);
        }
        return changes;
    }
}

/// <summary>Whether pyRevit's Routes server answers on this machine.</summary>
internal static class RoutesProbe
{
    public static bool IsListening(int timeoutMs)
    {
        try
        {
            using var client = new TcpClient();
            return client.ConnectAsync("127.0.0.1", 48884).Wait(timeoutMs) && client.Connected;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
