using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// ZCode, Z.ai's coding IDE. Its MCP servers live in an "mcp.servers" map with
/// a per-server "env" object; the bridge needs nothing in it, so "{}" is
/// written to keep the shape the app itself uses.
/// </summary>
internal sealed class ZaiAgent : JsonAgent
{
    public override string Id => "zai";
    public override string DisplayName => "Z.ai";
    public override string ServerName => "revit-connector";

    /// <summary>
    /// Two levels: the entry goes into "servers" inside the top-level "mcp" object.
    /// </summary>
    protected override IReadOnlyList<string> NodePath => ["mcp", "servers"];

    private static string ZCodeHome => Path.Combine(ConfigProbe.Home, ".zcode");

    /// <summary>
    /// The config lives under cli inside ~/.zcode, while the whole ~/.zcode directory is the
    /// detection marker.
    /// </summary>
    protected override string DefaultPath => Path.Combine(ZCodeHome, "cli", "config.json");

    protected override IEnumerable<(string Path, string Source)> Candidates()
    {
        yield return (DefaultPath, "~/.zcode/cli");
    }

    protected override JsonObject BuildEntry(string mainPy)
    {
        return new JsonObject
        {
            ["command"] = "uv",
            ["args"] = McpEntry.ArgumentsJson(mainPy),
            ["env"] = new JsonObject(),
        };
    }

    protected override string RestartNote =>
        "ZCode reads this when a workspace opens - reload it from Settings > MCP Servers, or restart ZCode.";

    public override AgentDetection Detect() =>
        DetectByPathAndConfig("zcode", ZCodeHome);
}
