using System.Diagnostics;

namespace PyRevitMcpConfigurator;

/// <summary>Runs other programs and collects what they print.</summary>
internal static class Shell
{
    /// <summary>Whether <paramref name="name"/> starts and exits 0; its first line of output is the version.</summary>
    public static bool Exists(string name, out string? version, params string[] args)
    {
        version = null;
        if (!TryRun(name, args, out int code, out string output, timeoutMs: 15000) || code != 0)
        {
            return false;
        }
        version = Lines(output).FirstOrDefault();
        return true;
    }

    /// <summary>
    /// Runs a program that should exit 0; when it can't be run, runs too long or fails,
    /// <paramref name="error"/> says so, with its first line of output where it printed one.
    /// </summary>
    public static bool Succeeds(string file, string[] args, int timeoutMs, out string output, out string? error)
    {
        error = null;
        if (!TryRun(file, args, out int code, out output, timeoutMs))
        {
            error = file + " could not be run, or did not finish.";
        }
        else if (code != 0)
        {
            error = Lines(output).FirstOrDefault() ?? $"{file} exited with {code}.";
        }
        return error is null;
    }

    /// <summary>The non-empty lines of a program's output, trimmed.</summary>
    public static IEnumerable<string> Lines(string output)
        => output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

    /// <summary>
    /// Run a program to its end; <paramref name="output"/> is its standard output and error
    /// together. False when it cannot start, or runs past the timeout (it is killed then).
    /// </summary>
    public static bool TryRun(string file, string[] args, out int code, out string output, int timeoutMs)
    {
        code = -1;
        output = "";
        var start = new ProcessStartInfo(Resolve(file))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception)
        {
            return false;
        }
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit(timeoutMs))
        {
            try { process.Kill(entireProcessTree: true); } catch (Exception) { }
            return false;
        }
        code = process.ExitCode;
        output = stdout.Result + stderr.Result;
        return true;
    }

    /// <summary>
    /// On Windows a bare name is looked up through PATH and PATHEXT, so the .cmd shims npm
    /// installs start too; elsewhere the system finds it.
    /// </summary>
    private static string Resolve(string file)
    {
        if (!OperatingSystem.IsWindows() || file.IndexOfAny(['\\', '/']) >= 0)
        {
            return file;
        }
        string[] extensions = Path.HasExtension(file)
            ? [""]
            : (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string extension in extensions)
            {
                string candidate = Path.Combine(dir, file + extension);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return file;
    }
}
