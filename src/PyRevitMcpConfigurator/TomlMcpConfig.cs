using System.Text.RegularExpressions;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Puts the server into Codex's config.toml as a [mcp_servers.&lt;name&gt;] table, line by
/// line, so every other line - comments included - stays as it was.
/// </summary>
internal static class TomlMcpConfig
{
    private static readonly Regex Header = new(@"^\s*\[\[?\s*([^\[\]]+?)\s*\]\]?\s*(#.*)?$");

    /// <summary>One table: its header line, and the line after its last key.</summary>
    private sealed record Table(int Start, int End, string? Server, bool IsSubTable);

    public static ConfigResult Apply(string path, string serverName, string mainPy, bool dryRun, bool backup)
    {
        bool exists = File.Exists(path);
        string text = exists ? File.ReadAllText(path) : "";
        string newline = text.Contains("\r\n") ? "\r\n" : Environment.NewLine;
        List<string> lines = text.Length == 0 ? new() : text.TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        List<Table> tables = FindTables(lines);

        var removed = tables
            .Where(t => t.Server is not null && t.Server != serverName)
            .GroupBy(t => t.Server!)
            .Where(g => McpEntry.IsPyRevitServer(g.Key, string.Join("\n", g.SelectMany(t => lines.Skip(t.Start).Take(t.End - t.Start)))))
            .Select(g => g.Key)
            .ToList();

        string[] ours =
        [
            $"[mcp_servers.{serverName}]",
            "command = \"uv\"",
            "args = [" + string.Join(", ", McpEntry.CommandLine(mainPy).Skip(1).Select(Quote)) + "]",
        ];

        var result = new List<string>();
        bool replacing = false;
        for (int i = 0; i < lines.Count; i++)
        {
            Table? table = tables.FirstOrDefault(t => t.Start == i);
            if (table is not null && table.Server is not null && (removed.Contains(table.Server) || (table.Server == serverName && !table.IsSubTable)))
            {
                if (table.Server == serverName)
                {
                    result.AddRange(ours);
                    replacing = true;
                }
                i = table.End - 1;
                while (table.Server != serverName && i + 1 < lines.Count && lines[i + 1].Trim().Length == 0)
                {
                    i++;
                }
                continue;
            }
            result.Add(lines[i]);
        }
        if (!replacing)
        {
            if (result.Count > 0 && result[^1].Trim().Length > 0)
            {
                result.Add("");
            }
            result.AddRange(ours);
        }

        string? backupPath = dryRun ? null : FileBackup.Write(path, string.Join(newline, result) + newline, backup);
        return new ConfigResult(ConfigResult.ActionFor(replacing, dryRun), removed, backupPath);
    }

    /// <summary>
    /// Every table, with the server it belongs to when it is under mcp_servers. A table ends
    /// at its last key: the blank lines and comments before the next header are left alone.
    /// </summary>
    private static List<Table> FindTables(List<string> lines)
    {
        var starts = Enumerable.Range(0, lines.Count).Where(i => Header.IsMatch(lines[i])).ToList();
        var tables = new List<Table>();
        for (int n = 0; n < starts.Count; n++)
        {
            int start = starts[n];
            int end = n + 1 < starts.Count ? starts[n + 1] : lines.Count;
            while (end > start + 1 && (lines[end - 1].Trim().Length == 0 || lines[end - 1].TrimStart().StartsWith('#')))
            {
                end--;
            }

            string name = Header.Match(lines[start]).Groups[1].Value;
            string? server = null;
            bool isSubTable = false;
            if (name.StartsWith("mcp_servers."))
            {
                string rest = name["mcp_servers.".Length..].Trim();
                int close = rest.StartsWith('"') ? rest.IndexOf('"', 1) : -1;
                server = close > 0 ? rest[1..close] : rest.Split('.')[0].Trim();
                isSubTable = (close > 0 ? rest[(close + 1)..] : rest[server.Length..]).Trim().Length > 0;
            }
            tables.Add(new Table(start, end, server, isSubTable));
        }
        return tables;
    }

    /// <summary>A TOML basic string: backslashes (Windows paths) and quotes escaped.</summary>
    private static string Quote(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
