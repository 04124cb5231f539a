/*
 * Lists the files in a folder that match a pattern, sorted and numbered from 1, then loops until
 * the user types a list number, an existing file's path or nothing.
 */
namespace PyRevitMcpConfigurator;

/// <summary>Picks one file from a numbered list, or takes a typed path.</summary>
internal static class FilePicker
{
    /// <summary>The file picked, or null on an empty line or the end of input.</summary>
    public static string? Pick(string title, string? directory, string pattern)
    {
        Ui.Step(title);
        // A null or missing directory gives an empty list, so only a typed path can be picked
        // then.
        List<string> files = directory is not null && Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, pattern).OrderBy(f => f).ToList()
            : new List<string>();
        if (files.Count == 0)
        {
            Ui.Info($"no {pattern} files in {directory ?? "the current folder"}.");
        }
        for (int i = 0; i < files.Count; i++)
        {
            Console.WriteLine($"  {i + 1,2}. {files[i]}");
        }

        while (true)
        {
            Console.Write("  Number or path (Enter to skip): ");
            // Surrounding quotes are stripped so a pasted quoted path still resolves; at the end
            // of input the line is null and the pick returns null.
            string? line = Console.ReadLine()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(line))
            {
                return null;
            }
            // Numbers are tried before paths: with three files listed, "2" picks the second one
            // even if a file named 2 exists.
            if (int.TryParse(line, out int number) && number >= 1 && number <= files.Count)
            {
                return files[number - 1];
            }
            if (File.Exists(line))
            {
                return Path.GetFullPath(line);
            }
            Ui.Info($"\"{line}\" is neither a number in the list nor an existing file.");
        }
    }
}
