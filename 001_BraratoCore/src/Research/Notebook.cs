using Brarato.Core.Items;

namespace Brarato.Core.Research;

/// <summary>
/// What the player has written down. She owns everything here: the readings
/// the spectrometer earned her, what she has experimented on and learnt, what
/// those substances do to the world, the elements she has named, and the
/// pin-board above her desk.
///
/// There is a hard limit on the lot. When a new substance arrives and there is
/// no room, that page is not kept.
/// </summary>
public sealed class Notebook
{
    /// <summary>
    /// Readings and experiments drop their oldest entries past the cap. Procedures and notes refuse
    /// new ones. A substance past the cap gets no page. Traits are per page, and the pin-board is
    /// 18 × 8 = 144 cells, numbered 0 to 143.
    /// </summary>
    public const int MaxReadings = 300;
    public const int MaxExperiments = 300;
    public const int MaxProcedures = 60;
    public const int MaxNotes = 100;
    public const int MaxSubstances = 1000;
    public const int MaxTraits = 512;
    public const int MaxNameLength = 40;
    public const int MaxNoteLength = 4000;
    public const int MaxSubstanceNotes = 2000;
    public const int PinColumns = 18;
    public const int PinRows = 8;

    /// <summary>The column names she starts with.</summary>
    public static readonly IReadOnlyList<string> DefaultColumns =
        ["1st", "2nd", "3rd", "4th", "5th", "6th"];

    // Keyed case-sensitively: "H" and "h" are different substances.
    private readonly Dictionary<string, SubstancePage> _substances =
        new(StringComparer.Ordinal);
    private readonly List<Reading> _readings = [];
    private readonly List<Experiment> _experiments = [];
    private readonly List<Procedure> _procedures = [];
    private readonly List<NotePage> _notes = [];
    private readonly SortedDictionary<int, string> _elementNames = [];
    /// <summary>
    /// This is a copy, so renaming a column never touches DefaultColumns.
    /// </summary>
    private readonly string[] _columns = [.. DefaultColumns];
    private readonly SortedDictionary<int, int> _pins = [];
    private int _nextExperiment = 1;
    private int _nextProcedure = 1;
    private int _nextNote = 1;

    public int NextId { get; private set; } = 1;

    public IReadOnlyDictionary<string, SubstancePage> Substances => _substances;
    public IReadOnlyList<Reading> Readings => _readings;
    public IReadOnlyList<Experiment> Experiments => _experiments;
    public IReadOnlyList<Procedure> Procedures => _procedures;
    public IReadOnlyList<NotePage> Notes => _notes;
    public IReadOnlyDictionary<int, string> ElementNames => _elementNames;
    public IReadOnlyList<string> Columns => _columns;
    public IReadOnlyDictionary<int, int> Pins => _pins;    // which element sits in each cell

    /// <summary>
    /// These hold what TakeUpdate sends next. They are cleared after each take, each Apply and each
    /// Restore.
    /// </summary>
    private readonly HashSet<string> _pagesChanged = new(StringComparer.Ordinal);
    private readonly HashSet<int> _readingsAdded = [];
    private readonly HashSet<int> _experimentsChanged = [];
    private readonly HashSet<int> _proceduresChanged = [];
    private readonly HashSet<int> _proceduresGone = [];
    private readonly HashSet<int> _notesChanged = [];
    private readonly HashSet<int> _notesGone = [];
    private readonly HashSet<int> _namesChanged = [];
    private bool _columnsChanged;
    private bool _pinsChanged;

