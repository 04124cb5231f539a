using System;
using System.IO;

namespace PyRevitMcpConfigurator;

/// <summary>
/// How one Claude product is driven: Desktop through its JSON config, read
/// only at startup; Claude Code through the claude CLI.
/// </summary>
internal enum ClaudeKind { DesktopJson, CodeCli, CodeJson, CoworkJson }

/// <summary>One file where a Claude product keeps MCP servers.</summary>
internal sealed record ClaudeConfigFile(string Path, ClaudeKind Kind, string Source)
{
    /// <summary>
    /// Checked on every read, so it reflects the disk at the time it is asked.
    /// </summary>
    public bool Exists => File.Exists(Path);
    /// <summary>
    /// Kind is lowercased for display, e.g. DesktopJson -&gt; "desktopjson".
    /// </summary>
    public override string ToString() => $"{Path}  ({Kind.ToString().ToLowerInvariant()}, {Source})";
}
