using PyRevitMcpConfigurator;

/// <summary>
/// Finds pyRevit, makes sure the <c>mcp-server-for-revit-python</c> extension and uv
/// are in place, then points whichever agents you pick at that server.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        // Warnings never stop the run; they are collected and printed at the end, and any warning
        // turns the exit code into 2.
        List<string> warnings = new();
        try
        {
            Options options = Options.Parse(args);

            // Help and version are answered before the header and before any prompt, so both work
            // in scripts.
            if (options.ShowHelp)
            {
                Options.PrintHelp();
                return 0;
            }

            if (options.ShowVersion)
            {
                Console.WriteLine("pyrevit-mcp-setup " + Ui.Version);
                return 0;
            }

            // This is set before any prompt. ResolveAutoMode may set it to true later, but
            // options.AssumeYes keeps the user's own flag.
            Ui.AssumeYes = options.AssumeYes;
            Ui.Header("[T] ZalviRix pyRevit MCP -> AI agent configurator  v" + Ui.Version);

            // --where only reports. It returns before auto mode, installs and writes.
            if (options.ShowWhere)
            {
                ShowAgents(options);
                return 0;
            }

            if (options.DryRun)
            {
                Ui.Info("dry run: nothing will be installed or written.");
            }

            // --- Choose agents ------------------------------------------------
            List<Agent> agents = ResolveAgents(options);
            // An empty list means the picker was cancelled or nothing was ticked.
            if (agents.Count == 0)
            {
                Console.WriteLine("Cancelled.");
                return 0;
            }

            // A single --config file can't cover several agents.
            if (options.ConfigPath is not null && agents.Count > 1)
            {
                // This is thrown before any prerequisite is touched, so the run stops with exit 1
                // and nothing has changed.
                throw new InvalidOperationException(
                    $"--config names one file, so it works with one agent at a time. Add --agents <{AgentRegistry.SupportedIds}> to say which.");
            }

            // This is resolved after the agent picker, so the picker itself stays interactive. It
            // comes before the prerequisite offers, so a yes here accepts all of them.
            bool autoMode = ResolveAutoMode(options);

            // --- Prerequisites ------------------------------------------------
            Ui.Step("uv (Python package manager)");
            if (UvInstaller.IsInstalled(out string? uvVersion))
            {
                Ui.Ok("found (" + uvVersion + ")");
            }
            else if (Ui.Offer("uv is missing. Install it now (Astral's official script)?", options["install-uv"], options.DryRun))
            {
                Console.WriteLine();
                if (UvInstaller.Install(out uvVersion, out string? uvError))
                {
                    Ui.Ok("installed (" + uvVersion + ")");
                }
                else
                {
                    warnings.Add("Could not install uv: " + uvError
                        + " Install it with:  powershell -c \"irm https://astral.sh/uv/install.ps1 | iex\"  (or: winget install --id astral-sh.uv -e)");
                }
            }
            else
            {
                warnings.Add("uv is missing - the MCP server will not start. Install it with:  powershell -c \"irm https://astral.sh/uv/install.ps1 | iex\"  (or: winget install --id astral-sh.uv -e)");
            }

            Ui.Step("pyRevit");
            // Installing pyRevit is only offered when winget is available. Otherwise the run goes
            // on with a warning.
            if (PyRevitLocator.IsInstalled)
            {
                Ui.Ok("found (" + PyRevitLocator.AppDataRoot + ")");
            }
            else if (Winget.IsAvailable && Ui.Offer("pyRevit is missing. Install it now (winget)?", options["install-pyrevit"], options.DryRun))
            {
                Console.WriteLine();
                if (Winget.Install("eirannejad.pyRevit", out string? pyRevitError))
                {
                    Ui.Ok("installed - it takes effect the next time Revit starts");
                }
                else
                {
                    warnings.Add("Could not install pyRevit: " + pyRevitError + " Download it from https://github.com/pyrevitlabs/pyRevit/releases");
                }
            }
            else
            {
                warnings.Add("pyRevit is not installed. Get it from https://github.com/pyrevitlabs/pyRevit/releases");
            }

            Ui.Step("mcp-server-for-revit-python extension");
            // This always returns a path, even when main.py does not exist yet, so the configs
            // below can still be written.
            string mainPy = EnsureExtension(options, warnings);

            // --- Show the plan ------------------------------------------------
            bool wantsRoutes = options["routes"] != false;

            Ui.Step("Configuration to write");
            foreach (Agent agent in agents)
            {
                Console.WriteLine("    " + agent.DisplayName + ":");
                foreach (string line in agent.Plan(options))
                {
                    Console.WriteLine("      " + line);
                }
                Console.WriteLine("      server \"" + agent.ServerName + "\" -> " + string.Join(' ', McpEntry.CommandLine(mainPy)));
            }
            // Routes are on unless explicitly turned off. An unset option counts as yes.
            if (wantsRoutes)
            {
                Console.WriteLine($"    {PyRevitLocator.ConfigIniPath}  ([routes] on 127.0.0.1:48884)");
            }
            Console.WriteLine();

            // Auto mode and a dry run both skip this question. The dry-run flag is passed on with
            // options to each write step below.
            if (!Ui.AssumeYes && !options.DryRun && !Ui.Confirm("Write these changes?"))
            {
                Console.WriteLine("Cancelled.");
                return 0;
            }

            // --- Write --------------------------------------------------------
            foreach (Agent agent in agents)
            {
                Ui.Step(agent.DisplayName);
                agent.Configure(mainPy, options, warnings);
            }

            if (wantsRoutes)
            {
                Ui.Step("pyRevit Routes server");
                string configIni = PyRevitLocator.ConfigIniPath;
                if (!File.Exists(configIni))
                {
                    warnings.Add("pyRevit config not found at " + configIni + " - run pyRevit once, then re-run this tool.");
                }
                else
                {
                    // A backup is made unless explicitly turned off. An empty change list means
                    // the routes settings were already in place.
                    List<string> changes = RoutesConfig.Apply(configIni, options.DryRun, options["backup"] != false, out string? backupPath);
                    if (backupPath is not null)
                    {
                        Ui.Info("backup: " + backupPath);
                    }
                    Ui.Ok(changes.Count == 0
                        ? "already enabled on 127.0.0.1:48884"
                        : "enabled on 127.0.0.1:48884 (" + string.Join(", ", changes) + ")");
                }

                // This probe runs even when the ini was missing. Silence here is expected before
                // Revit opens a model, so it is only reported as info.
                if (RoutesProbe.IsListening(1500))
                {
                    Ui.Ok("a routes server is answering on 127.0.0.1:48884");
                }
                else
                {
                    Ui.Info("nothing is listening on 127.0.0.1:48884 yet - expected until Revit is running with a model open.");
                }
            }

            // This runs before the agents' follow-ups, so an agent restarted there starts after
            // any Python reinstall.
            InstallPythonRuntime(options, warnings);

            foreach (Agent agent in agents)
            {
                agent.AfterConfigure(options, warnings);
            }

            // The check comes last, after the restarts, so the user answers about an agent that
            // has reloaded.
            RunVerifyPrompt(agents, options, autoMode, mainPy, warnings);

            // --- Done ---------------------------------------------------------
            Console.WriteLine();
            foreach (string warning in warnings)
            {
                Ui.Warn(warning);
            }
            Console.WriteLine();
            Console.WriteLine(options.DryRun
                ? "Dry run complete - nothing was changed."
                : "Done. Start Revit, open a model, then ask " + string.Join(" / ", agents.Select(a => a.DisplayName)) + " to list the Revit tools.");

            // Exit codes: 0 clean or cancelled, 2 finished with warnings, 1 stopped by an
            // exception.
            return warnings.Count > 0 ? 2 : 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine("ERROR: " + ex.Message);
            // Any exception ends the run here. Only its message is shown, with no stack trace.
            return 1;
        }
    }

    /// <summary>
    /// The agents to configure, either named outright with --agents, all of them with the
    /// all-agents option, or picked from a list of everything this tool supports. The list
    /// shows which ones are detected as installed and defaults to those.
    /// </summary>
    internal static List<Agent> ResolveAgents(Options options)
    {
        if (options.Agents is not null)
        {
            return options.Agents.Select(AgentRegistry.Find).ToList();
        }

        if (options.AllAgents)
        {
            return AgentRegistry.Supported.ToList();
        }

        // Detect once and reuse the result for both the defaults and the list.
        var detections = AgentRegistry.Supported
            .Select(agent => (Agent: agent, Detection: agent.Detect()))
            .ToList();

        // If nothing is detected, every supported agent starts ticked instead of none.
        bool anyDetected = detections.Any(d => d.Detection.Installed);

        var items = new List<SelectItem>();
        foreach (var (agent, detection) in detections)
        {
            // When nothing is detected at all, every supported agent starts selected.
            items.Add(new SelectItem(agent.Id, agent.DisplayName, detection.Detail, enabled: true, selected: detection.Installed || !anyDetected));
        }
        foreach (PlannedAgent planned in AgentRegistry.Planned)
        {
            items.Add(new SelectItem(planned.Id, planned.DisplayName, "not supported yet", enabled: false, selected: false));
        }

        // With --yes and no --agents, the defaults are taken as they stand. That means the
        // detected agents, or all of them if none was detected. A null list means the picker was
        // cancelled.
        List<string>? chosenIds = options.AssumeYes
            ? items.Where(r => r.Enabled && r.Selected).Select(r => r.Id).ToList()
            : Selector.MultiSelect("Set the Revit MCP server up for which agents?", items);

        if (chosenIds is null)
        {
            return new List<Agent>();
        }

        // OfType keeps only ids that resolve to an Agent.
        var chosen = chosenIds.Select(AgentRegistry.Find).OfType<Agent>().ToList();
        if (chosen.Count > 0)
        {
            Ui.Ok("configuring " + string.Join(", ", chosen.Select(a => a.DisplayName)));
        }
        return chosen;
    }

    /// <summary>
    /// Decide whether this run is unattended, and by whose answer: the --auto flag, or the
    /// user saying yes to the offer that opens every interactive run. Returns false on a dry
    /// run, when running unattended already, when auto mode is turned off, when there is no
    /// one to ask, or when they decline.
    /// </summary>
    internal static bool ResolveAutoMode(Options options)
    {
        // "auto" has three states. False means off, true means on without asking, and unset means
        // ask.
        if (options.DryRun || options.AssumeYes || options["auto"] == false)
        {
            return false;
        }

        if (options["auto"] != true)
        {
            // A redirected stdin has no one to answer the prompt below.
            if (Console.IsInputRedirected)
            {
                return false;
            }

            Ui.Step("Auto mode");
            Console.WriteLine("  Say yes once and every step below is accepted automatically:");
            Console.WriteLine("  missing prerequisites are installed, each config is written, and");
            Console.WriteLine("  Claude Desktop is restarted. You will still be asked at the end");
            Console.WriteLine("  whether the server was actually picked up.");

            if (!Ui.Confirm("Turn auto mode on?"))
            {
                return false;
            }
        }

        // Only Ui.AssumeYes changes here. RunVerifyPrompt tells auto mode apart from --yes by the
        // returned flag.
        Ui.AssumeYes = true;
        Ui.Ok("auto mode on - answering yes to every step.");
        return true;
    }

    /// <summary>
    /// Offer to reinstall the Python version the server runs with. This is an optional
    /// precaution for an agent's MCP integration not fully coming up; nothing else in this
    /// tool depends on it.
    /// </summary>
    internal static void InstallPythonRuntime(Options options, List<string> warnings)
    {
        Ui.Step("Python 3.14 (the interpreter uv runs the server with)");
        Console.WriteLine("  Note: an agent's MCP integration sometimes does not come up fully until this");
        Console.WriteLine("  Python is reinstalled, so this is a precaution - nothing is wrong if you skip it.");

        // uv is checked again because its install earlier may have been declined or may have
        // failed.
        if (!UvInstaller.IsInstalled(out _))
        {
            // uv is what installs it, so the hint points at uv.
            Ui.Info("skipped - uv is not available. " + PythonInstaller.ManualHint);
            return;
        }

        if (!Ui.Offer("Reinstall Python 3.14 now (uv python install --reinstall)?", options["reinstall-python"], options.DryRun))
        {
            return;
        }

        Console.WriteLine();
        if (PythonInstaller.Reinstall(out string detail, out string? error))
        {
            Ui.Ok("reinstalled (" + detail + ")");
        }
        else
        {
            warnings.Add($"Could not reinstall Python 3.14: {error} " + PythonInstaller.ManualHint);
        }
    }

    /// <summary>
    /// Ask whether each agent picked the new config up and, when it did not and the agent
    /// allows it, let the user pick the config file it is actually reading.
    /// </summary>
    internal static void RunVerifyPrompt(List<Agent> agents, Options options, bool autoMode, string mainPy, List<string> warnings)
    {
        // These prompts need someone at the keyboard.
        if (options.DryRun || options["verify"] == false || Console.IsInputRedirected)
        {
            return;
        }
        // --yes alone means nobody is at the keyboard. Auto mode still asks at the end, as its
        // prompt promises.
        if (options.AssumeYes && !autoMode)
        {
            return;
        }

        Ui.Step("Check");
        foreach (Agent agent in agents)
        {
            Console.WriteLine($"  In {agent.DisplayName}, \"{agent.ServerName}\" should now be listed under MCP servers.");

            // Agents that cannot take a picked file only get a yes/no question. A "no" becomes a
            // warning.
            if (!agent.SupportsManualConfigPick)
            {
                // No actionable fix to offer, so keep it to a yes/no.
                if (!Ui.Confirm("Is it loaded in " + agent.DisplayName + "?"))
                {
                    warnings.Add(agent.DisplayName + " did not pick the server up - run --where to see every config found.");
                }
                continue;
            }

            ConfirmOrFixOpenAgent(agent, options, mainPy, warnings);
        }
    }

    /// <summary>
    /// Ask whether the just-written config actually turned the server on. On a "no" this
    /// lets the user pick the *.json the agent is actually using, writes the same server
    /// entry into that file, runs <see cref="Agent.AfterConfigure"/> for that agent, and
    /// asks again, a few times.
    /// </summary>
    internal static void ConfirmOrFixOpenAgent(Agent agent, Options options, string mainPy, List<string> warnings)
    {
        const int MaxTries = 3;

        // A failed write uses up a try too. The warning after the loop says "three", so keep it in
        // step with MaxTries.
        for (int tries = 0; tries < MaxTries; tries++)
        {
            if (Ui.Confirm($"Is the config loaded (do you see the server in {agent.DisplayName})?"))
            {
                Ui.Ok("confirmed.");
                return;
            }

            Ui.Info($"Then {agent.DisplayName} is reading a different config file. Pick the one it actually uses and I will apply the same change there.");

            string? picked = FilePicker.Pick($"Select the config file {agent.DisplayName} is using", agent.ConfigPickerDirectory, agent.ConfigFilePattern);
            if (picked is null)
            {
                warnings.Add($"Could not confirm the server loaded in {agent.DisplayName}, and no config file was picked. Run with --where to see every config found, or pass --config <path>.");
                return;
            }

            // Written straight into the picked file rather than through Configure.
            try
            {
                agent.ConfigureFile(picked, mainPy, options);
            }
            catch (Exception ex)
            {
                Ui.Fail($"could not write {picked}: " + ex.Message);
                // The follow-up is skipped, and the user is asked again on the next try.
                continue;
            }

            // Only this agent gets its follow-up, so the picked file is taken up.
            agent.AfterConfigure(options, warnings);
        }

        warnings.Add($"{agent.DisplayName} still did not load it after three tries. Run --where to list every config found, and check the agent's own MCP settings screen.");
    }

    /// <summary>
    /// Find the extension, installing or updating it when asked. Falls back to the
    /// expected path when it cannot be found, so the config can still be written
    /// ahead of time if the user installs the extension later.
    /// </summary>
    internal static string EnsureExtension(Options options, List<string> warnings)
    {
        // An explicit main.py must exist. There is no fallback, and the throw ends the run with
        // exit 1.
        if (options.MainPyPath is not null)
        {
            string explicitPath = Path.GetFullPath(options.MainPyPath);
            if (!File.Exists(explicitPath))
            {
                throw new FileNotFoundException("No main.py at " + explicitPath);
            }
            Ui.Ok("using " + explicitPath);
            return explicitPath;
        }

        string? found = PyRevitLocator.FindMainPy();
        if (found is not null)
        {
            Ui.Ok("found (" + found + ")");

            // main.py sits in the extension root, which is the git checkout that gets pulled.
            string extensionDir = Path.GetDirectoryName(found)!;
            if (Ui.Offer("Check for an extension update (git pull)?", options["update-extension"], options.DryRun))
            {
                if (ExtensionInstaller.Update(extensionDir, out string? updateNote))
                {
                    Ui.Ok("up to date");
                }
                else
                {
                    // A failed update is only info. The installed copy is still used.
                    Ui.Info("skipped the update: " + updateNote);
                }
            }
            return found;
        }

        Ui.Info("not installed.");
        if (Ui.Offer("Install it now (git clone into " + ExtensionInstaller.DefaultPath + ")?", options["install-extension"], options.DryRun))
        {
            if (!EnsureGit(options, warnings))
            {
                warnings.Add("Git is required to clone the extension. Install it from https://git-scm.com/download/win, or install the extension from pyRevit > Extensions.");
            }
            else
            {
                Console.WriteLine();
                if (ExtensionInstaller.Clone(ExtensionInstaller.DefaultPath, out string? clonedPath, out string? error))
                {
                    Ui.Ok("installed (" + clonedPath + ")");
                    // This relies on Clone setting clonedPath whenever it returns true.
                    return clonedPath!;
                }
                warnings.Add("Could not install the extension: " + error);
            }
        }

        // This path may not exist. Returning it lets the configs be written ahead of the extension
        // install.
        string expected = Path.Combine(ExtensionInstaller.DefaultPath, "main.py");
        warnings.Add("The extension is not installed. Install it from pyRevit > Extensions (or re-run this tool and accept the offer), then re-run. Writing the expected path for now: " + expected);
        return expected;
    }

    /// <summary>
    /// Git is needed to clone the extension. Installing it is opt-in, like uv and pyRevit.
    /// Returns whether git is available afterwards.
    /// </summary>
    internal static bool EnsureGit(Options options, List<string> warnings)
    {
        if (ExtensionInstaller.IsGitInstalled(out string? gitVersion))
        {
            Ui.Info("git found (" + gitVersion + ")");
            return true;
        }

        // Without winget there is nothing to offer, so git simply counts as missing.
        if (!Winget.IsAvailable)
        {
            return false;
        }

        if (!Ui.Offer("Git is missing and is needed for that. Install it now (winget)?", options["install-git"], options.DryRun))
        {
            return false;
        }

        Console.WriteLine();
        if (Winget.Install("Git.Git", out string? error))
        {
            // A winget success is not taken as proof. Git is probed again before reporting it
            // available.
            return ExtensionInstaller.IsGitInstalled(out _);
        }

        warnings.Add("Could not install Git: " + error);
        return false;
    }

    /// <summary>
    /// <c>--where</c>: list the config files each agent reads from, found or not,
    /// without writing anything.
    /// </summary>
    internal static void ShowAgents(Options options)
    {
        // --agents narrows the report; otherwise every supported agent is listed.
        List<Agent> agents = options.Agents is not null
            ? options.Agents.Select(AgentRegistry.Find).ToList()
            : AgentRegistry.Supported.ToList();

        // Describe only reads. Nothing here writes or prompts.
        foreach (Agent agent in agents)
        {
            Ui.Step(agent.DisplayName + " config files found");
            agent.Describe();
        }
    }
}