    /// <summary>
    /// File a reading and put it on its substance's page. If there is no room
    /// for the page the reading is still kept; it just is not attached anywhere.
    /// </summary>
    public Reading AddReading(double worldSeconds, string substance, Composition composition,
                              System.Random random, string? elementName = null)
    {
        Reading reading = Spectrometer.Read(NextId++, worldSeconds, substance, composition, random);
        _readings.Add(reading);
        _readingsAdded.Add(reading.Id);
        SubstancePage? page = RoomFor(substance, worldSeconds);
        page?.Readings.Add(reading.Id);
        if (page is not null)
        {
            _pagesChanged.Add(substance);
        }

        // TryAdd means the first name given to an element stays. Later readings never rename it.
        if (reading.Kind == ReadingKind.Element
            && _elementNames.TryAdd(reading.Element, CleanName(elementName ?? substance)))
        {
            _namesChanged.Add(reading.Element);
        }

        // Trimming runs after the new reading is filed. Only pages that actually listed the
        // dropped id are marked.
        while (_readings.Count > MaxReadings)
        {
            Reading dropped = _readings[0];
            _readings.RemoveAt(0);
            if (_substances.TryGetValue(dropped.Substance, out SubstancePage? gone) && gone.Readings.Remove(dropped.Id))
            {
                _pagesChanged.Add(gone.Key);
            }
        }

        return reading;
    }

    /// <summary>Open a page to write on, creating one if there is none yet.</summary>
    public SubstancePage? PageFor(string substance, double worldSeconds)
    {
        if (_substances.TryGetValue(substance, out SubstancePage? page))
        {
            return page;
        }

        page = new SubstancePage(substance, worldSeconds);
        _substances[substance] = page;
        _pagesChanged.Add(substance);
        return page;
    }

    private SubstancePage? RoomFor(string substance, double worldSeconds)
    {
        // A page already written is always returned, even when the notebook is full.
        if (_substances.Count >= MaxSubstances && !_substances.ContainsKey(substance))
        {
            return null;                  // full, and this is not a page she has already written
        }

        return PageFor(substance, worldSeconds);
    }

    /// <summary>
    /// The melting point she has written down for this substance. Null until
    /// she has found out.
    /// </summary>
    public double? MeltC(string? substance) =>
        substance is not null && _substances.TryGetValue(substance, out SubstancePage? page)
            ? page.Traits.FirstOrDefault(t => t.Kind == TraitKind.Melts)?.Value
            : null;

    public Reading? ReadingById(int id) => _readings.FirstOrDefault(r => r.Id == id);
    public Experiment? ExperimentById(int id) => _experiments.FirstOrDefault(e => e.Id == id);

    /// <summary>Write a revealed property on its page. Returns false if there is no room for it, or nothing new to say.</summary>
    public bool Observe(string substance, Trait trait, double now)
    {
        SubstancePage? page = RoomFor(substance, now);
        if (page is null)
        {
            return false;
        }

        // SameSlot switches on a's kind, which matches trait's here.
        int slot = page.Traits.FindIndex(t => t.Kind == trait.Kind && SameSlot(t, trait));
        if (slot < 0)
        {
            if (page.Traits.Count >= MaxTraits)
            {
                return false;           // the page is full; this is nothing she cannot do again
            }

            // For example, a melting point observed at 1012 is written as 1000, with Times at
            // least 1.
            page.Traits.Add(Fresh(trait) with { LastSeen = now });
        }
        else
        {
            Trait old = page.Traits[slot];
            Trait merged = Merge(old, trait);
            // Record equality: a repeat that adds no times and changes no value is not a change.
            if (merged == old)
            {
                return false;           // a repeat with nothing new to say
            }

            page.Traits[slot] = merged with { LastSeen = now };
        }

        _pagesChanged.Add(substance);
        return true;
    }

    /// <summary>Two observations are the same slot when everything that identifies one of them is the same.</summary>
    private static bool SameSlot(Trait a, Trait b) => a.Kind switch
    {
        TraitKind.Scratches or TraitKind.ScratchedBy or TraitKind.TurnsInto
            or TraitKind.BreaksInto or TraitKind.Dent or TraitKind.BendAndBreak
            or TraitKind.Strike or TraitKind.Dummy => a.Other == b.Other,
        TraitKind.Smell or TraitKind.Anvil or TraitKind.Quench or TraitKind.Temper => a.Text == b.Text,
        TraitKind.FumesCaught or TraitKind.WithAcid or TraitKind.Crystallises => a.Other == b.Other && a.Text == b.Text,
        _ => true,                       // one fact per substance: weight, melting point, flame colour, ...
    };

