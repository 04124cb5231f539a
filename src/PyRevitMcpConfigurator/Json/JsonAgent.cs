using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Base for agents whose MCP servers sit in one JSON file. Subclasses supply candidate paths, the
/// node path and the entry shape.
/// </summary>
internal abstract class JsonAgent : Agent
{
    protected abstract IEnumerable<(string Path, string Source)> Candidates();
    protected abstract string DefaultPath { get; }
    protected abstract IReadOnlyList<string> NodePath { get; }
    protected abstract JsonObject BuildEntry(string mainPy);
    protected virtual JsonObject? Seed => null;
    protected abstract string RestartNote { get; }

    /// <summary>
    /// Last segment of NodePath, e.g. ["mcp", "servers"] -&gt; "servers". Describe uses it to
    /// report the existing entry.
    /// </summary>
    private string ServersKey => NodePath[^1];

    /// <summary>
    /// Cached on the first call, so Plan and Configure act on the same files.
    /// </summary>
    private List<AgentConfigFile>? _targets;

    protected List<AgentConfigFile> Discover() => ConfigProbe.Existing(Candidates());

    private List<AgentConfigFile> Targets(Options options)
    {
        if (_targets is not null) return _targets;

        if (options.ConfigPath is not null)
        {
            // --config replaces discovery entirely; only that file is written.
            _targets = new() { new(Path.GetFullPath(options.ConfigPath), "--config") };
            return _targets;
        }

        // Default: update every server file already in place; none yet means
        // write a fresh one at the conventional place.
        var found = Discover();
        // Every file found is updated, not just the first.
        _targets = found.Count > 0 ? found : new() { new(DefaultPath, "default") };
        return _targets;
    }

    public override IReadOnlyList<string> Plan(Options options)
    {
        var lines = new List<string>();
        foreach (var target in Targets(options))
        {
            lines.Add($"{target.Path}  (found via {target.Source}" +
                      $"{(target.Exists ? "" : ", will be created")})");
            // JsonMcpConfig keeps the timestamped backup, so the comments are
            // still there - name the file, they are what you would lose.
            if (target.Exists && JsonMcpConfig.HasComments(target.Path))
                lines.Add($"  note: comments in {Path.GetFileName(target.Path)} are dropped when it is rewritten (the .bak keeps the original)");
        }
        return lines;
    }

    public override void Configure(string mainPy, Options options, List<string> warnings)
    {
        foreach (var target in Targets(options))
        {
            // Warned only for real writes; a dry run leaves the comments in place.
            if (target.Exists && JsonMcpConfig.HasComments(target.Path) && !options.DryRun)
                warnings.Add($"Comments in {target.Path} were dropped when it was rewritten - the timestamped .bak " +
                             "next to it still has them.");
            // Backup defaults to on when the option is not given.
            WriteConfig(target.Path, mainPy, options.DryRun, options["backup"] ?? true);
        }
    }

    public override bool SupportsManualConfigPick => true;

    public override string? ConfigPickerDirectory => Path.GetDirectoryName(DefaultPath);

    /// <summary>
    /// dryRun is passed as false, so a picked file is always written.
    /// </summary>
    public override void ConfigureFile(string path, string mainPy, Options options) =>
        WriteConfig(path, mainPy, false, options["backup"] ?? true);

    public override void AfterConfigure(Options options, List<string> warnings)
    {
        Ui.Step(DisplayName);
        Ui.Info(RestartNote);
    }

    public override void Describe()
    {
        // Rescans instead of using the cached targets, and never lists the default path as found.
        var found = Discover();
        if (found.Count == 0)
        {
            Ui.Warn($"none found. Run {DisplayName} once so it writes a config, then re-run.");
            Ui.Info($"the default path would be {DefaultPath}");
            return;
        }
        foreach (var file in found)
        {
            Ui.Ok($"{file}");
            ConfigProbe.ReportEntry(file.Path, ServersKey);
        }
    }

    private void WriteConfig(string path, string mainPy, bool dryRun, bool backup)
    {
        var result = JsonMcpConfig.Apply(
            path: path,
            nodePath: NodePath,
            serverName: ServerName,
            entry: BuildEntry(mainPy),
            dryRun: dryRun,
            backup: backup,
            seed: Seed);
        foreach (var removed in result.Removed)
            Ui.Info($"removed stale server \"{removed}\" from {Path.GetFileName(path)}");
        if (result.BackupPath is not null) Ui.Info($"backup: {result.BackupPath}");
        Ui.Ok($"{result.Action} \"{ServerName}\" in {path}");
    }

    /// <summary>
    /// Detected when the executable is on PATH, a config already exists, or
    /// one of the marker directories is present.
    /// </summary>
    protected AgentDetection DetectByPathAndConfig(string executable, params string[] markerDirs)
    {
        var onPath = Shell.Exists(executable, out var version, "--version");
        var found = Discover();
        // Checks run in a fixed order: PATH plus config, PATH only, config only, then marker dirs.
        // Only the first config found is named.
        if (onPath && found.Count > 0)
            return new AgentDetection(true, $"{version}, config at {ConfigProbe.Short(found[0].Path)}");
        if (onPath)
            return new AgentDetection(true, $"{version}, no config written yet");
        if (found.Count > 0)
            return new AgentDetection(true, $"config at {ConfigProbe.Short(found[0].Path)}, not on PATH");
        // Marker dirs are consulted only when neither PATH nor a config matched.
        if (!markerDirs.Any(Directory.Exists))
            return new AgentDetection(false, "not detected");
        return new AgentDetection(true, "found, no config written yet");
    }
}
