using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace PyRevitMcpConfigurator;

/// <summary>
/// Qwen Code. Its settings live in ~/.qwen/settings.json; an existing file is
/// updated, none yet means create it there.
/// </summary>
internal sealed class QwenAgent : JsonAgent
{
    public override string Id => "qwen";
    public override string DisplayName => "Qwen";
    public override string ServerName => "revit-connector";

    protected override IReadOnlyList<string> NodePath => ["mcpServers"];

    protected override string DefaultPath => Path.Combine(ConfigProbe.Home, ".qwen", "settings.json");

    protected override IEnumerable<(string Path, string Source)> Candidates()
    {
        // The single candidate is the default path, so Targets either updates that file or creates
        // it there.
        yield return (DefaultPath, "~/.qwen");
    }

    // stdio: qwen spawns this and talks JSON-RPC over its stdin/stdout.
    protected override JsonObject BuildEntry(string mainPy)
    {
        return new JsonObject
        {
            ["command"] = "uv",
            ["args"] = McpEntry.ArgumentsJson(mainPy),
        };
    }

    protected override string RestartNote =>
        "settings are read when a session starts - quit any running `qwen` and start it again (then /mcp to check).";

    /// <summary>
    /// The ~/.qwen directory alone is enough to count Qwen as installed.
    /// </summary>
    public override AgentDetection Detect() =>
        DetectByPathAndConfig("qwen", Path.Combine(ConfigProbe.Home, ".qwen"));
}