    /// <summary>A first writing of what was just seen, counted at least once.</summary>
    /// <remarks>
    /// Temperatures are noted in steps of 25 degrees: her room thermometer does not read finer than that.
    /// </remarks>
    private static Trait Fresh(Trait t) => t.Kind switch
    {
        TraitKind.Melts or TraitKind.Boils or TraitKind.TurnsInto => t with { Value = Hotter(t.Value), Times = Math.Max(1, t.Times) },
        TraitKind.Burns => t with { Value2 = Hotter(t.Value2), Times = Math.Max(1, t.Times) },
        _ => t with { Times = Math.Max(1, t.Times) },
    };

    /// <summary>
    /// This decides how a repeat combines with what is written. In the default case the new values
    /// win, times add, and the old LastSeen stays until the caller stamps it.
    /// </summary>
    private static Trait Merge(Trait old, Trait t) => t.Kind switch
    {
        TraitKind.Weight => old with { Value = t.Value, Times = old.Times + t.Times },
        TraitKind.Scratches or TraitKind.ScratchedBy or TraitKind.Smell or TraitKind.BreaksInto
            => old with { Times = old.Times + t.Times },
        TraitKind.FlameColour => old with { Text = t.Text, Times = old.Times + t.Times },
        TraitKind.Burns => old with
        {
            Value = t.Value,
            Value2 = old.Value == t.Value ? old.Value2 : Hotter(t.Value2),
        },
        TraitKind.Magnetic or TraitKind.Conducts => old with { Value = t.Value },
        TraitKind.Melts or TraitKind.Boils => old with { Value = Math.Min(old.Value, Hotter(t.Value)) },
        TraitKind.TurnsInto => old with
        {
            Value = t.Value > 0 && (old.Value <= 0 || Hotter(t.Value) < old.Value) ? Hotter(t.Value) : old.Value,
            Value2 = t.Value2 > 0 ? t.Value2 : old.Value2,
            Text = t.Text.Length > 0 ? t.Text : old.Text,
            Times = old.Times + t.Times,
        },
        _ => t with { Times = old.Times + t.Times, LastSeen = old.LastSeen },
    };

    /// <summary>The nearest 25 degrees at or below: what her room thermometer will say.</summary>
    private static double Hotter(double celsius) => Math.Floor(celsius / 25f) * 25f;

    /// <summary>
    /// Add a new experiment, or fold it into the one just written when it is the
    /// same run done again (<paramref name="mergeMakes"/>): same station, same
    /// things in and out, within a minute. Then there is one entry that says how
    /// much of everything went in and came out.
    /// </summary>
    public Experiment AddExperiment(Experiment draft, IEnumerable<string> substances, bool mergeMakes = false)
    {
        Experiment last = default;
        // The assignment inside the condition captures the newest entry. `is var _` always
        // matches, so it exists only to let that assignment sit in the && chain. Runs that can be
        // repeated are never folded.
        bool folded = mergeMakes && _experiments.Count > 0
            && (last = _experiments[^1]) is var _
            && last.Station == draft.Station && !last.CanRepeat && !draft.CanRepeat
            && draft.WorldSeconds - last.WorldSeconds <= MergeMakesWithinSeconds
            && SameItems(last.In, draft.In) && SameItems(last.Out, draft.Out);

        if (folded)
        {
            // The folded entry keeps the earlier id, station and flags, and takes only the newer
            // time. The next run is measured from that time, so a chain can pass a minute in
            // total: runs at 0, 50 and 100 seconds all fold into one entry.
            Experiment merged = last with
            {
                WorldSeconds = draft.WorldSeconds,
                In = Sum(last.In, draft.In),
                Out = Sum(last.Out, draft.Out),
            };
            _experiments[^1] = merged;
            _experimentsChanged.Add(merged.Id);
            return merged;
        }

        Experiment experiment = draft with { Id = _nextExperiment++ };
        _experiments.Add(experiment);
        _experimentsChanged.Add(experiment.Id);
        // Distinct keeps a page from listing the same experiment id twice. A folded run skips this
        // and adds nothing to pages.
        foreach (string substance in substances.Distinct(StringComparer.Ordinal))
        {
            SubstancePage? page = RoomFor(substance, draft.WorldSeconds);
            if (page is not null)
            {
                page.Experiments.Add(experiment.Id);
                _pagesChanged.Add(substance);
            }
        }

        while (_experiments.Count > MaxExperiments)
        {
            Experiment oldest = _experiments[0];
            _experiments.RemoveAt(0);
            // Where is lazy, so each page's Remove runs only as this foreach reaches it. Only
            // pages that actually held the id get marked.
            foreach (SubstancePage page in _substances.Values.Where(p => p.Experiments.Remove(oldest.Id)))
            {
                _pagesChanged.Add(page.Key);
            }
        }

        return experiment;
    }

