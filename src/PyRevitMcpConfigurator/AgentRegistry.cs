namespace PyRevitMcpConfigurator;

/// <summary>
/// The one place that knows which assistants exist.
/// </summary>
static class AgentRegistry
{
    /// <summary>
    /// Agents the installer can wire up, in wiring order.
    /// </summary>
    public static IReadOnlyList<Agent> Supported { get; } = new Agent[]
    {
        new ClaudeAgent(),
        new CodexAgent(),
        new AntigravityAgent(),
        new OpenCodeAgent(),
        new GeminiAgent(),
        new QwenAgent(),
        new ZaiAgent(),
    };

    public static Agent? Find(string id)
        => Supported.FirstOrDefault(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ids listed in `--help` and used in validation messages, in wiring order.</summary>
    public static string SupportedIds => string.Join(", ", Supported.Select(a => a.Id));

    /// <summary>
    /// Reserved, not wired. Empty for now.
    /// </summary>
    public static IReadOnlyList<PlannedAgent> Planned { get; } = Array.Empty<PlannedAgent>();

    public static bool IsPlanned(string id)
        => Planned.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
