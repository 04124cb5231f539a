using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>The claude CLI - used for Claude Code because that is what it writes to.</summary>
internal static class ClaudeCli
{
    /// <summary>
    /// User scope registers the server for the current user rather than for one project.
    /// </summary>
    private const string Scope = "user";
    private const string ServerName = "Revit Connector";

    /// <summary>Whether the claude CLI is on PATH, and its version.</summary>
    public static bool IsAvailable(out string? version) => Shell.Exists("claude", out version, "--version");

    /// <summary>Servers the CLI knows about, as name -> the text it printed about them.</summary>
    public static List<(string Name, string Description)> List()
    {
        var servers = new List<(string, string)>();
        // A failed or non-zero run yields an empty list, so Configure then sweeps nothing.
        if (!Shell.TryRun("claude", ["mcp", "list"], out var code, out var output, timeoutMs: 120000) || code != 0)
            return servers;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            // Skips the progress line the CLI prints before the list itself.
            if (line.Length == 0 || line.StartsWith("Checking", StringComparison.OrdinalIgnoreCase)) continue;
            var colon = line.IndexOf(':');
            // A line with no colon, or one starting with a colon, has no name and is skipped. The
            // name ends at the first colon.
            if (colon <= 0) continue;
            servers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        return servers;
    }

    /// <summary>Remove a server by name. False with <paramref name="error"/> if it refuses.</summary>
    public static bool Remove(string name, out string? error)
    {
        error = null;
        if (!Shell.TryRun("claude", ["mcp", "remove", name], out var code, out var output, timeoutMs: 60000))
        {
            error = "could not run the claude CLI";
            return false;
        }
        if (code == 0) return true;
        error = FirstLine(output);
        return false;
    }

    /// <summary>
    /// Add a server from its JSON entry. Fails on a name that already exists,
    /// which is why <see cref="Configure"/> removes ours first.
    /// </summary>
    public static bool AddJson(string name, JsonObject entry, out string? error)
    {
        error = null;
        var json = entry.ToJsonString();
        if (!Shell.TryRun("claude", ["mcp", "add-json", name, json, "-s", Scope], out var code, out var output, timeoutMs: 60000))
        {
            error = "could not run the claude CLI";
            return false;
        }
        if (code == 0) return true;
        error = FirstLine(output);
        return false;
    }

    /// <summary>
    /// Point Claude Code at this bridge and sweep out every other server that
    /// already goes through PyRevit, whatever it is named. On failure nothing
    /// has been swept and ours is added back.
    /// </summary>
    public static bool Configure(string mainPy, bool dryRun, out List<string> removed, out string? error)
    {
        removed = new List<string>();
        error = null;

        var stale = List().Where(s => McpEntry.IsPyRevitServer(s.Name, s.Description)).Select(s => s.Name).ToList();
        // A dry run only reports what would be removed; the CLI is not touched.
        if (dryRun) { removed = stale; return true; }

        // Out of the way first, so the new registration is never a duplicate.
        var ours = stale.FirstOrDefault(n => n.Equals(ServerName, StringComparison.OrdinalIgnoreCase));
        // A failed Remove is ignored here. AddJson then fails on the duplicate, and nothing else
        // is swept.
        if (ours is not null) Remove(ours, out _);

        if (!AddJson(ServerName, ClaudeConfig.BuildServerEntry(mainPy), out error))
        {
            // Re-adds under the name as it was listed, using the entry being written now rather
            // than the one that was removed.
            if (ours is not null) AddJson(ours, ClaudeConfig.BuildServerEntry(mainPy), out _);
            return false;
        }

        // Ours is skipped by exact string. Each other stale server is removed on its own, and a
        // failure is only reported, not fatal.
        foreach (var name in stale.Where(n => n != ours))
        {
            if (Remove(name, out var why)) removed.Add(name);
            else Ui.Info($"could not remove \"{name}\": {why}");
        }
        return true;
    }

    private static string FirstLine(string text) =>
        text.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "unknown error";
}
