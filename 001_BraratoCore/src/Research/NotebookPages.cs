using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Core.World;

namespace Brarato.Core.Research;

/// <summary>A page made into an object — what a <see cref="CopiedPage"/> is made of, and what makes
/// one: <see cref="Copy"/> takes an address the cursor already follows (the same <c>kind:argument</c>
/// strings the reading's links carry, written here) and lifts the page it names out of the notebook
/// whole; <see cref="Sheet"/> writes the same shape for a pattern sheet, and
/// <see cref="ProvenText"/> for the finishing it carries.</summary>
public static class NotebookPages
{
    /// <summary>How many of a substance's experiments a copied page lists, latest first.</summary>
    public const int ExperimentsListed = 8;

    /// <summary>How many readings one <c>readings</c> page folds in — a comparison is for a handful
    /// of spectra, not the whole notebook.</summary>
    public const int MostReadings = 6;

    /// <summary>How many pin board cells make up one row of a copied board.</summary>
    private const int PinsPerRow = 18;

    /// <summary>How a write-up names a thing: its notebook name if it has one, else its look — the same
    /// two answers the rows and the page give.</summary>
    public static Func<string, string> NamesIn(Notebook notebook, ItemRegistry items, BlockRegistry blocks) => substance =>
    {
        // A recorded notebook name always wins over the look.
        if (notebook.Substances.TryGetValue(substance, out SubstancePage page) && page.Name is { } named)
        {
            return named;
        }

        string look = Substances.LookOf(substance, items, blocks);
        // The look is lower-cased at its first letter so it reads mid-sentence. An empty look
        // comes back as it is, so nothing indexes an empty string.
        return look.Length > 0 ? char.ToLowerInvariant(look[0]) + look[1..] : look;
    };

    /// <summary>Lift the page <paramref name="pageRef"/> names (a <c>kind:argument</c> address hovered
    /// off a reading's link) out of the notebook, or null when the address names nothing on it — an
    /// unknown kind, a bad number or a missing page all come up empty rather than copying a
    /// wrong page in.</summary>
    /// <remarks><paramref name="plans"/> gives a procedure's place its own name — the station it was
    /// made on; left null, a place that is not a built station is simply named as what happens there.
    /// <paramref name="daySeconds"/> dates the copies by the day they were made, the way the pages do.</remarks>
    public static CopiedPage Copy(Notebook notebook, string pageRef,
        Func<string, string> copierNames, ItemRegistry items, BlockRegistry blocks,
        string copier, double now, string key, StationPlans? plans = null, double daySeconds = 3600d)
    {
        // Only the first colon splits, so the argument may hold more colons. With no colon the
        // whole text is the kind and the argument is empty.
        int colon = pageRef.IndexOf(':', StringComparison.Ordinal);
        string kind = colon >= 0 ? pageRef[..colon] : pageRef;
        string rest = colon >= 0 ? pageRef[(colon + 1)..] : "";
        Writer writer = new(notebook, copierNames, items, blocks, plans, daySeconds);
        // "elements" and "pins" match only with no colon at all, so "pins:" comes up empty. The
        // numbered kinds need an invariant integer argument, or they also come up empty.
        bool filled = kind switch
        {
            "substance" => writer.Substance(rest),
            "elements" when colon < 0 => writer.Elements(),
            "pins" when colon < 0 => writer.Pins(),
            "reading" => writer.Readings(rest),
            "experiment" when Id(rest) is { } id => writer.Experiment(id),
            "procedure" when Id(rest) is { } id => writer.Procedure(id),
            "note" when Id(rest) is { } id => writer.Note(id),
            _ => false,
        };
        // A page is built only when a writer step filled it. Otherwise the result is null.
        return filled ? writer.Page(key, ItemKind.Page, copier, now) : null;
    }

    /// <summary>An empty sheet in a length, with the design filled in: its shape, its length, its
    /// volume — and <paramref name="proven"/>, when the finishing survived making it (see
    /// <see cref="ProvenText"/>).</summary>
    public static CopiedPage Sheet(string key, string title,
        OutlinePattern design, string proven, string copier, double now) => new(key, ItemKind.PatternSheet,
            Cut(title),
            copier, now, new[]
            {
                new PageLine("Shape", Char.ToUpperInvariant(design.Shape.Name[0]) + design.Shape.Name[1..], -1),
                new PageLine("Length", FormattableString.Invariant($"{design.LengthCm:0.#} cm"), -1),
                new PageLine("Volume", FormattableString.Invariant($"{design.VolumeCm3:#,0.#} cm³"), -1),
            }, [], [], null, design.Key, proven);

