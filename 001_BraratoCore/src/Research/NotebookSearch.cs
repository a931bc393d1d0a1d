using Brarato.Core.Items;

namespace Brarato.Core.Research;

/// <summary>What a notebook match comes from.</summary>
public enum NotebookSection { Substances, Elements, Experiments, Spectra, Procedures = 4, Notes }

/// <summary>One match: where it is, what page to open, what to call it, and the line of whatever matched.</summary>
public sealed record NotebookHit(NotebookSection Section, string Ref, string Title, string Snippet);

/// <summary>Case-blind, plain-text lookup over everything the notebook holds.</summary>
public static class NotebookSearch
{
    /// <summary>Most matches one search lists — a page, not an index to page through.</summary>
    public const int MaxHits = 50;

    /// <summary>Every matching notebook page for a plain-text <paramref name="query"/>, with a short
    /// cut out around the first field each page matched in (see <see cref="Snippet"/>) — or none for
    /// an empty or all-blank query or one no page matches.
    /// Substances match on their recorded name, what they are called, their look, their notes and
    /// their rows; elements on their names; experiments on their question, what went in and what was
    /// seen; procedures on their name; notes on their title and their text.</summary>
    public static IReadOnlyList<NotebookHit> Find(Notebook notebook, string query,
        Func<string, string> nameOf, Func<string, string>? lookOf = null)
    {
        // The query is trimmed, so an all-blank query returns no hits.
        string text = query.Trim();
        List<NotebookHit> hits = [];
        if (text.Length == 0)
        {
            return hits;
        }

        void Match(NotebookSection section, string reference, string title, params string[] fields)
        {
            // Once MaxHits is reached, later pages are ignored, so earlier sections win. Each page
            // gives at most one hit, cut from its first matching field.
            if (hits.Count >= MaxHits || fields.FirstOrDefault(field => Contains(field, text)) is not { } hit)
            {
                return;
            }
            hits.Add(new NotebookHit(section, reference, title, Snippet(hit, text)));
        }

        // Substances are listed by display name, ignoring case under the current culture.
        foreach (SubstancePage page in notebook.Substances.Values.OrderBy(p => nameOf(p.Key), StringComparer.CurrentCultureIgnoreCase))
        {
            IEnumerable<string> rows = NotebookText.Rows(page.Traits, nameOf).Select(row => row.Item1 + ": " + row.Item2);
            // Without lookOf the look field is empty, and it cannot match a non-empty query.
            Match(NotebookSection.Substances, "substance:" + page.Key, nameOf(page.Key),
                [page.Name ?? "", nameOf(page.Key), lookOf?.Invoke(page.Key) ?? "", page.Notes, .. rows]);
        }
        foreach ((int number, string name) in notebook.ElementNames)
        {
            Match(NotebookSection.Elements, "element:" + number.ToString(System.Globalization.CultureInfo.InvariantCulture), name, name);
        }
        // The experiments list is read from its end.
        foreach (Experiment experiment in Enumerable.Reverse(notebook.Experiments))
        {
            (string question, string took) = NotebookText.ExperimentText(experiment, nameOf);
            Match(NotebookSection.Experiments, "experiment:" + experiment.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), question,
                [question, took, .. experiment.Seen]);
        }
        foreach (Procedure procedure in notebook.Procedures)
        {
            Match(NotebookSection.Procedures, "procedure:" + procedure.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), procedure.Name, procedure.Name);
        }
        foreach (NotePage note in notebook.Notes)
        {
            Match(NotebookSection.Notes, "note:" + note.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), note.Title, [note.Title, note.Text]);
        }
        return hits;
    }

    /// <summary>
    /// The match follows the current culture, ignoring case, and uses the same comparison as
    /// Snippet.
    /// </summary>
    private static bool Contains(string field, string text) => field.Contains(text, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>A short cut out around where the query matched in <paramref name="field"/>: up to
    /// twenty-five characters before it and thirty-five characters after it.</summary>
    private static string Snippet(string field, string text)
    {
        string flat = field.Replace('\n', ' ');
        // The index is searched again after newlines are flattened. When it is -1, the Math.Max
        // calls cut from the field's start. For example, a match at 100 with a query of 4 in a
        // 200-character field cuts 75 to 139, with an ellipsis at both ends.
        int at = flat.IndexOf(text, StringComparison.CurrentCultureIgnoreCase);
        int start = Math.Max(0, at - 25);
        int end = Math.Min(flat.Length, Math.Max(at, 0) + text.Length + 35);
        return (start > 0 ? "…" : "") + flat[start..end].Trim() + (end < flat.Length ? "…" : "");
    }
}
