using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The bench book's substances page: named piles and precious things on the left,
/// the chosen one's page on the right - what it looks like, a title you can make
/// your own, everything worked out about it, how it reads to the spectrometer, the
/// notes you have put on it, and the experiments run with it.
/// </summary>
public sealed class SubstancesView(NotebookScreen screen)
    : NotebookView(screen)
{
    /// <summary>
    /// Caps the experiments listed under a substance; the newest come first.
    /// </summary>
    const int ExperimentsListed = 8;

    /// <summary>
    /// Can name a key the book does not hold, since Open takes any address; Write then shows a page
    /// with no record behind it.
    /// </summary>
    string? _chosen;
    bool _focusNotes;
    readonly Writing _notes = new();

    /// <inheritdoc />
    public override NotebookSection Section => NotebookSection.Substances;

    /// <summary>The first substance's address, for the index field.</summary>
    public override string? First => Ordered().FirstOrDefault() is { } key ? $"substance:{key}" : null;

    /// <summary>
    /// The opened substance's address, so the wearer can come straight back
    /// to whatever a copied link named.
    /// </summary>
    public override string? PageRef => _chosen is { } at && Book.Substances.ContainsKey(at) ? $"substance:{at}" : null;

    /// <summary>Opens the substance at an address, a link's own seek.</summary>
    /// <param name="reference">The address.</param>
    public override void Open(string reference)
    {
        // An address without this prefix leaves the current choice as it was. The match is
        // ordinal, so case must be exact.
        if (reference.StartsWith("substance:", StringComparison.Ordinal))
            _chosen = reference["substance:".Length..];
    }

    /// <summary>
    /// Opens a substance's page and puts the cursor in the notes - what the
    /// bench prompt's "Write about it" leads to.
    /// </summary>
    /// <param name="substance">The substance, by what it is.</param>
    public void WriteNotes(string substance)
    {
        _chosen = substance;
        // Used up by the next Build, which moves focus into the notes once and then clears the
        // flag.
        _focusNotes = true;
    }

    /// <inheritdoc />
    public override void Tick(double delta) => _notes.Tick(delta);

    /// <inheritdoc />
    public override void Flush() => _notes.Flush();

    /// <inheritdoc />
    public override void Build(VBoxContainer page)
    {
        var keys = Ordered().ToList();
        // Falls back to the first entry only when nothing is chosen. A chosen key that is no
        // longer listed is kept as it is.
        _chosen ??= keys.FirstOrDefault();

        var split = BenchStyle.Row(18);
        split.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        page.AddChild(split);

        var left = BenchStyle.Column(0);
        foreach (var key in keys)
            left.AddChild(NotebookStyle.Entry(Client.NameOf(key),
                () => { _chosen = key; Screen.Rewrite(); },
                key == _chosen, 16));
        if (keys.Count == 0)
            left.AddChild(NotebookStyle.Label("Nothing yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic, false));
        var entries = BenchStyle.Scroll(left, 6);
        entries.CustomMinimumSize = new Vector2(230, 0);
        split.AddChild(entries);

        split.AddChild(new ColorRect { Color = NotebookStyle.Rule,
            CustomMinimumSize = new Vector2(1, 0), MouseFilter = Control.MouseFilterEnum.Ignore });

        var right = BenchStyle.Column(10);
        if (_chosen is { } key2)
            Write(right, key2);
        split.AddChild(Scroll(right));
    }

    /// <summary>
    /// Sorted by the shown name, case-insensitively in the current culture, so a renamed substance
    /// moves to its new place in the list.
    /// </summary>
    IEnumerable<string> Ordered() => Book.Substances.Keys.OrderBy(Client.NameOf, StringComparer.CurrentCultureIgnoreCase);

    void Write(VBoxContainer body, string key)
    {
        string look = Substances.LookOf(key, Client.Items, Client.Blocks);
        // Page stays null for a substance the book has no record of; everything below must allow
        // for that.
        Book.Substances.TryGetValue(key, out var page);
        string shown = Client.NameOf(key);

        var title = NotebookStyle.Underlined(shown, 26, bold: NotebookStyle.Bold);
        title.PlaceholderText = look;
        title.TextSubmitted += _ => title.ReleaseFocus();
        title.FocusExited += () =>
        {
            // Only what has actually changed is sent - the placeholder could not
            // clear its own name back from the field otherwise.
            if (title.Text.Trim() != shown && page is not null)
                Client.NotebookAction(NotebookCommand.NameSubstance, key,
                    title.Text.Trim() == look ? "" : title.Text);
        };
        // A name can only be sent for a substance that has a record.
        title.Editable = page is not null;
        body.AddChild(title);

        string firstSeen = page is null
            ? "not met yet"
            : $"first noted on day {NotebookText.Day(page.FirstSeen, Client.DaySeconds)}";
        // The look is added beside the date only when the page carries its own Name.
        body.AddChild(NotebookStyle.Label(page?.Name is not null ? $"{look} · {firstSeen}" : firstSeen,
            16, NotebookStyle.Ink2, NotebookStyle.Italic, false));

        var traits = BenchStyle.Column(0);
        foreach (var (label, text) in NotebookText.Rows(page?.Traits ?? [], Client.NameInText))
            traits.AddChild(NotebookStyle.Row(label, text, 150));
        // Only the last reading id is shown. A null page makes the comparison false, and an id
        // that no longer resolves skips the whole spectrum row.
        if (page?.Readings.Count > 0 && Book.ReadingById(page.Readings[^1]) is { } reading)
        {
            // The notebook keeps what the spectrometer read of it, and the record
            // reprints that faithfully - the same on any screen, and nothing the
            // record lacks is quietly filled in from the item itself.
            var spectrum = BenchStyle.Column(4);
            spectrum.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            spectrum.AddChild(NotebookStyle.Pasted(new SpectrumStrip
            {
                Lines = reading.Lines,
                Labels = false,
                CustomMinimumSize = new Vector2(320, 52),
            }));
            if (reading.Kind == ReadingKind.ExcitedSpectrum)
            {
                // Element is checked as a 1-based index into the element table; out of range, the
                // numbers line is left out rather than looked up.
                if (reading.Element >= 1 && reading.Element <= Client.Items.Elements.All.Count)
                    spectrum.AddChild(NotebookStyle.Mono(string.Join("   ",
                        Spectrometer.Numbers(Client.Items.Elements[reading.Element])),
                        12, NotebookStyle.Ink2));
            }
            string when = NotebookText.DayAndTime(reading.WorldSeconds, Client.DaySeconds)
                + (page!.Readings.Count > 1 ? $" · {NotebookText.Count(page.Readings.Count)} readings" : "");
            spectrum.AddChild(NotebookStyle.Mono(when, 12, NotebookStyle.Ink2));
            var row = BenchStyle.Row(12);
            var heading = NotebookStyle.Label("Spectrum", 16, NotebookStyle.Ink2, NotebookStyle.Italic, false);
            // Same 150 width as the trait rows' labels, so the headings line up.
            heading.CustomMinimumSize = new Vector2(150, 0);
            row.AddChild(heading);
            row.AddChild(spectrum);
            traits.AddChild(row);
        }
        // Shown when there are neither traits nor a usable reading.
        if (traits.GetChildCount() == 0)
            traits.AddChild(NotebookStyle.Label("Nothing seen of it yet.", 16, NotebookStyle.Ink2, NotebookStyle.Italic, false));
        body.AddChild(traits);

        // The last few times the wearer has run an experiment with this, told the
        // way the journal tells them.
        var runs = page?.Experiments
            .Select(Book.ExperimentById).OfType<Experiment>()
            .Reverse().Take(ExperimentsListed).ToList() ?? [];
        // Ids that do not resolve are dropped before the cap, so up to eight found experiments are
        // listed, taken from the end of the list.
        if (runs.Count > 0)
        {
            body.AddChild(NotebookStyle.Label("Experiments", 16, NotebookStyle.Ink2, NotebookStyle.Italic, false));
            foreach (var experiment in runs)
            {
                var (starts, ends) = NotebookText.ExperimentText(experiment, Client.NameInText, UnitOf);
                string when = NotebookText.DayAndTime(experiment.WorldSeconds, Client.DaySeconds);
                body.AddChild(NotebookStyle.Label($"{when} · {StationName(experiment.Station)}: {starts}. {ends}",
                    15, NotebookStyle.Ink, null, true));
            }
        }

        body.AddChild(NotebookStyle.Label("Your notes", 16, NotebookStyle.Ink2, NotebookStyle.Italic, false));
        var notes = NotebookStyle.Notes(minHeight: 90);
        notes.Text = page?.Notes ?? "";
        // Every edit goes through _notes, which Tick drives. Leaving the field flushes it, as does
        // this view's own Flush.
        notes.TextChanged += () => _notes.Changed(() =>
            Client.NotebookAction(NotebookCommand.NoteSubstance, key, notes.Text));
        notes.FocusExited += _notes.Flush;
        body.AddChild(notes);

        if (_focusNotes)
        {
            _focusNotes = false;
            // Deferred because the field has only just been added. The flag is already cleared, so
            // later rebuilds leave focus alone.
            notes.CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    /// <summary>
    /// An item the table does not know counts as 0 kg per unit.
    /// </summary>
    double UnitOf(string item) => Client.Items.Contains(item) ? Client.Items[item].UnitKg : 0.0;
}
