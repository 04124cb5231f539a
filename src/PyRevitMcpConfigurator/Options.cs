/*
 * Turns the argument array into flags, values and yes/no answers in one left-to-right pass,
 * throwing ArgumentException for an unknown option, a missing value, a bad --target or an
 * unsupported agent. The yes/no switches go into a dictionary that the indexer reads back, and a
 * switch never given reads as null, so the matching prompt still decides later. Options that take
 * a value overwrite on repeat, so the last occurrence wins. PrintHelp builds its text from the
 * same version constant and supported-agent list the parser checks against.
 */
namespace PyRevitMcpConfigurator;

/// <summary>The command line: what to configure, and the answers given ahead of the prompts.</summary>
internal sealed class Options
{
    /// <summary>The yes/no switches: --name answers yes, --no-name answers no.</summary>
    private static readonly string[] Switches =
    [
        "auto", "backup", "routes", "verify", "restart-claude", "claude-cli",
        "install-uv", "install-pyrevit", "install-git", "install-extension", "update-extension", "reinstall-python",
    ];

    /// <summary>
    /// Keyed by the switch name without its dashes; "--backup --no-backup" leaves backup false,
    /// because the later entry overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<string, bool> _answers = new();

    public bool ShowHelp { get; private set; }
    public bool ShowVersion { get; private set; }
    public bool ShowWhere { get; private set; }
    public bool AssumeYes { get; private set; }
    public bool DryRun { get; private set; }
    public bool AllAgents { get; private set; }
    public List<string>? Agents { get; private set; }
    public string? ConfigPath { get; private set; }
    public string? MainPyPath { get; private set; }
    public string? Target { get; private set; }

    /// <summary>True for --name, false for --no-name, null when neither was given.</summary>
    public bool? this[string name] => _answers.TryGetValue(name, out var answer) ? answer : null;

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Value consumes the following argument by advancing the loop index, so "--config
            // a.json" uses two entries; as the last argument it throws with the option's name.
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(arg + " needs a value.");

            switch (arg)
            {
                case "-h" or "--help": options.ShowHelp = true; break;
                case "--version": options.ShowVersion = true; break;
                case "--where": options.ShowWhere = true; break;
                case "-y" or "--yes": options.AssumeYes = true; break;
                case "--dry-run": options.DryRun = true; break;
                case "--all-agents": options.AllAgents = true; break;
                case "--config": options.ConfigPath = Value(); break;
                case "--main-py": options.MainPyPath = Value(); break;
                case "--agents": options.Agents = ParseAgents(Value()); break;
                case "--target":
                    options.Target = Value();
                    // The check is case-sensitive, so "Desktop" is rejected.
                    if (options.Target is not ("desktop" or "code" or "both"))
                    {
                        throw new ArgumentException($"--target takes desktop, code or both, not \"{options.Target}\".");
                    }
                    break;
                default:
                    // "--no-backup" becomes "backup" stored false and "--routes" becomes "routes"
                    // stored true; a word with no dashes, such as "auto", is looked up as it
                    // stands and stored true; "--no-" alone leaves an empty name and throws.
                    string name = arg.StartsWith("--no-") ? arg[5..] : arg.StartsWith("--") ? arg[2..] : arg;
                    if (!Switches.Contains(name))
                    {
                        throw new ArgumentException($"unknown option \"{arg}\" - see --help.");
                    }
                    // Only names in Switches reach this line, so the indexer never returns answers
                    // for other options.
                    options._answers[name] = !arg.StartsWith("--no-");
                    break;
            }
        }
        return options;
    }

    private static List<string> ParseAgents(string value)
    {
        // Empty and blank entries are dropped, so "codex, ,claude" yields two ids and an empty
        // value yields an empty list, not null; repeated ids are kept.
        var ids = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        foreach (string id in ids)
        {
            // Planned ids are tested before the general lookup so they get the "not supported yet"
            // message instead of "unknown agent".
            if (AgentRegistry.IsPlanned(id))
            {
                throw new ArgumentException($"agent \"{id}\" is not supported yet. Supported: {AgentRegistry.SupportedIds}.");
            }
            if (AgentRegistry.Find(id) is null)
            {
                throw new ArgumentException($"unknown agent \"{id}\". Supported: {AgentRegistry.SupportedIds}.");
            }
        }
        return ids;
    }

    public static void PrintHelp()
    {
        // The raw string's indentation up to the closing quotes is removed, and the version and
        // agent ids are filled in when the help is printed.
        Console.WriteLine($"""
            pyrevit-mcp-setup {Ui.Version}
            Finds pyRevit, makes sure the mcp-server-for-revit-python extension and uv are in place,
            enables pyRevit's Routes server and points the AI agents you pick at the Revit MCP server.

            Usage: pyrevit-mcp-setup [options]

              -h, --help                 show this help
                  --version              print the version
                  --where                list every config file each agent could read, and write nothing
              -y, --yes                  answer yes to every question and take the detected agents
                  --dry-run              show what would be done; install and write nothing
                  --agents <id,id>       the agents to configure: {AgentRegistry.SupportedIds}
                  --all-agents           configure every supported agent
                  --config <path>        write this one config file (with one agent)
                  --main-py <path>       the extension's main.py, instead of looking for it
                  --target <t>           Claude: desktop, code or both
                  --[no-]auto            turn auto mode on, or off without asking
                  --[no-]backup          keep a timestamped .bak of each file changed (default: on)
                  --[no-]routes          enable pyRevit's Routes server (default: on)
                  --[no-]verify          ask at the end whether each agent loaded the server
                  --[no-]restart-claude  restart Claude Desktop when it is running
                  --[no-]claude-cli      set Claude Code up through the claude CLI (default: on)
                  --[no-]install-uv, --[no-]install-pyrevit, --[no-]install-git,
                  --[no-]install-extension, --[no-]update-extension, --[no-]reinstall-python
                                         answer the matching offer ahead of time
            """);
    }
}
