using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator.Tests;

/// <summary>One test a job of shared/JOBS.md, through the built program.</summary>
public class JobTests
{
    private const string RepositoryUrl = "https://github.com/mcp-servers-for-revit/mcp-server-for-revit-python.git";

    [Fact]
    public void Help_lists_every_option_and_agent_and_version_prints_it()
    {
        using var box = new Sandbox();
        var (code, help) = box.Run("", "--help");
        Assert.Equal(0, code);
        foreach (string word in new[] { "--where", "--yes", "--dry-run", "--agents", "--all-agents", "--config", "--main-py",
                     "--target", "--[no-]auto", "--[no-]install-uv", "--[no-]reinstall-python", AgentRegistry.SupportedIds })
        {
            Assert.Contains(word, help);
        }

        var (versionCode, version) = box.Run("", "--version");
        Assert.Equal(0, versionCode);
        Assert.Equal("pyrevit-mcp-setup " + Ui.Version, version.Trim());
    }

    [Theory]
    [InlineData("unknown option \"--bogus\"", "--bogus")]
    [InlineData("unknown agent \"foo\". Supported: claude, codex", "--agents foo")]
    [InlineData("--target takes desktop, code or both", "--target x")]
    [InlineData("--config names one file", "--agents qwen,gemini --config x.json")]
    [InlineData("No main.py at", "--agents qwen --yes --main-py missing.py")]
    public void A_bad_command_line_ends_in_an_error(string message, string args)
    {
        using var box = new Sandbox();
        var (code, output) = box.Run("", args.Split(' '));
        Assert.Equal(1, code);
        Assert.Contains("ERROR: " + message, output);
    }

    [Fact]
    public void The_checklist_ticks_the_detected_agents_yes_takes_them_and_an_empty_choice_cancels()
    {
        using var box = new Sandbox();
        box.Env["PATH"] = Sandbox.Stubs + ":/usr/bin:/bin";
        string mainPy = box.WithPyRevitAndMainPy();
        Directory.CreateDirectory(box.At(".qwen"));
        Directory.CreateDirectory(box.At(".zcode"));

        var (_, cancelled) = box.Run("6 7\n\n", "--main-py", mainPy);
        Assert.Contains(" 6. [x] Qwen", cancelled);
        Assert.Contains(" 5. [ ] Gemini CLI", cancelled);
        Assert.EndsWith("Cancelled.", cancelled.Trim());

        var (_, output) = box.Run("", "--yes", "--no-routes", "--main-py", mainPy);
        Assert.Contains("configuring Qwen, Z.ai", output);
        Assert.True(File.Exists(box.At(".qwen/settings.json")));
        Assert.True(File.Exists(box.At(".zcode/cli/config.json")));
        Assert.False(Directory.Exists(box.At(".gemini")));
        Assert.False(Directory.Exists(box.At(".config/Claude")));
    }

    [Fact]
    public void Missing_uv_is_installed_through_astrals_script_or_warned_about_when_declined()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        Directory.CreateDirectory(box.At("bin"));
        File.CreateSymbolicLink(box.At("bin/powershell"), Path.Combine(Sandbox.Stubs, "powershell"));
        box.Env["PATH"] = box.At("bin") + ":/usr/bin:/bin";

        var (declinedCode, declined) = box.Run("", "--agents", "qwen", "--yes", "--no-routes", "--no-install-uv", "--main-py", mainPy);
        Assert.Equal(2, declinedCode);
        Assert.Contains("[!] uv is missing - the MCP server will not start. Install it with:  powershell -c \"irm https://astral.sh/uv/install.ps1 | iex\"", declined);
        Assert.Contains("skipped - uv is not available. " + PythonInstaller.ManualHint, declined);

