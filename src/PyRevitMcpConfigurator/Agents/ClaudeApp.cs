using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PyRevitMcpConfigurator;

/// <summary>Restarting Claude Desktop, which only re-reads its config at startup.</summary>
internal static class ClaudeApp
{
    /// <summary>
    /// GetProcessesByName takes the name without ".exe". The path markers below then decide which
    /// of these processes are Claude Desktop.
    /// </summary>
    private const string ProcessName = "claude";
    private const string PerUserMarker = @"\AnthropicClaude\";
    /// <summary>
    /// Store packages install under WindowsApps in a folder that starts with the package name, so
    /// this substring marks the packaged build.
    /// </summary>
    private const string StoreMarker = @"\WindowsApps\Claude_";

    /// <summary>Whether a Claude Desktop process is running (either deployment).</summary>
    public static bool IsRunning => DesktopProcesses().Count > 0;

    /// <summary>What is running, for the warning when there is no way to restart it.</summary>
    public static List<string> DescribeRunning() =>
        DesktopProcesses().Select(p => $"pid {p.Id}  {PathOf(p)}").Distinct().ToList();

    /// <summary>
    /// Shut Claude Desktop down completely and start it again.
    /// Returns false (with a reason) when it could not be restarted - the
    /// config is already written either way, so the caller can tell the user.
    /// </summary>
    public static bool Restart(out string? error)
    {
        error = null;
        // Taken once. The same list decides the build and is closed, and it is the only set of
        // processes touched.
        var running = DesktopProcesses();
        if (running.Count == 0)
        {
            error = "Claude Desktop does not appear to be running.";
            return false;
        }

        // One Store process is enough to treat the whole run as the Store build. Processes whose
        // path cannot be read do not count.
        var isStoreBuild = running.Select(PathOf).Any(p => p is not null && IsStoreBuild(p));

        // Where to bring it back up, found before the old process goes away.
        // The Store build is launched through its app id, so a second tile
        // that happens to share the icon is never started instead.
        var storeAppId = isStoreBuild ? StoreAppId() : null;
        var perUserExe = isStoreBuild ? null : PerUserExecutable;

        foreach (var process in running)
        {
            try
            {
                // CloseMainWindow lets it run its own exit path (flush settings,
                // close the MCP connection). Fall back to Kill if it ignores us.
                if (!process.CloseMainWindow() || !process.WaitForExit(10000))
                    process.Kill();
                // Kill does not wait for exit, so wait again (up to 10 s) before relaunching.
                process.WaitForExit(10000);
            }
            catch (Exception ex)
            {
                // Stops at the first process that cannot be closed. Any already closed stay
                // closed, and nothing is restarted.
                error = $"Could not close Claude Desktop: {ex.Message}";
                return false;
            }
        }

        try
        {
            if (isStoreBuild)
            {
                if (storeAppId is null)
                {
                    error = "Claude Desktop was closed but its Store app id was not found - start it from the Start menu.";
                    return false;
                }
                // explorer.exe with shell:appsFolder\<AppID> launches the packaged app by its
                // AppID. The exe under WindowsApps is never started directly.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"shell:appsFolder\\{storeAppId}", UseShellExecute = true });
                return true;
            }

            if (perUserExe is null)
            {
                error = "Claude Desktop was closed but its executable was not found - start it yourself.";
                return false;
            }
            Process.Start(new ProcessStartInfo { FileName = perUserExe, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            error = $"Could not start Claude Desktop again: {ex.Message}";
            return false;
        }
    }

    private static bool IsStoreBuild(string path) => path.Contains(StoreMarker, StringComparison.OrdinalIgnoreCase);

    private static string? PerUserExecutable
    {
        get
        {
            var installRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude");
            // No install root means there is no per-user build to relaunch, and Restart reports
            // that. Otherwise app-* folders are tried in descending name order, and the first one
            // holding claude.exe wins.
            if (!Directory.Exists(installRoot)) return null;
            // Electron's app folders (app-X.Y.Z) and the claude.exe next to them.
            return Directory.EnumerateDirectories(installRoot, "app-*")
                            .OrderByDescending(d => d)
                            .Select(d => Path.Combine(d, "claude.exe"))
                            .FirstOrDefault(File.Exists);
        }
    }

    private static List<Process> DesktopProcesses()
    {
        // Our own pid and CLAUDE_PID are excluded before any path check, because they can share
        // both the name and the AnthropicClaude path.
        var exclude = ProtectedProcessIds();
        var found = new List<Process>();
        Process[] processes;
        // If enumeration fails, report nothing running rather than throw.
        try { processes = Process.GetProcessesByName(ProcessName); }
        catch { return found; }

        foreach (var process in processes)
        {
            if (exclude.Contains(process.Id)) continue;
            var path = PathOf(process);
            if (path is null) continue;                   // cannot verify - never kill on a guess
            if (path.Contains(PerUserMarker, StringComparison.OrdinalIgnoreCase) || IsStoreBuild(path))
                found.Add(process);
        }
        return found;
    }

    /// <summary>
    /// Processes that must never be treated as Claude Desktop: this installer
    /// itself when it is launched from a claude-code session, and that session.
    /// Both carry the executable name and can live under AnthropicClaude\, so
    /// the name and path alone cannot tell them apart.
    /// </summary>
    private static HashSet<int> ProtectedProcessIds()
    {
        IEnumerable<int> ids =
        [
            Environment.ProcessId, // us
            ..(int.TryParse(Environment.GetEnvironmentVariable("CLAUDE_PID"), out var p) ? new[] { p } : []),
        ];

        return new HashSet<int>(ids);
    }

    private static string? PathOf(Process process)
    {
        // An empty file name is treated the same as an unreadable one, so that process is skipped.
        try { var path = process.MainModule?.FileName; return string.IsNullOrEmpty(path) ? null : path; }
        catch { return null; }                             // access denied / exited - unusable
    }

    /// <summary>The AppID the shell uses to launch the packaged build.</summary>
    private static string? StoreAppId()
    {
        // The first Start menu AppID matching Claude_* is taken. A failed, timed-out (20 s) or
        // non-zero run yields null, and Restart then asks the user to start it by hand.
        if (!Shell.TryRun("powershell", ["-NoProfile", "-NonInteractive", "-Command",
                "(Get-StartApps | Where-Object { $_.AppID -like 'Claude_*' } | Select-Object -First 1).AppID"],
                out var code, out var output, timeoutMs: 20000) || code != 0)
            return null;
        // Trim also strips the \r that Windows line endings leave after Split('\n').
        var appId = output.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
        return string.IsNullOrEmpty(appId) ? null : appId;
    }
}
