using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>Where Claude Desktop keeps its MCP servers, and the entry that goes there.</summary>
internal static class ClaudeConfig
{
    /// <summary>
    /// The same name ClaudeCli registers for Claude Code.
    /// </summary>
    private const string ServerName = "Revit Connector";

    /// <summary>Where Claude Desktop reads MCP servers from.</summary>
    public static readonly string[] NodePath = ["mcpServers"];

    /// <summary>The entry Claude Desktop wants: uv runs the bridge.</summary>
    public static JsonObject BuildServerEntry(string mainPyPath)
    {
        return new JsonObject
        {
            ["command"] = "uv",
            ["args"] = McpEntry.ArgumentsJson(mainPyPath),
        };
    }

    /// <summary>
    /// Passes no seed, unlike agents that start a new file from a schema URL.
    /// </summary>
    public static ConfigResult Apply(string path, string mainPyPath, bool dryRun, bool backup) =>
        JsonMcpConfig.Apply(path, NodePath, ServerName, BuildServerEntry(mainPyPath), dryRun, backup, null);
}