    /// <summary>What a made thing still shows of how it was made: its grade, what it works and the
    /// kind of tool it is.</summary>
    public static string ProvenText(ProvenDesign proven)
    {
        string work = proven.Work switch
        {
            WorkKind.Rock => "rock",
            WorkKind.Wood => "wood",
            _ => "loose ground",
        };
        // An empty tool name falls back to a word, so the next line's tool[0] always has a
        // character.
        string tool = proven.Tool.Length > 0
            ? char.ToLowerInvariant(proven.Tool[0]) + proven.Tool[1..]
            : "a tool";
        // The article follows the lower-cased first letter, checked ordinally against the five
        // plain vowels: "axe" gives "an axe", "hammer" gives "a hammer".
        string an = "aeiou".Contains(tool[0], StringComparison.Ordinal) ? "an" : "a";
        return $"Proven: grade {ToolRules.Letter(proven.Score)} at {work}, as {an} {tool}";
    }

    /// <summary>What a copy is when it's put back in the notebook as a note: its title, then its lines.</summary>
    public static (string Title, string Text) AsNote(CopiedPage page, double daySeconds = 3600d)
    {
        // The first line always credits the copier and the day and time the copy was made.
        List<string> lines = [$"Copied from {page.Copier}'s notebook, {NotebookText.DayAndTime(page.WorldSeconds, daySeconds)}."];
        // A line with an empty head prints its text alone, with no stray colon.
        lines.AddRange(page.Lines.Select(line => line.Head.Length > 0 ? line.Head + ": " + line.Text : line.Text));
        if (page.Columns.Count > 0)
        {
            lines.Add(string.Join(" · ", page.Columns));
        }
        for (int i = 0; i < page.Table.Count; i++)
        {
            (string head, IReadOnlyList<string> row) = page.Table[i];
            // Cells can hold newlines (pin cells are name over number), so they are flattened to
            // spaces. Empty cells are dropped. A row left with nothing is skipped entirely.
            string celled = string.Join(" · ", row.Select(cell => cell.Replace('\n', ' ')).Where(cell => cell.Length > 0));
            if (celled.Length > 0)
            {
                // An unheaded row is named by its 1-based place in the table, skipped rows
                // included. For example, an unheaded third row reads "Row 3".
                lines.Add((head.Length > 0 ? head : FormattableString.Invariant($"Row {i + 1}")) + ": " + celled);
            }
        }
        if (page.Proven.Length > 0)
        {
            lines.Add(page.Proven);
        }
        return (page.Title, string.Join("\n", lines));
    }

    /// <summary>Cut a page title to the notebook's size, newlines first (a title can't keep one).</summary>
    private static string Cut(string title) => Notebook.CleanText(title.Replace('\n', ' '), 80);

    /// <summary>
    /// An invariant integer parse. A sign and surrounding blanks are allowed, and anything else
    /// gives null.
    /// </summary>
    private static int? Id(string text) => int.TryParse(text, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out int id) ? id : null;