    /// <summary>Two runs that matter the same: the same stuff, whichever order her belt lists them in.</summary>
    private static bool SameItems(IReadOnlyList<Items.ItemAmount> a, IReadOnlyList<Items.ItemAmount> b) =>
        a.Select(x => x.Item).Order(StringComparer.Ordinal).SequenceEqual(b.Select(x => x.Item).Order(StringComparer.Ordinal));

    /// <summary>What two runs used (or made) together.</summary>
    private static List<Items.ItemAmount> Sum(IReadOnlyList<Items.ItemAmount> a, IReadOnlyList<Items.ItemAmount> b) =>
        a.Concat(b).GroupBy(x => x.Item).Select(g => new Items.ItemAmount { Item = g.Key, Kg = g.Sum(x => x.Kg) }).ToList();

    /// <summary>The name she has given a substance, or removed. Returns false if it did not change anything.</summary>
    public bool NameSubstance(string substance, string name)
    {
        if (!_substances.TryGetValue(substance, out SubstancePage? page))
        {
            return false;
        }

        string cleaned = CleanName(name);
        // A name that cleans to nothing clears the name rather than setting an empty one.
        string? named = cleaned.Length == 0 ? null : cleaned;
        if (page.Name == named)
        {
            return false;                 // neither a change nor worth a round trip
        }
        page.Name = named;
        _pagesChanged.Add(substance);
        return true;
    }

    /// <summary>Her own notes on a substance's page. Returns false if there is no such page or nothing changed.</summary>
    public bool SetSubstanceNotes(string substance, string text)
    {
        string cleaned = CleanText(text, MaxSubstanceNotes);
        // Text is compared after cleaning, so edits that clean to the same text are not changes.
        if (!_substances.TryGetValue(substance, out SubstancePage? page) || page.Notes == cleaned)
        {
            return false;
        }

        page.Notes = cleaned;
        _pagesChanged.Add(substance);
        return true;
    }

    /// <summary>The name she has given the substance that gave an element line.</summary>
    public bool NameElement(int element, string name)
    {
        string cleaned = CleanName(name);
        // Only elements a reading has already named can be renamed, and never to an empty name.
        if (cleaned.Length == 0 || !_elementNames.TryGetValue(element, out string? existing) || existing == cleaned)
        {
            return false;
        }

        _elementNames[element] = cleaned;
        _namesChanged.Add(element);
        return true;
    }

    /// <summary>Name a test-tube column. The default title comes back when she names it nothing.</summary>
    public bool NameColumn(int column, string name)
    {
        // The 6 here matches the length of DefaultColumns and _columns.
        if (column is < 0 or >= 6)
        {
            return false;
        }

        string cleaned = CleanName(name);
        // An empty name puts the default title back.
        cleaned = cleaned.Length == 0 ? DefaultColumns[column] : cleaned;
        if (_columns[column] == cleaned)
        {
            return false;                 // nothing changed, so nothing goes back to her
        }

        _columns[column] = cleaned;
        _columnsChanged = true;
        return true;
    }

    /// <summary>
    /// Put an element she has named into a cell of the pin-board. -1 takes it
    /// off the board. Returns false if there is nothing in that to change.
    /// </summary>
    public bool Pin(int element, int cell)
    {
        if (!_elementNames.ContainsKey(element) || cell < -1 || cell >= PinColumns * PinRows)
        {
            return false;
        }

        // FirstOrDefault gives a (0, 0) pair when nothing matches, and cell 0 is a real cell.
        // inUse, not held, decides whether the element is on the board.
        var held = _pins.FirstOrDefault(p => p.Value == element);   // an element sits in at most one cell
        bool inUse = _pins.ContainsValue(element);
        int current = inUse ? held.Key : -1;
        if (current == cell)
        {
            return false;
        }

        if (current >= 0)
        {
            _pins.Remove(current);
        }

        // Moving frees the old cell first. Pinning onto an occupied cell replaces the element
        // there, which then leaves the board.
        if (cell >= 0)
        {
            _pins[cell] = element;
        }

        _pinsChanged = true;
        return true;
    }

