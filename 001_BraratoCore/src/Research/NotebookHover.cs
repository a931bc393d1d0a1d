namespace Brarato.Core.Research;

/// <summary>A notebook entry, small enough to show as you point at it: its name and the first few
/// rows of its page, cut from the same rows as the page it leads to.</summary>
public static class NotebookHover
{
    /// <summary>The most trait rows a hover shows beneath the name.</summary>
    public const int MostRows = 3;

    /// <summary>A substance's page in a few lines: its name, then what's worth knowing about it — the
    /// same rows, in the same order, as the page gives them beneath its reading.</summary>
    public static IReadOnlyList<string> Lines(Notebook notebook, string substance, Func<string, string> nameOf)
    {
        // A null or unknown substance gives an empty list, with no name line and no rows.
        if (substance is null || !notebook.Substances.TryGetValue(substance, out SubstancePage page))
        {
            return [];
        }

        List<string> lines = [];
        string? named = page.Name;
        if (named is not null)
        {
            lines.Add("“" + named + "”");
        }
        // The rows come in the page's own order before the cut, so the hover shows the page's
        // first three rows and never a different pick.
        lines.AddRange(NotebookText.Rows(page.Traits, nameOf).Take(MostRows).Select(row => row.Item1 + ": " + row.Item2));
        return lines;
    }
}
