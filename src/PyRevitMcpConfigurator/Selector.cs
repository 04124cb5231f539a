namespace PyRevitMcpConfigurator;

/// <summary>One row of the checklist.</summary>
internal sealed class SelectItem(string id, string displayName, string detail, bool enabled, bool selected)
{
    public string Id { get; } = id;
    public string DisplayName { get; } = displayName;
    public string Detail { get; } = detail;

    /// <summary>A disabled row is shown but can never be ticked.</summary>
    public bool Enabled { get; } = enabled;
    public bool Selected { get; set; } = selected;
}

/// <summary>A line-based checklist: type row numbers to tick or untick them.</summary>
internal static class Selector
{
    /// <summary>
    /// The ids of the ticked rows once an empty line accepts them, or null when the user
    /// types q or the input ends.
    /// </summary>
    public static List<string>? MultiSelect(string title, List<SelectItem> items)
    {
        Ui.Step(title);
        while (true)
        {
            for (int i = 0; i < items.Count; i++)
            {
                SelectItem item = items[i];
                string box = !item.Enabled ? "[-]" : item.Selected ? "[x]" : "[ ]";
                Console.WriteLine($"  {i + 1,2}. {box} {item.DisplayName,-14} {item.Detail}");
            }
            Console.Write("  Numbers toggle rows, Enter accepts, q cancels: ");

            string? line = Console.ReadLine()?.Trim();
            if (line is null || line.Equals("q", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine();
                return null;
            }
            if (line.Length == 0)
            {
                return items.Where(r => r.Enabled && r.Selected).Select(r => r.Id).ToList();
            }

            foreach (string word in line.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(word, out int number) && number >= 1 && number <= items.Count && items[number - 1].Enabled)
                {
                    items[number - 1].Selected = !items[number - 1].Selected;
                }
                else
                {
                    Ui.Info($"\"{word}\" is not a row that can be ticked.");
                }
            }
        }
    }
}