    /// <summary>Write a note down (<paramref name="id"/> 0), or change one she had already written. Returns false if she is all out of notes, or if what is written is exactly what is on the page.</summary>
    public bool WriteNote(int id, string title, string text, double now)
    {
        string cleanTitle = CleanName(title);   // the ordinary title rules
        string cleanText = CleanText(text, MaxNoteLength);

        // Note ids start at 1, so 0 never names an existing note.
        if (id == 0)
        {
            if (_notes.Count >= MaxNotes)
            {
                return false;
            }

            NotePage page = new(_nextNote++, cleanTitle, cleanText, now);
            _notes.Add(page);
            _notesChanged.Add(page.Id);
            return true;
        }

        // The clock is not part of whether anything happened: re-reading the same
        // page is not an edit.
        int slot = _notes.FindIndex(n => n.Id == id);
        if (slot < 0 || (_notes[slot].Title == cleanTitle && _notes[slot].Text == cleanText))
        {
            return false;
        }

        _notes[slot] = _notes[slot] with { Title = cleanTitle, Text = cleanText, WorldSeconds = now };
        _notesChanged.Add(id);
        return true;
    }

    /// <summary>Throw a note away. Returns false if there was no such note to throw away.</summary>
    public bool DeleteNote(int id)
    {
        if (_notes.RemoveAll(n => n.Id == id) == 0)
        {
            return false;
        }

        // A note made and deleted before the next take is sent only as gone.
        _notesChanged.Remove(id);      // changed and gone at once is just gone
        _notesGone.Add(id);
        return true;
    }

    /// <summary>
    /// Write down a run she has just made work, station and all, so she can
    /// do it again instead of dialling the same cuts in by hand. Returns false
    /// if the name cleans to nothing, there is no room left for more procedures,
    /// or there is no such run or it cannot be repeated.
    /// </summary>
    public bool SaveProcedure(int experimentId, string name, double now)
    {
        string cleaned = CleanName(name);
        Experiment? experiment = ExperimentById(experimentId);
        // Only repeatable runs can be saved. Their station, steps and cuts are copied at save
        // time.
        if (cleaned.Length == 0 || _procedures.Count >= MaxProcedures
            || experiment is null || !experiment.CanRepeat)
        {
            return false;
        }

        Procedure procedure = new(
            _nextProcedure++, cleaned, experiment.Station, experiment.Steps, experiment.Cuts, now);
        _procedures.Add(procedure);
        _proceduresChanged.Add(procedure.Id);
        return true;
    }

    /// <summary>Rename a procedure. Returns false if there is no such procedure, the name cleans to nothing, or nothing differs.</summary>
    public bool RenameProcedure(int id, string name)
    {
        string cleaned = CleanName(name);
        int slot = _procedures.FindIndex(p => p.Id == id);
        if (cleaned.Length == 0 || slot < 0 || _procedures[slot].Name == cleaned)
        {
            return false;
        }

        _procedures[slot] = _procedures[slot] with { Name = cleaned };
        _proceduresChanged.Add(id);
        return true;
    }

    /// <summary>Forget a procedure. Returns false if there was no such procedure to forget.</summary>
    public bool ForgetProcedure(int id)
    {
        if (_procedures.RemoveAll(p => p.Id == id) == 0)
        {
            return false;
        }

        _proceduresChanged.Remove(id);    // changed and gone at once is just gone
        _proceduresGone.Add(id);
        return true;
    }

    /// <summary>How close together two runs have to be, in seconds, for one to stand in for the other in the notebook.</summary>
    public const double MergeMakesWithinSeconds = 60;

    public static string CleanName(string name) => Cut(Items.PartTemplates.CleanName(name), MaxNameLength);

