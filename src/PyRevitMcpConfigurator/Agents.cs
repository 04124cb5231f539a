/*
 * Wires the Revit MCP server into the config of four assistants: Claude, Codex, Gemini CLI and
 * Antigravity. Each agent works out its target files once per instance and caches them, so Plan,
 * Configure and Describe report and write the same list. Claude and Codex implement Agent
 * directly. Claude can hand the Claude Code side to the claude CLI and falls back to writing the
 * file if the CLI declines. Codex edits TOML under CODEX_HOME, while Gemini and Antigravity only
 * supply paths, the entry shape and a restart note to the shared JsonAgent.
 */
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Claude Desktop and Claude Code: the same mcpServers schema as everything
/// else, but two files, and a CLI for Code. This class also owns the restart
/// flow for Claude Desktop.
/// </summary>
sealed class ClaudeAgent : Agent
{
    /// <summary>
    /// Null until the first Targets call, after which it is reused for the rest of the run; options
    /// passed in later calls are ignored for resolution.
    /// </summary>
    private List<ClaudeConfigFile>? _targets;
    /// <summary>
    /// Only meaningful after Targets has run, which sets it together with _targets; read it before
    /// that and it is still false.
    /// </summary>
    private bool _useCli;

    public override string Id => "claude";

    public override string DisplayName => "Claude";

    /// <summary>
    /// Used only in messages here, because neither ClaudeConfig.Apply nor ClaudeCli.Configure is
    /// passed it.
    /// </summary>
    public override string ServerName => "Revit Connector";

    public override AgentDetection Detect()
    {
        var found = ConfigLocator.Discover(follow: true);
        var cli = ClaudeCli.IsAvailable(out var cliPath);

        if (found.Count > 0)
        {
            // Distinct kinds are sorted by enum value and lowercased, so one Desktop and one Code
            // file read like "codejson + desktopjson, 2 configs found" (in enum order); a single
            // file gives "1 config".
            var kinds = string.Join(" + ", found.Select(f => f.Kind).Distinct().OrderBy(k => k).Select(k => k.ToString().ToLowerInvariant()));
            return new AgentDetection(true, $"{kinds}, {found.Count} config{(found.Count == 1 ? "" : "s")} found");
        }

        // With no config, the claude CLI alone still counts as detected.
        if (!cli)
        {
            return new AgentDetection(false, "not detected");
        }

        return new AgentDetection(true, "claude CLI on PATH, no config written yet");
    }

    public override IReadOnlyList<string> Plan(Options options)
    {
        var targets = Targets(options);
        var plan = new List<string>();

        foreach (var target in FileTargets(options))
        {
            // For example "C:\...\claude_desktop_config.json  (desktopjson, found via default,
            // will be created)".
            plan.Add($"{target.Path}  ({target.Kind.ToString().ToLowerInvariant()}, found via {target.Source}{(target.Exists ? "" : ", will be created")})");
        }

        if (_useCli)
        {
            plan.Add("Claude Code, via `claude mcp add-json ... -s user` (no path guessing)");
        }

        if (targets.Count == 0)
        {
            plan.Add("nothing to write to");
        }

        return plan;
    }

    public override void Configure(string mainPy, Options options, List<string> warnings)
    {
        // Kept because the CLI fallback below needs the CodeJson entries that FileTargets leaves
        // out.
        var targets = Targets(options);

        foreach (var target in FileTargets(options))
        {
            // A backup is made unless the backup option is explicitly false; an unset option still
            // backs up.
            WriteConfig(target.Path, mainPy, options.DryRun, backup: options["backup"] != false);
        }

        if (!_useCli)
        {
            return;
        }

        // On success the CLI has taken care of Claude Code, so no Code file is touched and the
        // method returns.
        if (ClaudeCli.Configure(mainPy, options.DryRun, out var removed, out var output))
        {
            foreach (var name in removed)
            {
                Ui.Info($"removed stale server \"{name}\" via the CLI");
            }

            Ui.Ok((options.DryRun ? "would add" : "added") + $" \"{ServerName}\" to Claude Code (user scope)");
            return;
        }

        // The CLI declined, so fall back to writing the Claude Code config file
        Ui.Info($"the claude CLI declined: {output}");

        // Writes the Code files the CLI path had skipped. If none were resolved, for example when
        // only a Desktop config was discovered, it writes the default Claude Code path instead.
        var fallback = targets.Where(t => t.Kind == ClaudeKind.CodeJson).ToList();
        if (fallback.Count == 0)
        {
            fallback = new List<ClaudeConfigFile> { new(ConfigLocator.CodeDefault, ClaudeKind.CodeJson, "default") };
        }

        foreach (var target in fallback)
        {
            WriteConfig(target.Path, mainPy, options.DryRun, backup: options["backup"] != false);
        }
    }