        var (code, output) = box.Run("", "--agents", "qwen", "--yes", "--no-routes", "--no-reinstall-python", "--main-py", mainPy);
        Assert.Contains("[+] installed (uv 0.0.0", output);
        Assert.True(File.Exists(box.At(".local/bin/uv")));
        Assert.Equal(0, code);
    }

    [Fact]
    public void Missing_pyrevit_is_installed_through_winget_or_warned_about_without_it()
    {
        using var box = new Sandbox();
        string mainPy = box.Write("main.py", "");
        string[] args = ["--agents", "qwen", "--yes", "--no-routes", "--no-reinstall-python", "--main-py", mainPy];

        var (_, installed) = box.Run("", args);
        Assert.Contains("pyRevit is missing. Install it now (winget)? yes", installed);
        Assert.Contains("installed - it takes effect the next time Revit starts", installed);

        box.Env["PATH"] = "/usr/bin:/bin";
        var (_, warned) = box.Run("", args);
        Assert.Contains("[!] pyRevit is not installed.", warned);

        Directory.CreateDirectory(box.At(".config/pyRevit"));
        var (_, found) = box.Run("", args);
        Assert.Contains("[+] found (" + box.At(".config/pyRevit") + ")", found);
    }

    [Fact]
    public void The_extension_is_written_as_expected_when_declined_cloned_when_accepted_then_found_and_updated()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.At(".config/pyRevit"));
        string origin = Path.GetDirectoryName(box.Write("origin/main.py", "print('bridge')\n"))!;
        box.Write("origin/revit-mcp-python.extension/bundle.yaml", "title: Revit MCP\n");
        foreach (string[] git in new[] { ["init", "-q"], ["add", "-A"], new[] { "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "init" } })
        {
            Assert.True(Shell.TryRun("git", ["-C", origin, .. git], out int gitCode, out _, 30000) && gitCode == 0);
        }
        box.Env["GIT_CONFIG_COUNT"] = "1";
        box.Env["GIT_CONFIG_KEY_0"] = $"url.{origin}.insteadOf";
        box.Env["GIT_CONFIG_VALUE_0"] = RepositoryUrl;
        string mainPy = box.At(".config/pyRevit/Extensions/mcp-server-for-revit-python/main.py");
        string[] args = ["--agents", "gemini", "--yes", "--no-routes", "--no-reinstall-python"];

        var (declinedCode, declined) = box.Run("", [.. args, "--no-install-extension"]);
        Assert.Equal(2, declinedCode);
        Assert.Contains("Writing the expected path for now: " + mainPy, declined);
        Assert.Contains(mainPy, box.Read(".gemini/settings.json"));

        var (_, cloned) = box.Run("", args);
        Assert.Contains("[+] installed (" + mainPy + ")", cloned);
        Assert.True(File.Exists(mainPy));

        var (code, updated) = box.Run("", args);
        Assert.Contains("[+] found (" + mainPy + ")", updated);
        Assert.Contains("[+] up to date", updated);
        Assert.Equal(0, code);
    }

    [Fact]
    public void The_plan_is_shown_and_written_only_when_confirmed()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        string[] args = ["--agents", "codex,qwen", "--main-py", mainPy];

        var (_, declined) = box.Run("n\n", args);
        Assert.Contains(box.At(".codex/config.toml") + "  (found via default, will be created)", declined);
        Assert.Contains("server \"revit-connector\" -> uv run --with mcp[cli] mcp run " + mainPy, declined);
        Assert.Contains(box.At(".config/pyRevit/pyRevit_config.ini") + "  ([routes] on 127.0.0.1:48884)", declined);
        Assert.Contains("Write these changes? [y/n]", declined);
        Assert.EndsWith("Cancelled.", declined.Trim());
        Assert.False(Directory.Exists(box.At(".codex")));

        box.Run("y\nn\n", args);
        Assert.True(File.Exists(box.At(".codex/config.toml")));
        Assert.True(File.Exists(box.At(".qwen/settings.json")));
    }

    [Fact]
    public void Claude_desktop_gets_its_entry_and_claude_code_falls_back_to_claude_json_when_the_cli_declines()
    {
        Assert.True(Shell.Exists("claude", out _, "--version"), "the claude CLI must be on PATH (.ci/run installs it)");
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();

        var (_, output) = box.Run("", "--agents", "claude", "--yes", "--no-routes", "--no-reinstall-python", "--main-py", mainPy);
        Assert.Contains("the claude CLI declined", output);
        foreach (string file in new[] { ".config/Claude/claude_desktop_config.json", ".claude.json" })
        {
            JsonNode entry = JsonNode.Parse(box.Read(file))!["mcpServers"]!["Revit Connector"]!;
            Assert.Equal(mainPy, entry["args"]![5]!.GetValue<string>());
        }
        Assert.Contains("not running - it will read the new config the next time you start it.", output);

        using var code = new Sandbox();
        mainPy = code.WithPyRevitAndMainPy();
        code.Run("", "--agents", "claude", "--yes", "--target", "code", "--no-claude-cli", "--no-routes", "--main-py", mainPy);
        Assert.Contains("Revit Connector", code.Read(".claude.json"));
        Assert.False(Directory.Exists(code.At(".config/Claude")));
    }

    [Fact]
    public void Codex_gets_a_table_in_config_toml_under_codex_home_and_the_rest_stays()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        box.Env["CODEX_HOME"] = box.At("codex-home");
        box.Write("codex-home/config.toml", "# mine\nmodel = \"o3\"\n");

        var (_, output) = box.Run("", "--agents", "codex", "--yes", "--no-routes", "--main-py", mainPy);
        Assert.Equal("# mine\nmodel = \"o3\"\n\n[mcp_servers.revit-connector]\ncommand = \"uv\"\n"
            + $"args = [\"run\", \"--with\", \"mcp[cli]\", \"mcp\", \"run\", \"{mainPy}\"]\n", box.Read("codex-home/config.toml"));
        Assert.False(Directory.Exists(box.At(".codex")));
        Assert.Contains("quit any running `codex` and start it again", output);
    }

    [Fact]
    public void Json_agents_get_their_entry_in_their_own_shape_and_a_second_run_replaces_it()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        string gemini = box.Write(".gemini/settings.json",
            "{\n  // mine\n  \"theme\": \"dark\",\n  \"mcpServers\": { \"github\": { \"command\": \"gh\" }, \"Revit Connector\": { \"command\": \"uv\" },\n"
            + "    \"bridge\": { \"args\": [\"/x/mcp-server-for-revit-python/main.py\"] }, },\n}\n");
        string[] args = ["--agents", "gemini,antigravity,opencode,qwen,zai", "--yes", "--no-routes", "--no-reinstall-python", "--main-py", mainPy];

        var (code, output) = box.Run("", args);
        Assert.Equal(2, code);
        Assert.Contains($"Comments in {gemini} were dropped", output);
        Assert.Contains("removed stale server \"Revit Connector\" from settings.json", output);
        Assert.Contains("removed stale server \"bridge\" from settings.json", output);
        JsonNode settings = JsonNode.Parse(box.Read(".gemini/settings.json"))!;
        Assert.Equal("dark", settings["theme"]!.GetValue<string>());
        Assert.Equal(["github", "revit-connector"], settings["mcpServers"]!.AsObject().Select(p => p.Key));
        Assert.Single(Directory.GetFiles(box.At(".gemini"), "settings.json.*.bak"));

        foreach (string file in new[] { ".gemini/settings.json", ".gemini/config/mcp_config.json", ".qwen/settings.json" })
        {
            JsonNode entry = JsonNode.Parse(box.Read(file))!["mcpServers"]!["revit-connector"]!;
            Assert.Equal("uv", entry["command"]!.GetValue<string>());
            Assert.Equal(McpEntry.CommandLine(mainPy).Skip(1), entry["args"]!.AsArray().Select(a => a!.GetValue<string>()));
        }
        JsonNode opencode = JsonNode.Parse(box.Read(".config/opencode/opencode.json"))!;
        Assert.Equal("https://opencode.ai/config.json", opencode["$schema"]!.GetValue<string>());
        Assert.Equal("local", opencode["mcp"]!["revit-connector"]!["type"]!.GetValue<string>());
        Assert.Equal(McpEntry.CommandLine(mainPy), opencode["mcp"]!["revit-connector"]!["command"]!.AsArray().Select(a => a!.GetValue<string>()));
        Assert.True(opencode["mcp"]!["revit-connector"]!["enabled"]!.GetValue<bool>());
        Assert.Empty(JsonNode.Parse(box.Read(".zcode/cli/config.json"))!["mcp"]!["servers"]!["revit-connector"]!["env"]!.AsObject());
        Assert.Contains("reload MCP servers from the agent panel", output);

        var (_, again) = box.Run("", [.. args, "--no-backup"]);
        Assert.Contains($"updated \"revit-connector\" in {gemini}", again);
        Assert.DoesNotContain("Comments in", again);
        Assert.Single(Directory.GetFiles(box.At(".gemini"), "settings.json.*.bak"));
    }

    [Fact]
    public void Routes_are_enabled_in_pyrevit_config_ini_and_the_probe_reports_a_listener()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        string ini = box.Write(".config/pyRevit/pyRevit_config.ini", "[core]\nbincache = true\n\n[routes]\nenabled = false\n");
        var listener = new TcpListener(IPAddress.Loopback, 48884);
        listener.Start();
        try
        {
            var (_, output) = box.Run("", "--agents", "qwen", "--yes", "--no-reinstall-python", "--main-py", mainPy);
            Assert.Contains("enabled on 127.0.0.1:48884 (enabled = true, port = 48884)", output);
            Assert.Contains("a routes server is answering on 127.0.0.1:48884", output);
        }
        finally
        {
            listener.Stop();
        }
        Assert.Equal("[core]\nbincache = true\n\n[routes]\nenabled = true\nport = 48884\n", File.ReadAllText(ini));
        Assert.Single(Directory.GetFiles(box.At(".config/pyRevit"), "pyRevit_config.ini.*.bak"));
    }

    [Fact]
    public void Python_is_reinstalled_through_uv_when_offered()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        var (_, output) = box.Run("", "--agents", "qwen", "--yes", "--no-routes", "--main-py", mainPy);
        Assert.Contains("[+] found (uv 0.0.0", output);
        Assert.Contains("[+] reinstalled (Installed Python 3.14", output);
    }

    [Fact]
    public void The_check_writes_into_the_file_the_user_picks_when_the_server_is_not_loaded()
    {
        using var box = new Sandbox();
        string picked = box.Write("elsewhere/settings.json", "{}");
        Agent agent = AgentRegistry.Find("qwen")!;
        var warnings = new List<string>();

        string output = Sandbox.WithConsole($"n\n{picked}\ny\n",
            () => global::Program.ConfirmOrFixOpenAgent(agent, Options.Parse([]), "/ext/main.py", warnings));
        Assert.Contains("[+] confirmed.", output);
        Assert.Empty(warnings);
        Assert.Contains("/ext/main.py", File.ReadAllText(picked));

        Sandbox.WithConsole("n\n\n", () => global::Program.ConfirmOrFixOpenAgent(agent, Options.Parse([]), "/ext/main.py", warnings));
        Assert.Contains("no config file was picked", Assert.Single(warnings));
    }

    [Fact]
    public void Where_reports_each_agents_files_and_entries_and_writes_nothing()
    {
        using var box = new Sandbox();
        box.Write(".codex/config.toml", "[mcp_servers.revit-connector]\ncommand = \"uv\"\n");
        box.Write(".gemini/settings.json", "{ \"mcpServers\": { \"github\": {} } }");
        var before = Directory.GetFileSystemEntries(box.Home, "*", SearchOption.AllDirectories);

        var (code, output) = box.Run("", "--where", "--agents", "codex,gemini,qwen,claude");
        Assert.Equal(0, code);
        Assert.Contains(box.At(".codex/config.toml") + "  (~/.codex)\n  [i] already has a pyRevit MCP entry", output);
        Assert.Contains(box.At(".gemini/settings.json") + "  (~/.gemini)\n  [i] has a mcpServers node, no pyRevit entry", output);
        Assert.Contains("the default path would be " + box.At(".qwen/settings.json"), output);
        Assert.Contains("the default Claude Desktop path would be " + box.At(".config/Claude/claude_desktop_config.json"), output);
        Assert.DoesNotContain("OpenCode", output);
        Assert.Equal(before, Directory.GetFileSystemEntries(box.Home, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void A_dry_run_shows_what_would_be_done_and_changes_nothing()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        string ini = box.Write(".config/pyRevit/pyRevit_config.ini", "[core]\n");

        var (_, output) = box.Run("", "--dry-run", "--agents", "codex,qwen", "--main-py", mainPy);
        Assert.Contains("would add \"revit-connector\" in " + box.At(".codex/config.toml"), output);
        Assert.Contains("dry run: would ask \"Reinstall Python 3.14", output);
        Assert.EndsWith("Dry run complete - nothing was changed.", output.Trim());
        Assert.Equal("[core]\n", File.ReadAllText(ini));
        Assert.False(Directory.Exists(box.At(".codex")) || Directory.Exists(box.At(".qwen")));
    }

    [Fact]
    public void Auto_mode_answers_yes_to_every_step()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        var (code, output) = box.Run("", "--auto", "--agents", "qwen", "--no-routes", "--main-py", mainPy);
        Assert.Contains("auto mode on - answering yes to every step.", output);
        Assert.DoesNotContain("Write these changes?", output);
        Assert.Contains("Reinstall Python 3.14 now (uv python install --reinstall)? yes", output);
        Assert.True(File.Exists(box.At(".qwen/settings.json")));
        Assert.Equal(0, code);
    }

    [Fact]
    public void The_summary_lists_the_warnings_last_and_exits_2_with_them_0_without()
    {
        using var box = new Sandbox();
        string mainPy = box.WithPyRevitAndMainPy();
        string[] args = ["--agents", "qwen", "--yes", "--no-reinstall-python", "--main-py", mainPy];

        var (code, output) = box.Run("", args);
        Assert.Equal(2, code);
        string summary = output[output.LastIndexOf("[>] ")..];
        Assert.Contains("[!] pyRevit config not found at " + box.At(".config/pyRevit/pyRevit_config.ini"), summary);

        Assert.Equal(0, box.Run("", [.. args, "--no-routes"]).Code);
    }
}
