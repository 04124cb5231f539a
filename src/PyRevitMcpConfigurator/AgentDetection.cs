namespace PyRevitMcpConfigurator;

/// <summary>Whether an agent looks installed, plus a short note on what was found.</summary>
internal sealed record AgentDetection(bool Installed, string Detail);

/// <summary>What supporting one agent comes down to: a config to edit plus a label.</summary>
internal abstract class Agent
{
    /// <summary>
    /// This is matched against --agents values and used as the picker item id. It should be unique
    /// across Supported and Planned.
    /// </summary>
    public abstract string Id { get; }
    public abstract string DisplayName { get; }

    /// <summary>
    /// Key written under the agent's mcpServers/servers section.
    /// </summary>
    public abstract string ServerName { get; }

    /// <summary>
    /// This is called once per agent while the picker is built. Installed decides whether the agent
    /// starts ticked.
    /// </summary>
    public abstract AgentDetection Detect();

    /// <summary>Human-readable lines describing what <see cref="Configure"/> will write.</summary>
    public abstract IReadOnlyList<string> Plan(Options options);

    /// <summary>
    /// Recoverable problems should go into warnings. An exception thrown here aborts the whole run
    /// with exit 1, and agents after this one are left unconfigured.
    /// </summary>
    public abstract void Configure(string mainPy, Options options, List<string> warnings);

    /// <summary>A follow-up that happens after the config is written - restarting the agent, say.</summary>
    public virtual void AfterConfigure(Options options, List<string> warnings)
    {
    }

    /// <summary>--where: list every config this agent could be reading.</summary>
    public abstract void Describe();

    /// <summary>
    /// True when an agent supports <see cref="ConfigureFile"/>. With it, the verify step can
    /// let the user pick the exact config file that agent is using and fix it right there.
    /// </summary>
    public virtual bool SupportsManualConfigPick => false;

    /// <summary>
    /// Write the MCP server entry into one config file the user picked.
    /// </summary>
    public virtual void ConfigureFile(string path, string mainPy, Options options)
        => throw new NotSupportedException(DisplayName + " cannot be configured from a picked file.");

    /// <summary>
    /// Folder to open the config-file browser at. Null leaves the picker at its default.
    /// Only meaningful when SupportsManualConfigPick is true.
    /// </summary>
    public virtual string? ConfigPickerDirectory => null;

    /// <summary>
    /// The browser only offers files whose name matches this wildcard pattern.
    /// </summary>
    public virtual string ConfigFilePattern => "*.json";
}

/// <summary>An agent shown in the picker that is not supported yet.</summary>
internal sealed record PlannedAgent(string Id, string DisplayName);