    // --- manual pick --------------------------------------------------------

    public override bool SupportsManualConfigPick => true;

    /// <summary>
    /// The folder that holds claude_desktop_config.json, the most useful place
    /// to start browsing when auto-detection found nothing.
    /// </summary>
    public override string ConfigPickerDirectory
        => Path.GetDirectoryName(ConfigLocator.DesktopDefault)!;

    /// <summary>
    /// A manually picked file is always written for real, ignoring dry run, and never goes through
    /// the CLI.
    /// </summary>
    public override void ConfigureFile(string path, string mainPy, Options options)
        => WriteConfig(path, mainPy, dryRun: false, backup: options["backup"] != false);

    // --- restart flow -------------------------------------------------------

    public override void AfterConfigure(Options options, List<string> warnings)
    {
        Ui.Step("Claude Desktop");

        if (!ClaudeApp.IsRunning)
        {
            Ui.Info("not running - it will read the new config the next time you start it.");
            return;
        }

        // Whether to restart is left to Ui.Offer, given the restart-claude option and the dry-run
        // flag. A decline adds a warning only outside dry run, since nothing was changed in a dry
        // run.
        if (Ui.Offer("Claude is running and only reloads its config on a cold start. Restart it now?",
            options["restart-claude"], options.DryRun))
        {
            if (ClaudeApp.Restart(out var message))
            {
                Ui.Ok("restarted");
            }
            else
            {
                // The failure message from Restart is followed by the manual steps.
                warnings.Add(message + " Close Claude from the tray and start it again.");
            }
        }
        else if (!options.DryRun)
        {
            warnings.Add("Claude is still running with the old config - fully quit and reopen it.");
        }
    }

    public override void Describe()
    {
        var found = ConfigLocator.Discover(follow: true);
        if (found.Count == 0)
        {
            Ui.Warn("none found. Start Claude once so it writes a config, then re-run.");
            Ui.Info($"the default Claude Desktop path would be {ConfigLocator.DesktopDefault}");
            Ui.Info($"the default Claude Code path would be    {ConfigLocator.CodeDefault}");
        }
        else
        {
            foreach (var candidate in found)
            {
                Ui.Ok(candidate.ToString());
                // A case-insensitive substring probe for the known server names and the
                // "mcpServers" key, not a JSON parse.
                ConfigProbe.ReportEntry(candidate.Path, "mcpServers");
            }
        }

        Ui.Step("Claude Desktop processes (what a restart would close)");
        // Lists only what a restart would close; the Claude Code CLI process is left out, as the
        // message below says.
        var running = ClaudeApp.DescribeRunning();
        if (running.Count == 0)
        {
            Ui.Info("none - the Claude Code CLI is also claude.exe, and is deliberately never touched.");
        }
        else
        {
            foreach (var line in running)
            {
                Ui.Ok(line);
            }
        }
    }

    private void WriteConfig(string path, string mainPy, bool dryRun, bool backup)
    {
        // ClaudeConfig.Apply does the edit; this method only reports stale servers it removed, any
        // backup path and the action taken.
        var result = ClaudeConfig.Apply(path, mainPy, dryRun, backup);

        foreach (var name in result.Removed)
        {
            Ui.Info($"removed stale server \"{name}\" from {Path.GetFileName(path)}");
        }

        if (result.BackupPath != null)
        {
            Ui.Info($"backup: {result.BackupPath}");
        }

        Ui.Ok($"{result.Action} \"{ServerName}\" in {path}");
    }

