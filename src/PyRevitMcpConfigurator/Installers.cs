namespace PyRevitMcpConfigurator;

/// <summary>uv, which runs the MCP server, and Astral's script that installs it.</summary>
internal static class UvInstaller
{
    /// <summary>
    /// Whether uv answers. Astral's installer puts it in ~/.local/bin, which this process's
    /// PATH may not hold yet, so that folder is looked at and put on PATH too.
    /// </summary>
    public static bool IsInstalled(out string? version)
    {
        if (Shell.Exists("uv", out version, "--version"))
        {
            return true;
        }
        string dir = Path.Combine(ConfigProbe.Home, ".local", "bin");
        if (!File.Exists(Path.Combine(dir, OperatingSystem.IsWindows() ? "uv.exe" : "uv")))
        {
            return false;
        }
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return Shell.Exists("uv", out version, "--version");
    }

    /// <summary>Runs Astral's official install script, then looks for uv again.</summary>
    public static bool Install(out string? version, out string? error)
    {
        version = null;
        error = null;
        if (!Shell.TryRun("powershell", ["-ExecutionPolicy", "ByPass", "-c", "irm https://astral.sh/uv/install.ps1 | iex"],
                out int code, out string output, timeoutMs: 300000))
        {
            error = "could not run powershell.";
            return false;
        }
        if (code != 0)
        {
            error = Shell.Lines(output).FirstOrDefault() ?? $"the script exited with {code}.";
            return false;
        }
        if (!IsInstalled(out version))
        {
            error = "the script ran, but uv is still not found.";
            return false;
        }
        return true;
    }
}

/// <summary>Reinstalling the Python the server runs with, through uv.</summary>
internal static class PythonInstaller
{
    public const string ManualHint = "To do it by hand:  uv python install --reinstall 3.14";

    public static bool Reinstall(out string detail, out string? error)
    {
        detail = "";
        error = null;
        if (!Shell.TryRun("uv", ["python", "install", "--reinstall", "3.14"], out int code, out string output, timeoutMs: 600000))
        {
            error = "uv did not finish.";
            return false;
        }
        if (code != 0)
        {
            error = Shell.Lines(output).FirstOrDefault() ?? $"uv exited with {code}.";
            return false;
        }
        detail = Shell.Lines(output).LastOrDefault() ?? "done";
        return true;
    }
}

/// <summary>Windows' package manager, for pyRevit and Git.</summary>
internal static class Winget
{
    public static bool IsAvailable => Shell.Exists("winget", out _, "--version");

    public static bool Install(string id, out string? error)
    {
        error = null;
        if (!Shell.TryRun("winget", ["install", "--id", id, "-e", "--accept-source-agreements", "--accept-package-agreements"],
                out int code, out string output, timeoutMs: 900000))
        {
            error = "winget did not finish.";
            return false;
        }
        if (code != 0)
        {
            error = Shell.Lines(output).FirstOrDefault() ?? $"winget exited with {code}.";
            return false;
        }
        return true;
    }
}

/// <summary>The mcp-server-for-revit-python extension, cloned and updated with git.</summary>
internal static class ExtensionInstaller
{
    private const string RepositoryUrl = "https://github.com/mcp-servers-for-revit/mcp-server-for-revit-python.git";

    /// <summary>Where pyRevit looks for extensions: Extensions\mcp-server-for-revit-python.</summary>
    public static string DefaultPath => Path.Combine(PyRevitLocator.AppDataRoot, "Extensions", "mcp-server-for-revit-python");

    public static bool IsGitInstalled(out string? version) => Shell.Exists("git", out version, "--version");

    public static bool Clone(string targetDir, out string? mainPy, out string? error)
    {
        mainPy = null;
        error = null;
        if (!Shell.TryRun("git", ["clone", RepositoryUrl, targetDir], out int code, out string output, timeoutMs: 600000))
        {
            error = "git clone did not finish.";
            return false;
        }
        if (code != 0)
        {
            error = Shell.Lines(output).FirstOrDefault() ?? $"git exited with {code}.";
            return false;
        }
        mainPy = Path.Combine(targetDir, "main.py");
        if (!File.Exists(mainPy))
        {
            error = "the clone has no main.py at " + mainPy;
            return false;
        }
        return true;
    }

    /// <summary><c>git pull --ff-only</c> in the extension; false with the reason when it can't.</summary>
    public static bool Update(string extensionDir, out string? note)
    {
        if (!Directory.Exists(Path.Combine(extensionDir, ".git")))
        {
            note = extensionDir + " is not a git checkout.";
            return false;
        }
        if (!Shell.TryRun("git", ["-C", extensionDir, "pull", "--ff-only"], out int code, out string output, timeoutMs: 300000))
        {
            note = "git pull did not finish.";
            return false;
        }
        note = Shell.Lines(output).FirstOrDefault() ?? $"git exited with {code}.";
        return code == 0;
    }
}
