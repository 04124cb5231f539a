namespace PyRevitMcpConfigurator;

/// <summary>The console: one marked style for every line, and the yes/no questions.</summary>
internal static class Ui
{
    /// <summary>The tool's version, the one place it is written.</summary>
    public const string Version = "1.0.0";

    /// <summary>Answer yes to every offer instead of asking.</summary>
    public static bool AssumeYes { get; set; }

    public static void Header(string title)
    {
        Console.WriteLine(title);
        Console.WriteLine(new string('=', title.Length));
    }

    public static void Step(string title)
    {
        Console.WriteLine();
        Console.WriteLine("[>] " + title);
    }

    public static void Ok(string message) => Console.WriteLine("  [+] " + message);

    public static void Info(string message) => Console.WriteLine("  [i] " + message);

    public static void Warn(string message) => Console.WriteLine("  [!] " + message);

    public static void Fail(string message) => Console.WriteLine("  [x] " + message);

    /// <summary>Ask a yes/no question; only y or yes is a yes, and no input at all is a no.</summary>
    public static bool Confirm(string question)
    {
        Console.Write("  [?] " + question + " [y/n] ");
        string? answer = Console.ReadLine();
        if (answer is null)
        {
            Console.WriteLine();
            return false;
        }
        return answer.Trim().ToLowerInvariant() is "y" or "yes";
    }

    /// <summary>
    /// An offer to do something: never on a dry run, as answered on the command line when
    /// it was, yes under --yes or auto mode, otherwise asked.
    /// </summary>
    public static bool Offer(string question, bool? answer, bool dryRun)
    {
        if (dryRun)
        {
            Info("dry run: would ask \"" + question + "\"");
            return false;
        }
        if (answer is not null)
        {
            Info(question + (answer.Value ? " yes" : " no") + " (from the command line)");
            return answer.Value;
        }
        if (AssumeYes)
        {
            Info(question + " yes");
            return true;
        }
        return Confirm(question);
    }
}
