using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyRevitMcpConfigurator.Tests;

/// <summary>
/// A fresh HOME for one test, and the built program run in it as a child process with the
/// agents' own location variables unset and stubs/ first on PATH.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public static readonly string Stubs = FindStubs();

    public string Home { get; } = Directory.CreateTempSubdirectory("pyrevit-mcp-setup-").FullName;

    /// <summary>Variables for the child; PATH is stubs/ and then the test's own PATH unless set here.</summary>
    public Dictionary<string, string> Env { get; } = new()
    {
        ["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
    };

    /// <summary>A path under HOME.</summary>
    public string At(string relative) => Path.Combine(Home, relative);

    public string Write(string relative, string text)
    {
        string path = At(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(At(relative));

    /// <summary>pyRevit in place: its folder, and a main.py for --main-py.</summary>
    public string WithPyRevitAndMainPy()
    {
        Directory.CreateDirectory(At(".config/pyRevit"));
        return Write("main.py", "print('bridge')\n");
    }

    public (int Code, string Output) Run(string input, params string[] args)
    {
        // Uses the dotnet host running the tests when it is given, else dotnet from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pyrevit-mcp-setup.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "OPENCODE_CONFIG", "CODEX_HOME", "CLAUDE_CONFIG_DIR" })
        {
            // With these unset, the child looks up its config under the sandbox HOME and not the
            // user's real folders.
            start.Environment.Remove(name);
        }
        start.Environment["HOME"] = Home;
        // Env is applied last, so a test can override HOME or put back a removed variable.
        foreach (var (name, value) in Env)
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        // Closing stdin gives the program end of input instead of leaving a prompt waiting.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Stderr is drained concurrently so that a full pipe on either stream cannot deadlock the
        // child.
        var stderr = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // This waits at most 120000 ms, which is two minutes.
        Assert.True(process.WaitForExit(120000), "the program did not finish");
        // Stderr is appended after stdout, not interleaved with it.
        return (process.ExitCode, output + stderr.Result);
    }

    public void Dispose() => Directory.Delete(Home, recursive: true);

    /// <summary>Runs code that talks to the console, with <paramref name="input"/> typed in; returns what it printed.</summary>
    public static string WithConsole(string input, Action action)
    {
        // Console is process-wide, which is why test parallelization is disabled.
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        return output.ToString();
    }

    private static string FindStubs()
    {
        // Walks up from the build output to the nearest folder that holds stubs/.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                return Path.Combine(dir.FullName, "stubs");
            }
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