    /// <summary>What each kind of address turns into, against the notebook it was hovered in.</summary>
    private sealed class Writer(Notebook notebook, Func<string, string> names,
        ItemRegistry items, BlockRegistry blocks, StationPlans? plans, double daySeconds)
    {
        /// <summary>
        /// These collect one page. Each method appends, so a Writer serves a single Copy.
        /// </summary>
        private readonly List<PageLine> _lines = [];
        private readonly List<Reading> _readings = [];
        private readonly List<(string Head, IReadOnlyList<string> Row)> _table = [];
        private IReadOnlyList<string> _columns = [];
        private string _title = "";

        /// <summary>
        /// The lists are copied into arrays here. Pages made this way carry empty design and proven
        /// text.
        /// </summary>
        public CopiedPage Page(string key, ItemKind kind, string copier, double now) => new(key,
            kind, Cut(_title), copier, now, _lines.ToArray(), _readings.ToArray(), _columns, _table.ToArray(), "", "");

        /// <summary>What a page on the substance comes down to (the element columns for one reading, so a
        /// spectrum table lines up behind it as the page's own does).</summary>
        public bool Substance(string substance)
        {
            if (!notebook.Substances.TryGetValue(substance, out SubstancePage page))
            {
                return false;
            }
            string look = Substances.LookOf(substance, items, blocks);
            _title = page.Name ?? look;
            string since = $"first noted on day {NotebookText.Day(page.FirstSeen, daySeconds)}";
            // When the page is named, the title already shows the name, so the look joins the
            // first line instead. When it is unnamed, the look is the title.
            _lines.Add(new PageLine("", page.Name is null ? since : look + " · " + since, -1));
            _lines.AddRange(NotebookText.Rows(page.Traits, names).Select(r => new PageLine(r.Item1, r.Item2, -1)));
            // Only the latest reading id is copied, with the total count added when there are
            // several. If that id resolves to nothing, no spectrum line is written.
            if (page.Readings.Count > 0 && notebook.ReadingById(page.Readings[^1]) is { } reading)
            {
                string seen = NotebookText.DayAndTime(reading.WorldSeconds, daySeconds)
                    + (page.Readings.Count > 1 ? " · " + NotebookText.Count(page.Readings.Count) + " readings" : "");
                _readings.Add(reading);
                // The last number is this reading's place among the copied readings. It is the
                // first one added, so 0, matching how Readings numbers its lines.
                _lines.Add(new PageLine("Spectrum", seen, 0));
                if (ElementOf(reading) is { } element)
                {
                    _columns = [.. notebook.Columns];
                    // The row is headed by the element's notebook name, falling back to the page
                    // title.
                    _table.Add((notebook.ElementNames.GetValueOrDefault(element.Number, _title), Spectrometer.Numbers(element)));
                }
            }
            // Ids that resolve to nothing are dropped before the reverse and the cap, so they
            // never take one of the eight places.
            foreach (Experiment experiment in page.Experiments.Select(notebook.ExperimentById).OfType<Experiment>().Reverse().Take(ExperimentsListed))
            {
                (string question, string took) = NotebookText.ExperimentText(experiment, names, UnitOf);
                _lines.Add(new PageLine(NotebookText.DayAndTime(experiment.WorldSeconds, daySeconds) + " · " + StationName(experiment.Station), question + ". " + took));
            }
            if (page.Notes.Length > 0)
            {
                _lines.Add(new PageLine("Notes", page.Notes));
            }
            return true;
        }

        /// <summary>The element columns: every column's reading, in the notebook's order.</summary>
        public bool Elements()
        {
            _title = "Elements";
            _columns = [.. notebook.Columns];
            foreach ((int number, string name) in notebook.ElementNames)
            {
                // Element numbers are 1-based and must lie within the registry. A name outside
                // that range is skipped. If none is left, the page comes up empty.
                if (number >= 1 && number <= items.Elements.All.Count)
                {
                    _table.Add((name, Spectrometer.Numbers(items.Elements[number])));
                }
            }
            return _table.Count > 0;
        }

        /// <summary>The whole board at once: eighteen cells to a row, each a cell's name over its
        /// substance's number (empty where a cell is empty).</summary>
        public bool Pins()
        {
            _title = "Pin board";
            if (notebook.Pins.Count == 0)
            {
                return false;
            }
            // Rows run from cell 0 up to the highest pinned cell. For example, a highest cell of
            // 40 gives 40 / 18 + 1 = 3 rows, covering cells 0 to 53.
            int rows = notebook.Pins.Keys.Max() / PinsPerRow + 1;
            for (int row = 0; row < rows; row++)
            {
                // A pinned cell reads name, newline, number, with an empty name when the element
                // is unnamed. An unpinned cell is an empty string.
                List<string> cells = Enumerable.Range(row * PinsPerRow, PinsPerRow).Select(cell =>
                    notebook.Pins.TryGetValue(cell, out int number)
                        ? notebook.ElementNames.GetValueOrDefault(number, "") + "\n" + number.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "").ToList();
                _table.Add(("", cells));
            }
            return true;
        }

        /// <summary>The named readings, each addressed by its notebook number, in the order named —
        /// at most <see cref="MostReadings"/> of them; over that count a comparison is too wide to
        /// read off a plane.</summary>
        public bool Readings(string ids)
        {
            // The cap counts raw entries, bad and repeated ones included. For example,
            // "1,x,1,2,3,4,5" keeps its first six entries and yields readings 1, 2, 3 and 4.
            foreach (string text in ids.Split(',').Take(MostReadings))
            {
                if (Id(text.Trim()) is { } id && notebook.ReadingById(id) is { } reading
                    && !_readings.Contains(reading))
                {
                    // The last number is the index this reading takes in the copied readings.
                    _lines.Add(new PageLine(TitleOf(reading.Substance), NotebookText.DayAndTime(reading.WorldSeconds, daySeconds), _readings.Count));
                    _readings.Add(reading);
                }
            }
            // Distinct, so two readings of one substance name it once in the title.
            _title = string.Join(", ", _readings.Select(r => TitleOf(r.Substance)).Distinct());
            // An element table is added only when a single reading was copied.
            if (_readings.Count == 1 && ElementOf(_readings[0]) is { } element)
            {
                _columns = [.. notebook.Columns];
                _table.Add((notebook.ElementNames.GetValueOrDefault(element.Number, _title), Spectrometer.Numbers(element)));
            }
            return _readings.Count > 0;
        }

        public bool Experiment(int id)
        {
            if (notebook.ExperimentById(id) is not { } experiment)
            {
                return false;
            }
            _title = StationName(experiment.Station) + ", " + NotebookText.DayAndTime(experiment.WorldSeconds, daySeconds);
            (string took, string rest) = NotebookText.ExperimentText(experiment, names, UnitOf);
            _lines.Add(new PageLine("What went in", took));
            _lines.Add(new PageLine("", rest));
            if (experiment.Seen.Count > 0)
            {
                _lines.Add(new PageLine("Seen", string.Join(" ", experiment.Seen)));
            }
            // Only a repeatable experiment gets its steps or cut points.
            if (experiment.CanRepeat)
            {
                _lines.Add(Does(experiment.Steps, experiment.Cuts));
            }
            return true;
        }

        public bool Procedure(int id)
        {
            if (notebook.Procedures.FirstOrDefault(procedure => procedure.Id == id) is not { } procedure)
            {
                return false;
            }
            _title = procedure.Name;
            _lines.Add(new PageLine("Done at", StationName(procedure.Station)));
            _lines.Add(Does(procedure.Steps, procedure.Cuts));
            return true;
        }

        public bool Note(int id)
        {
            if (notebook.Notes.FirstOrDefault(note => note.Id == id) is not { } note)
            {
                return false;
            }
            _title = note.Title.Length > 0 ? note.Title : "Untitled";
            _lines.Add(new PageLine("", note.Text));
            return true;
        }

        /// <summary>
        /// Steps win when present, and cut points are shown only without them. For example, cuts
        /// 1200 and 850 read "at 1,200, 850 °C", invariant either way.
        /// </summary>
        private PageLine Does(IReadOnlyList<ProcedureStep> steps, IReadOnlyList<double> cuts) => steps.Count > 0
            ? new PageLine("Steps", ProcedureStep.Describe(steps, items))
            : new PageLine("Cuts", "at " + string.Join(", ", cuts.Select(c => c.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture))) + " °C");

        private string TitleOf(string substance) => notebook.Substances.TryGetValue(substance, out SubstancePage page) && page.Name is { } named
            ? named
            : Substances.LookOf(substance, items, blocks);

        /// <summary>
        /// The element number must be 1-based and within the registry, or there is no table.
        /// </summary>
        private Element? ElementOf(Reading reading) => reading.Kind == ReadingKind.Element && reading.Element >= 1 && reading.Element <= items.Elements.All.Count
            ? items.Elements[reading.Element] : null;

        private string StationName(string station) => Washing.StationName(station, plans);

        /// <summary>
        /// An unknown item counts as 0 kg per unit.
        /// </summary>
        private double UnitOf(string item) => items.Contains(item) ? items[item].UnitKg : 0;
    }
}
