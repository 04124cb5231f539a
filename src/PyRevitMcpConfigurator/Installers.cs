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
        if (!Shell.Succeeds("powershell", ["-ExecutionPolicy", "ByPass", "-c", "irm https://astral.sh/uv/install.ps1 | iex"],
                300000, out _, out error))
        {
            return false;
        }
        if (IsInstalled(out version))
        {
            return true;
        }
        error = "the script ran, but uv is still not found.";
        return false;
    }
}

/// <summary>Reinstalling the Python the server runs with, through uv.</summary>
internal static class PythonInstaller
{
    public const string ManualHint = "To do it by hand:  uv python install --reinstall 3.14";

    /// <summary>On success <paramref name="detail"/> is what uv reported last.</summary>
    public static bool Reinstall(out string detail, out string? error)
    {
        bool reinstalled = Shell.Succeeds("uv", ["python", "install", "--reinstall", "3.14"], 600000, out string output, out error);
        detail = Shell.Lines(output).LastOrDefault() ?? "done";
        return reinstalled;
    }
}

/// <summary>Windows' package manager, for pyRevit and Git.</summary>
internal static class Winget
{
    public static bool IsAvailable => Shell.Exists("winget", out _, "--version");

    public static bool Install(string id, out string? error)
        => Shell.Succeeds("winget", ["install", "--id", id, "-e", "--accept-source-agreements", "--accept-package-agreements"],
            900000, out _, out error);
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
        mainPy = Path.Combine(targetDir, "main.py");
        if (!Shell.Succeeds("git", ["clone", RepositoryUrl, targetDir], 600000, out _, out error))
        {
            return false;
        }
        if (File.Exists(mainPy))
        {
            return true;
        }
        error = "the clone has no main.py at " + mainPy;
        return false;
    }

    /// <summary><c>git pull --ff-only</c> in the extension; false with the reason when it can't.</summary>
    public static bool Update(string extensionDir, out string? note)
    {
        if (!Directory.Exists(Path.Combine(extensionDir, ".git")))
        {
            note = extensionDir + " is not a git checkout.";
            return false;
        }
        bool updated = Shell.Succeeds("git", ["-C", extensionDir, "pull", "--ff-only"], 300000, out string output, out note);
        note ??= Shell.Lines(output).FirstOrDefault();
        return updated;
    }
}