    /// <summary>
    /// A page of her own writing: printable characters and line breaks, the breaks
    /// normalised, the end trimmed. <paramref name="most"/> counts what is kept,
    /// not what was typed.
    /// </summary>
    public static string CleanText(string text, int most)
    {
        // CRLF becomes LF before control characters are dropped, so a lone CR is removed. Trailing
        // spaces and breaks are trimmed before the cut, so they never use up the limit.
        string normalised = new(text.Replace("\r\n", "\n", StringComparison.Ordinal)
                                    .Where(c => c == '\n' || !char.IsControl(c)).ToArray());
        return Cut(normalised.TrimEnd(), most);
    }

    /// <summary>
    /// A cut that would end on a high surrogate drops one more char so a pair is never split. For
    /// example, with most = 40 and a high surrogate at index 39, 39 chars are kept. When text is
    /// longer than most, most must be at least 1.
    /// </summary>
    private static string Cut(string text, int most) => text.Length <= most
        ? text
        : char.IsHighSurrogate(text[most - 1]) ? text[..(most - 1)] : text[..most];

    /// <summary>What has changed since the last update was taken.</summary>
    public NotebookUpdate? TakeUpdate()
    {
        bool any = _pagesChanged.Count > 0
            || _readingsAdded.Count > 0
            || _experimentsChanged.Count > 0
            || _proceduresChanged.Count > 0 || _proceduresGone.Count > 0
            || _notesChanged.Count > 0 || _notesGone.Count > 0
            || _namesChanged.Count > 0 || _columnsChanged || _pinsChanged;
        if (!any)
        {
            return null;
        }

        // Readings added and then trimmed away before the take are not sent. Columns and pins go
        // whole whenever either changed.
        NotebookUpdate update = new(
            Full: false,
            Substances: _pagesChanged.Where(_substances.ContainsKey).Select(k => _substances[k].Data()).ToList(),
            Readings: _readings.Where(r => _readingsAdded.Contains(r.Id)).ToList(),
            Experiments: _experiments.Where(e => _experimentsChanged.Contains(e.Id)).ToList(),
            Procedures: _procedures.Where(p => _proceduresChanged.Contains(p.Id)).ToList(),
            ProceduresGone: [.. _proceduresGone],
            Notes: _notes.Where(n => _notesChanged.Contains(n.Id)).ToList(),
            NotesGone: [.. _notesGone],
            ElementNames: _namesChanged.Where(_elementNames.ContainsKey).Select(n => (n, _elementNames[n])).ToList(),
            Columns: _columnsChanged ? [.. _columns] : null,
            Pins: _pinsChanged ? _pins.Select(p => (p.Key, p.Value)).ToList() : null);

        // This runs after the update is built, because the update reads these sets.
        ForgetChanges();
        return update;
    }

    /// <summary>Everything, for a saved game and for a join.</summary>
    public NotebookUpdate Full() => new(
        Full: true,
        Substances: _substances.Values.Select(p => p.Data()).ToList(),
        Readings: [.. _readings],
        Experiments: [.. _experiments],
        Procedures: [.. _procedures],
        ProceduresGone: [],
        Notes: [.. _notes],
        NotesGone: [],
        ElementNames: _elementNames.Select(n => (n.Key, n.Value)).ToList(),
        Columns: [.. _columns],
        Pins: _pins.Select(p => (p.Key, p.Value)).ToList());

