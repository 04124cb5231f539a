using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// OpenCode. Its schema is served at https://opencode.ai/config.json - that URL
/// is passed as the seed for a new config file.
/// </summary>
internal sealed class OpenCodeAgent : JsonAgent
{
    private const string SchemaUrl = "https://opencode.ai/config.json";

    public override string Id => "opencode";
    public override string DisplayName => "OpenCode";
    public override string ServerName => "revit-connector";

    protected override IReadOnlyList<string> NodePath => ["mcp"];

    protected override string DefaultPath => OpenCodeLocator.Default;

    protected override IEnumerable<(string Path, string Source)> Candidates() => OpenCodeLocator.Candidates();

    // A local (stdio) server is { type, command, enabled }; its array `command`
    // is the whole argv, not a command plus args.
    protected override JsonObject BuildEntry(string mainPy)
    {
        // enabled is set to true so the written entry is active without further edits.
        return new JsonObject
        {
            ["type"] = "local",
            ["command"] = McpEntry.CommandLineJson(mainPy),
            ["enabled"] = true,
        };
    }

    protected override JsonObject Seed => new() { ["$schema"] = SchemaUrl };

    protected override string RestartNote =>
        "config is read when a session starts - quit any running `opencode` and start it again.";

    /// <summary>
    /// Marker dirs let OpenCode count as installed even when it is not on PATH and has no config
    /// yet.
    /// </summary>
    public override AgentDetection Detect() =>
        DetectByPathAndConfig("opencode",
            Path.Combine(ConfigProbe.Home, ".local", "share", "opencode"),
            Path.Combine(ConfigProbe.LocalAppData, "opencode"),
            Path.Combine(ConfigProbe.Home, ".config", "opencode"),
            Path.Combine(ConfigProbe.AppData, "opencode"));
}

/// <summary>
/// Where opencode looks for its config: OPENCODE_CONFIG (a single file), then
/// its config directories.
/// </summary>
internal static class OpenCodeLocator
{
    public const string FileName = "opencode.json";
    public const string AltFileName = "opencode.jsonc";

    /// <summary>XDG first, then ~/.config and %APPDATA%.</summary>
    private static IEnumerable<(string Dir, string Source)> ConfigDirs()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An unset or blank XDG_CONFIG_HOME is skipped rather than combined into a relative path.
        if (!string.IsNullOrWhiteSpace(xdg))
            yield return (Path.Combine(xdg, "opencode"), "XDG_CONFIG_HOME");
        yield return (Path.Combine(ConfigProbe.Home, ".config", "opencode"), "~/.config");
        yield return (Path.Combine(ConfigProbe.AppData, "opencode"), "%APPDATA%");
    }

    /// <summary>Where a new config goes when none is found.</summary>
    public static string Default
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("OPENCODE_CONFIG");
            // OPENCODE_CONFIG names the file itself, made absolute against the current directory.
            if (!string.IsNullOrWhiteSpace(env)) return Path.GetFullPath(env);

            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Follows the first two ConfigDirs entries; %APPDATA% is never the default.
            var dir = string.IsNullOrWhiteSpace(xdg) ? Path.Combine(ConfigProbe.Home, ".config", "opencode") : Path.Combine(xdg, "opencode");
            return Path.Combine(dir, FileName);
        }
    }

    public static IEnumerable<(string Path, string Source)> Candidates()
    {
        var env = Environment.GetEnvironmentVariable("OPENCODE_CONFIG");
        if (!string.IsNullOrWhiteSpace(env))
            yield return (env, "OPENCODE_CONFIG");

        foreach (var (dir, source) in ConfigDirs())
        {
            // Both tolerated, .jsonc first.
            yield return (Path.Combine(dir, AltFileName), source);
            // Each dir gives two candidates, and this order is the search order. Candidates need
            // not exist.
            yield return (Path.Combine(dir, FileName), source);
        }
    }
}
