/*
 * Unit tests that call the configurator's rules in-process rather than through the built program.
 * Each test gets its own temporary HOME from Sandbox, and console-driven rules are fed typed input
 * through Sandbox.WithConsole, which swaps Console.In and Console.Out and restores them
 * afterwards. File rules are checked by exact file text, so any change to spacing or ordering in
 * the writers shows up here.
 */
namespace PyRevitMcpConfigurator.Tests;

/// <summary>The rules the jobs rest on, called directly.</summary>
public class RuleTests : IDisposable
{
    /// <summary>
    /// A fresh temporary directory per test instance, deleted recursively by Dispose.
    /// </summary>
    private readonly Sandbox _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public void Switches_answer_yes_no_or_nothing_and_a_value_option_needs_its_value()
    {
        // A "--no-" prefix sets the option false, an absent option reads as null, and a value
        // option such as "--config" with nothing after it throws.
        Options options = Options.Parse(["--backup", "--no-routes"]);
        Assert.True(options["backup"]);
        Assert.False(options["routes"]);
        Assert.Null(options["auto"]);
        Assert.Throws<ArgumentException>(() => Options.Parse(["--config"]));
    }

    [Fact]
    public void Offer_takes_the_dry_run_then_the_command_line_then_yes_then_asks()
    {
        Sandbox.WithConsole("", () =>
        {
            // AssumeYes is static state, so the finally block resets it to keep later tests from
            // inheriting it.
            Ui.AssumeYes = true;
            try
            {
                // Dry run beats an explicit yes, an explicit no beats AssumeYes, and only null
                // falls through to AssumeYes.
                Assert.False(Ui.Offer("Install?", true, dryRun: true));
                Assert.False(Ui.Offer("Install?", false, dryRun: false));
                Assert.True(Ui.Offer("Install?", null, dryRun: false));
            }
            finally
            {
                Ui.AssumeYes = false;
            }
        });
        // "yes" counts as yes, "sure" does not, and the third call finds input exhausted and also
        // gets no.
        Sandbox.WithConsole("yes\nsure\n", () =>
        {
            Assert.True(Ui.Offer("Install?", null, dryRun: false));
            Assert.False(Ui.Offer("Install?", null, dryRun: false));
            Assert.False(Ui.Offer("Install?", null, dryRun: false));
        });
    }

    [Fact]
    public void The_checklist_toggles_enabled_rows_only_and_q_cancels()
    {
        var items = new List<SelectItem>
        {
            new("a", "A", "", enabled: true, selected: true),
            new("b", "B", "", enabled: true, selected: false),
            new("c", "C", "not supported yet", enabled: false, selected: false),
        };
        List<string>? chosen = null;
        // "1 2 3" turns a off and b on, while c is disabled and stays off. "1" turns a back on,
        // and the empty line confirms the result {a, b}.
        Sandbox.WithConsole("1 2 3\n1\n\n", () => chosen = Selector.MultiSelect("Which?", items));
        Assert.Equal(["a", "b"], chosen);

        Sandbox.WithConsole("2\nq\n", () => chosen = Selector.MultiSelect("Which?", items));
        Assert.Null(chosen);
    }

    [Fact]
    public void Toml_apply_replaces_the_table_in_place_removes_stale_tables_and_keeps_comments()
    {
        string path = _box.Write("config.toml",
            "# top\nmodel = \"o3\"\n\n[mcp_servers.revit-connector]\ncommand = \"python\"\n\n# between\n"
            + "[mcp_servers.revit-bridge]\ncommand = \"uv\"\nargs = [\"C:\\\\ext\\\\mcp-server-for-revit-python\\\\main.py\"]\n\n"
            + "[mcp_servers.revit-bridge.env]\nX = \"1\"\n\n[mcp_servers.github]\ncommand = \"gh\"\n");

        // The expected text shows revit-connector rewritten where it stood. revit-bridge and its
        // .env sub-table are dropped, while both comments and the unrelated github table stay.
        ConfigResult result = TomlMcpConfig.Apply(path, "revit-connector", @"C:\ext\main.py", false, false);
        Assert.Equal(["revit-bridge"], result.Removed);
        Assert.Equal("updated", result.Action);
        Assert.Null(result.BackupPath);
        Assert.Equal("# top\nmodel = \"o3\"\n\n[mcp_servers.revit-connector]\ncommand = \"uv\"\n"
            + "args = [\"run\", \"--with\", \"mcp[cli]\", \"mcp\", \"run\", \"C:\\\\ext\\\\main.py\"]\n\n# between\n"
            + "[mcp_servers.github]\ncommand = \"gh\"\n", File.ReadAllText(path));
    }

    [Fact]
    public void Routes_config_adds_the_section_corrects_a_value_and_leaves_a_correct_file_alone()
    {
        string added = _box.Write("added.ini", "[core]\nx = 1\n");
        // The returned list holds the lines written. A new [routes] section is appended after a
        // blank line.
        Assert.Equal(["enabled = true", "port = 48884"], RoutesConfig.Apply(added, false, false, out _));
        Assert.Equal("[core]\nx = 1\n\n[routes]\nenabled = true\nport = 48884\n", File.ReadAllText(added));

        string corrected = _box.Write("corrected.ini", "[routes]\nport = 1\nenabled = true\n\n[other]\ny = 2\n");
        Assert.Equal(["port = 48884"], RoutesConfig.Apply(corrected, false, true, out string? backup));
        Assert.Equal("[routes]\nport = 48884\nenabled = true\n\n[other]\ny = 2\n", File.ReadAllText(corrected));
        Assert.NotNull(backup);

        // Once the backup is deleted, an already-correct file gives no changes and no backup, so
        // only corrected.ini itself remains.
        File.Delete(backup);
        Assert.Empty(RoutesConfig.Apply(corrected, false, true, out backup));
        Assert.Null(backup);
        Assert.Single(Directory.GetFiles(_box.Home, "corrected.ini*"));
    }

    [Fact]
    public void FindMainPy_takes_only_a_folder_laid_out_like_the_extension()
    {
        string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Points the locator's search at the sandbox; the finally block restores the old value.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _box.Home);
        try
        {
            // A main.py without a sibling revit-mcp-python.extension folder is not accepted.
            _box.Write("pyRevit/Extensions/a-copy/main.py", "");
            Assert.Null(PyRevitLocator.FindMainPy());

            string mainPy = _box.Write("pyRevit/Extensions/b-extension/main.py", "");
            Directory.CreateDirectory(_box.At("pyRevit/Extensions/b-extension/revit-mcp-python.extension"));
            Assert.Equal(mainPy, PyRevitLocator.FindMainPy());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
        }
    }
}