    private List<ClaudeConfigFile> Targets(Options options)
    {
        if (_targets != null)
        {
            return _targets;
        }

        _targets = Resolve(options);
        // The CLI is used only when the claude-cli option is not explicitly false, no --config
        // path was given, the target is not "desktop", and the CLI is found.
        _useCli = options["claude-cli"] != false && options.ConfigPath == null
            && options.Target != "desktop" && ClaudeCli.IsAvailable(out _);
        return _targets;
    }

    /// <summary>The files this run writes, after any CLI handling is accounted for.</summary>
    private List<ClaudeConfigFile> FileTargets(Options options)
    {
        var targets = Targets(options);
        // With the CLI in use, Code files are dropped because the CLI writes them. Discovered
        // Desktop and Code files therefore leave only the Desktop file here.
        return _useCli ? targets.Where(t => t.Kind != ClaudeKind.CodeJson).ToList() : targets;
    }

    /// <summary>
    /// Precedence is an explicit --config path, then discovered files filtered by target, then
    /// default paths; every branch returns at least one file.
    /// </summary>
    private static List<ClaudeConfigFile> Resolve(Options options)
    {
        ClaudeConfigFile Default(ClaudeKind kind)
            => kind == ClaudeKind.CodeJson
                ? new ClaudeConfigFile(ConfigLocator.CodeDefault, kind, "default")
                : new ClaudeConfigFile(ConfigLocator.DesktopDefault, kind, "default");

        if (options.ConfigPath != null)
        {
            var path = Path.GetFullPath(options.ConfigPath);
            // The kind comes from the file name alone: ".claude.json" in any case means Claude
            // Code, and any other name is treated as Desktop.
            var kind = Path.GetFileName(path).Equals(".claude.json", StringComparison.OrdinalIgnoreCase)
                ? ClaudeKind.CodeJson : ClaudeKind.DesktopJson;
            return [new ClaudeConfigFile(path, kind, "--config")];
        }

        var discovered = ConfigLocator.Discover(follow: true);
        // Only "desktop" and "code" filter; "both" and any other target value take every
        // discovered file.
        var matching = options.Target switch
        {
            "desktop" => discovered.Where(f => f.Kind == ClaudeKind.DesktopJson).ToList(),
            "code" => discovered.Where(f => f.Kind == ClaudeKind.CodeJson).ToList(),
            _ => discovered,
        };

        if (matching.Count > 0)
        {
            return matching;
        }

        // Nothing matched, so the defaults are used: "code" gives the Code path, "both" gives
        // both, and anything else gives the Desktop path.
        return options.Target switch
        {
            "code" => new List<ClaudeConfigFile> { Default(ClaudeKind.CodeJson) },
            "both" => new List<ClaudeConfigFile> { Default(ClaudeKind.DesktopJson), Default(ClaudeKind.CodeJson) },
            _ => new List<ClaudeConfigFile> { Default(ClaudeKind.DesktopJson) },
        };
    }
}

/// <summary>
/// Codex: TOML. What is here is detection (the CLI exists even before
/// config.toml does), discovery honouring CODEX_HOME, the restart note, and
/// the findability report.
/// </summary>
sealed class CodexAgent : Agent
{
    /// <summary>
    /// Cached like Claude's; the first Targets call fixes the list for the run.
    /// </summary>
    private List<AgentConfigFile>? _targets;

    public override string Id => "codex";

    public override string DisplayName => "Codex";

    public override string ServerName => "revit-connector";

    // --- discovery ----------------------------------------------------------

    /// <summary>$CODEX_HOME if it is set, ~/.codex otherwise - matching Codex itself.</summary>
    private static string CodexHome
    {
        get
        {
            // A blank or whitespace-only CODEX_HOME is treated as unset; otherwise it is made
            // absolute.
            var overridden = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrWhiteSpace(overridden)
                ? Path.Combine(ConfigProbe.Home, ".codex")
                : Path.GetFullPath(overridden);
        }
    }

    /// <summary>What this run writes where no config existed yet.</summary>
    private static string DefaultPath => Path.Combine(CodexHome, "config.toml");

    /// <summary>The single config.toml Codex reads, labelled by where its root came from.</summary>
    private static IEnumerable<(string Path, string Source)> Candidates()
    {
        var overridden = Environment.GetEnvironmentVariable("CODEX_HOME");
        // Yields one candidate whose label says whether the root came from the environment
        // variable.
        yield return (DefaultPath, string.IsNullOrEmpty(overridden) ? "~/.codex" : "CODEX_HOME");
    }