    /// <summary>Take on what came off the wire.</summary>
    public void Apply(NotebookUpdate update)
    {
        if (update.Full)
        {
            // nextId 0 lets Restore take NextId from the highest reading id alone.
            Restore(0, update.Readings, update.Substances.Select(SubstancePage.From), update.Experiments,
                    update.Procedures, update.Notes, update.ElementNames, update.Columns, update.Pins);
            return;
        }

        HashSet<int> held = _readings.Select(r => r.Id).ToHashSet();
        // held.Add is false for ids already here, so our own copy of a reading wins over a sent
        // one.
        _readings.AddRange(update.Readings.Where(r => held.Add(r.Id)));
        _readings.Sort((a, b) => a.Id.CompareTo(b.Id));
        // After sorting by id this drops the lowest ids. For example, 310 readings keep ids from
        // the 11th on.
        _readings.RemoveRange(0, Math.Max(0, _readings.Count - MaxReadings));
        // NextId never moves backwards. If the highest kept id is 304, it becomes at least 305.
        NextId = Math.Max(NextId, _readings.Count == 0 ? 1 : _readings[^1].Id + 1);

        foreach (Experiment experiment in update.Experiments)
        {
            int slot = _experiments.FindIndex(e => e.Id == experiment.Id);
            if (slot >= 0)
            {
                // A replaced experiment keeps its place until the sort by id below.
                _experiments[slot] = experiment;   // a run folded into its predecessor arrives with the same id
            }
            else
            {
                _experiments.Add(experiment);
            }
        }

        _experiments.Sort((a, b) => a.Id.CompareTo(b.Id));
        _experiments.RemoveRange(0, Math.Max(0, _experiments.Count - MaxExperiments));
        _nextExperiment = Math.Max(_nextExperiment, _experiments.Count == 0 ? 1 : _experiments[^1].Id + 1);

        foreach (SubstancePageData data in update.Substances)
        {
            // A sent page replaces ours whole.
            _substances[data.Key] = SubstancePage.From(data);
        }

        Replace(_procedures, update.Procedures, p => p.Id, update.ProceduresGone);
        Replace(_notes, update.Notes, n => n.Id, update.NotesGone);
        _nextProcedure = Math.Max(_nextProcedure, _procedures.Count == 0 ? 1 : _procedures[^1].Id + 1);
        _nextNote = Math.Max(_nextNote, _notes.Count == 0 ? 1 : _notes[^1].Id + 1);

        foreach ((int element, string name) in update.ElementNames)
        {
            _elementNames[element] = name;
        }

        if (update.Columns is { } columns)
        {
            SetColumns(columns);
        }

        if (update.Pins is { } pins)
        {
            SetPins(pins);
        }

        // This also clears local changes not yet taken, not only the ones that just arrived, so
        // none of them is sent back.
        ForgetChanges();
    }

    /// <summary>Take a sent list of things on from ours, and take our own stragglers off.</summary>
    private static void Replace<T>(List<T> list, IReadOnlyList<T> sent, Func<T, int> idOf, IReadOnlyList<int> gone)
    {
        foreach (T item in sent)
        {
            int slot = list.FindIndex(x => idOf(x) == idOf(item));
            if (slot >= 0)
            {
                list[slot] = item;
            }
            else
            {
                list.Add(item);
            }
        }

        // Removal runs after insertion, so an id that is both sent and listed as gone ends up
        // gone. The list is then kept in id order.
        list.RemoveAll(x => gone.Contains(idOf(x)));
        list.Sort((a, b) => idOf(a).CompareTo(idOf(b)));
    }

    /// <summary>Copy the column names across, cleaning each one and using the default title where she has named nothing.</summary>
    private void SetColumns(IReadOnlyList<string> columns)
    {
        for (int i = 0; i < _columns.Length; i++)
        {
            // Entries that are missing or empty fall back to the default title.
            _columns[i] = i < columns.Count && columns[i].Length > 0 ? CleanName(columns[i]) : DefaultColumns[i];
        }
    }

    /// <summary>Take the board off the wire. Cleared first: all of it arrives every time, so a cell she had left has to be gone.</summary>
    private void SetPins(IEnumerable<(int Cell, int Element)> pins)
    {
        // In the incoming list, cells out of range and unnamed elements are skipped. Only the
        // first cell listed for an element is kept. This reads _elementNames, so names must be in
        // place before this runs.
        _pins.Clear();
        foreach ((int cell, int element) in pins)
        {
            if (cell is >= 0 and < PinColumns * PinRows
                && _elementNames.ContainsKey(element) && !_pins.ContainsValue(element))
            {
                _pins[cell] = element;
            }
        }
    }

    private void ForgetChanges()
    {
        _pagesChanged.Clear();
        _readingsAdded.Clear();
        _experimentsChanged.Clear();
        _proceduresChanged.Clear();
        _proceduresGone.Clear();
        _notesChanged.Clear();
        _notesGone.Clear();
        _namesChanged.Clear();
        _columnsChanged = _pinsChanged = false;
    }

