using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// The one server entry every agent gets: uv starts the extension's main.py as the
/// extension documents it, <c>uv run --with mcp[cli] mcp run &lt;main.py&gt;</c>.
/// </summary>
internal static class McpEntry
{
    /// <summary>The names this tool writes the server under.</summary>
    public static readonly string[] KnownNames = ["Revit Connector", "revit-connector"];

    private const string ExtensionName = "mcp-server-for-revit-python";

    /// <summary>The whole command line, "uv" first.</summary>
    public static string[] CommandLine(string mainPy) => ["uv", "run", "--with", "mcp[cli]", "mcp", "run", mainPy];

    /// <summary>The arguments after "uv".</summary>
    public static JsonArray ArgumentsJson(string mainPy) => ToJson(CommandLine(mainPy).Skip(1));

    /// <summary>The whole command line as one array (OpenCode's <c>command</c>).</summary>
    public static JsonArray CommandLineJson(string mainPy) => ToJson(CommandLine(mainPy));

    /// <summary>
    /// Whether a server is one of ours: a name this tool writes, or a description (the
    /// claude CLI's text, an entry's JSON) that runs the extension.
    /// </summary>
    public static bool IsPyRevitServer(string name, string description)
        => KnownNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))
            || description.Contains(ExtensionName, StringComparison.OrdinalIgnoreCase);

    private static JsonArray ToJson(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
}