    // --- Agent --------------------------------------------------------------

    public override AgentDetection Detect()
    {
        // Detection order: CLI with config, CLI alone, config alone, then just the Codex home
        // folder existing. Only when all are absent is it reported as not detected.
        var cli = Shell.Exists("codex", out var version, "--version");
        var existing = ConfigProbe.Existing(Candidates());

        if (cli && existing.Count > 0)
        {
            return new AgentDetection(true, $"{version}, config at {ConfigProbe.Short(existing[0].Path)}");
        }

        if (cli)
        {
            return new AgentDetection(true, $"{version}, no config.toml written yet");
        }

        if (existing.Count > 0)
        {
            return new AgentDetection(true, $"config at {ConfigProbe.Short(existing[0].Path)}, not on PATH");
        }

        // A CODEX_HOME folder without config.toml or CLI still counts as installed.
        if (!Directory.Exists(CodexHome))
        {
            return new AgentDetection(false, "not detected");
        }

        return new AgentDetection(true, "found, no config.toml written yet");
    }

    public override IReadOnlyList<string> Plan(Options options)
    {
        var plan = new List<string>();

        foreach (var target in Targets(options))
        {
            // Targets marks the default path "default", so a missing file shows ", will be
            // created".
            plan.Add($"{target.Path}  (found via {target.Source}{(target.Exists ? "" : ", will be created")})");
        }

        return plan;
    }

    public override void Configure(string mainPy, Options options, List<string> warnings)
    {
        foreach (var target in Targets(options))
        {
            // A backup is made unless the backup option is explicitly false.
            WriteConfig(target.Path, mainPy, options.DryRun, backup: options["backup"] != false);
        }
    }

    // --- manual pick --------------------------------------------------------

    public override bool SupportsManualConfigPick => true;

    /// <summary>
    /// CODEX_HOME if it is set, else ~/.codex - the same root discovery starts
    /// from.
    /// </summary>
    public override string ConfigPickerDirectory => CodexHome;

    /// <summary>
    /// Filters the picker to *.toml so other files in the same directory do
    /// not drown it out.
    /// </summary>
    public override string ConfigFilePattern => "*.toml";

    /// <summary>
    /// As with Claude, a picked file is always written for real.
    /// </summary>
    public override void ConfigureFile(string path, string mainPy, Options options)
        => WriteConfig(path, mainPy, dryRun: false, backup: options["backup"] != false);

    // Codex reads its config at session start, so this only prints a note
    public override void AfterConfigure(Options options, List<string> warnings)
    {
        // Nothing is restarted here; the note is printed even in dry run.
        Ui.Step(DisplayName);
        Ui.Info("config.toml is read when a session starts - quit any running `codex` and start it again (then /mcp to check).");
    }

    public override void Describe()
    {
        var found = ConfigProbe.Existing(Candidates());
        if (found.Count == 0)
        {
            Ui.Warn("none found. Run codex once so it writes a config.toml, then re-run.");
            Ui.Info($"the default path would be {DefaultPath}");
            return;
        }

        foreach (var candidate in found)
        {
            Ui.Ok(candidate.ToString());
            // The marker matches TOML table headers such as "[mcp_servers.name"; the label
            // "[mcp_servers]" is what the report prints.
            ConfigProbe.ReportEntry(candidate.Path, "[mcp_servers.", "[mcp_servers]");
        }
    }

    // --- shared core ------------------------------------------------------

    private void WriteConfig(string path, string mainPy, bool dryRun, bool backup)
    {
        // TomlMcpConfig.Apply takes the server name, so "revit-connector" is the key written and
        // checked for stale entries.
        var result = TomlMcpConfig.Apply(path, ServerName, mainPy, dryRun, backup);

        foreach (var name in result.Removed)
        {
            Ui.Info($"removed stale server \"{name}\" from {Path.GetFileName(path)}");
        }

        if (result.BackupPath != null)
        {
            Ui.Info($"backup: {result.BackupPath}");
        }

        Ui.Ok($"{result.Action} \"{ServerName}\" in {path}");
    }