    /// <summary>Put a saved notebook back the way it was.</summary>
    public void Restore(int nextId, IEnumerable<Reading> readings, IEnumerable<SubstancePage> pages,
                        IEnumerable<Experiment>? experiments = null, IEnumerable<Procedure>? procedures = null,
                        IEnumerable<NotePage>? notes = null,
                        IEnumerable<(int Element, string Name)>? elementNames = null,
                        IReadOnlyList<string>? columns = null, IEnumerable<(int Cell, int Element)>? pins = null)
    {
        _readings.Clear();
        _substances.Clear();
        // Duplicate ids keep the first copy. The highest MaxReadings ids survive, and experiments
        // below do the same. Procedures and notes keep their lowest ids instead.
        _readings.AddRange(readings.GroupBy(r => r.Id).Select(g => g.First()).OrderBy(r => r.Id).TakeLast(MaxReadings));
        NextId = Math.Max(nextId, _readings.Count == 0 ? 1 : _readings.Max(r => r.Id) + 1);

        _experiments.Clear();
        _experiments.AddRange((experiments ?? [])
            .GroupBy(e => e.Id).Select(g => g.First()).OrderBy(e => e.Id).TakeLast(MaxExperiments));
        // Counting resumes after the highest kept id.
        _nextExperiment = _experiments.Count == 0 ? 1 : _experiments[^1].Id + 1;

        // A save from before there were procedures simply has none.
        _procedures.Clear();
        _procedures.AddRange((procedures ?? [])
            .GroupBy(p => p.Id).Select(g => g.First()).OrderBy(p => p.Id).Take(MaxProcedures));
        _nextProcedure = _procedures.Count == 0 ? 1 : _procedures.Max(p => p.Id) + 1;

        _notes.Clear();
        _notes.AddRange((notes ?? [])
            .GroupBy(n => n.Id).Select(g => g.First()).OrderBy(n => n.Id).Take(MaxNotes));
        _nextNote = _notes.Count == 0 ? 1 : _notes.Max(n => n.Id) + 1;

        // Pages are loaded before readings are re-attached, so RoomFor finds them rather than
        // creating new ones. It creates pages only while there is room.
        foreach (SubstancePage page in pages)
        {
            _substances[page.Key] = page;
        }

        // Keyed by reading WITH its substance: with case-sensitive keys a bare-id
        // lookup would call "H" the reading that "h" has.
        Dictionary<int, Reading> held = _readings.ToDictionary(r => r.Id);
        foreach (SubstancePage page in _substances.Values)
        {
            // Ids of readings no longer held are dropped here too.
            page.Readings.RemoveAll(id => !held.TryGetValue(id, out Reading? r) || r.Substance != page.Key);
        }

        HashSet<int> ran = _experiments.Select(e => e.Id).ToHashSet();
        foreach (SubstancePage page in _substances.Values)
        {
            page.Experiments.RemoveAll(id => !ran.Contains(id));
            // Pages keep experiment ids in ascending order. Readings are sorted the same way
            // below.
            page.Experiments.Sort();
        }

        // Every reading goes back on its page, where there is room for one.
        foreach (Reading reading in _readings)
        {
            SubstancePage? page = RoomFor(reading.Substance, reading.WorldSeconds);
            // Contains prevents a reading that its saved page already listed from being added
            // twice.
            if (page is not null && !page.Readings.Contains(reading.Id))
            {
                page.Readings.Add(reading.Id);
            }
        }

        foreach (SubstancePage page in _substances.Values)
        {
            page.Readings.Sort();
        }

        // Names are set before SetPins below, because pins are checked against them. A name that
        // cleans to nothing is dropped.
        _elementNames.Clear();
        foreach ((int element, string name) in elementNames ?? [])
        {
            if (CleanName(name) is { Length: > 0 } cleaned)
            {
                _elementNames[element] = cleaned;
            }
        }

        SetColumns(columns ?? DefaultColumns);
        SetPins(pins ?? []);

        ForgetChanges();
    }
}