    /// <summary>
    /// An explicit --config path wins, then the existing config.toml, then DefaultPath labelled
    /// "default" to be created.
    /// </summary>
    private List<AgentConfigFile> Targets(Options options)
    {
        if (_targets != null)
        {
            return _targets;
        }

        if (options.ConfigPath != null)
        {
            return _targets = [new AgentConfigFile(Path.GetFullPath(options.ConfigPath), "--config")];
        }

        var found = ConfigProbe.Existing(Candidates());

        return _targets = found.Count > 0
            ? found
            : new List<AgentConfigFile> { new(DefaultPath, "default") };
    }
}

/// <summary>
/// Gemini CLI: one JSON file, so this class is just the schema, the restart
/// note and the discovery order - the shared JsonAgent supplies the rest.
/// </summary>
sealed class GeminiAgent : JsonAgent
{
    public override string Id => "gemini";

    public override string DisplayName => "Gemini CLI";

    public override string ServerName => "revit-connector";

    /// <summary>
    /// The key path handed to JsonAgent, here the single top-level key mcpServers.
    /// </summary>
    protected override IReadOnlyList<string> NodePath { get; } = new[] { "mcpServers" };

    // --- Target-shaped hooks -----------------------------------------------

    protected override string DefaultPath
        => Path.Combine(ConfigProbe.Home, ".gemini", "settings.json");

    /// <summary>Gemini CLI keeps one settings.json under ~/.gemini.</summary>
    protected override IEnumerable<(string Path, string Source)> Candidates()
    {
        // Only one candidate, so duplicates never arise here.
        yield return (DefaultPath, "~/.gemini");
    }

    /// <summary>
    /// Launches the server through uv, with the arguments built from the path of main.py.
    /// </summary>
    protected override JsonObject BuildEntry(string mainPy) => new()
    {
        ["command"] = "uv",
        ["args"] = McpEntry.ArgumentsJson(mainPy),
    };

    /// <summary>
    /// Shown by JsonAgent after configuring; nothing is restarted.
    /// </summary>
    protected override string RestartNote
        => "settings are read when a session starts - quit any running `gemini` and start it again (then /mcp to check).";

    // --- detection ---------------------------------------------------------

    public override AgentDetection Detect() => DetectByPathAndConfig("gemini");
}

/// <summary>
/// Antigravity: the standalone mcp_config.json under ~/.gemini/config, in
/// the same mcpServers shape.
/// </summary>
sealed class AntigravityAgent : JsonAgent
{
    public override string Id => "antigravity";

    public override string DisplayName => "Antigravity";

    public override string ServerName => "revit-connector";

    /// <summary>
    /// Same single mcpServers key as Gemini, but in a different file.
    /// </summary>
    protected override IReadOnlyList<string> NodePath { get; } = new[] { "mcpServers" };

    /// <summary>
    /// Antigravity shares the ~/.gemini root with Gemini CLI, yet writes its own file under config.
    /// </summary>
    private static string GeminiHome => Path.Combine(ConfigProbe.Home, ".gemini");

    /// <summary>The dedicated file Antigravity reads.</summary>
    protected override string DefaultPath
        => Path.Combine(GeminiHome, "config", "mcp_config.json");

    protected override IEnumerable<(string Path, string Source)> Candidates()
    {
        // Only the dedicated mcp_config.json is probed, never Gemini's settings.json.
        yield return (DefaultPath, "~/.gemini/config");
    }

    /// <summary>
    /// Same uv entry shape as Gemini.
    /// </summary>
    protected override JsonObject BuildEntry(string mainPy) => new()
    {
        ["command"] = "uv",
        ["args"] = McpEntry.ArgumentsJson(mainPy),
    };

    /// <summary>
    /// Shown by JsonAgent after configuring; the reload is left to the user.
    /// </summary>
    protected override string RestartNote
        => "reload MCP servers from the agent panel (or restart Antigravity) to pick this up.";

    // --- detection ---------------------------------------------------------

    public override AgentDetection Detect() => DetectByPathAndConfig("antigravity",
        Path.Combine(GeminiHome, "antigravity"),
        Path.Combine(ConfigProbe.Home, ".antigravity"),
        Path.Combine(ConfigProbe.LocalAppData, "Programs", "Antigravity"));
}
