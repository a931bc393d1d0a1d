/*
 * Turns a player's notebook update into a LiteNetLib packet and reads it back. The reader bounds
 * every list count and string length, refuses non-finite numbers and unknown enum values, and
 * throws InvalidDataException when any check fails. Write and Read must walk the fields in the
 * same order, and the Ids, Amounts, Steps and Cuts helpers come in writer and reader pairs for
 * that reason. Write puts the message kind byte first but Read starts after it, so whoever calls
 * Read has already taken that byte. The second record carries a copied page, whose key and kind
 * are checked together before anything else is read.
 */
using Brarato.Core;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// What a player's notebook holds, told to them on joining at a server, and every time they jot.
/// </summary>
public sealed record NotebookMessage(NotebookUpdate Update)
{
    /// <summary>Every written-down thing is within this many characters, so one line of a thousand lines is
    /// never a thousand times its worst self.</summary>
    private const int MaxLineLength = 400, MaxSeen = 16, MaxAmounts = 64, MaxSteps = 256, MaxCuts = 64;

    /// <summary>
    /// The traits, seen, amounts, steps and cuts lists are capped here. Each cap is used both for
    /// the count prefix and for Take, so the prefix always matches the items that follow; 600
    /// traits goes out as a prefix of 512 followed by 512 traits.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        var u = Update;
        w.Put((byte)MessageKind.Notebook);
        w.Put(u.Full);
        w.Put((ushort)u.Substances.Count);
        foreach (var page in u.Substances)
        {
            // A missing name is sent as a false flag plus an empty string, so the reader always
            // has a string to read; Read turns it back into null from the flag.
            w.Put(page.Key); w.Put(page.Name is not null); w.Put(page.Name ?? ""); w.Put(page.Notes); w.Put(page.FirstSeen);
            w.Put((ushort)Math.Min(page.Traits.Count, 512));
            foreach (var t in page.Traits.Take(512))
            { w.Put((byte)t.Kind); w.Put(t.Other); w.Put(t.Value); w.Put(t.Value2); w.Put(t.Text); w.Put(t.Times); w.Put(t.LastSeen); }
            Ids(w, page.Readings); Ids(w, page.Experiments);
        }
        w.Put((ushort)u.Readings.Count);
        foreach (var r in u.Readings) ReadingMessage.Put(w, r);
        w.Put((ushort)u.Experiments.Count);
        foreach (var x in u.Experiments)
        {
            w.Put(x.Id); w.Put(x.WorldSeconds); w.Put(x.Station); Amounts(w, x.In); Amounts(w, x.Out); w.Put(x.Conditions);
            // Seen is counted in a single byte, and the cap of 16 keeps it well inside one.
            w.Put((byte)Math.Min(x.Seen.Count, MaxSeen));
            foreach (var s in x.Seen.Take(MaxSeen)) w.Put(s);
            Steps(w, x.Steps); Cuts(w, x.Cuts);
        }
        w.Put((ushort)u.Procedures.Count);
        foreach (var p in u.Procedures) { w.Put(p.Id); w.Put(p.Name); w.Put(p.Station); Steps(w, p.Steps); Cuts(w, p.Cuts); w.Put(p.WorldSeconds); }
        Ids(w, u.ProceduresGone);
        w.Put((ushort)u.Notes.Count);
        foreach (var n in u.Notes) { w.Put(n.Id); w.Put(n.Title); w.Put(n.Text); w.Put(n.WorldSeconds); }
        Ids(w, u.NotesGone);
        // The element names, by the id each element has, so a player recipe's rows can show
        // what an added element is called.
        w.Put((ushort)u.ElementNames.Count);
        foreach (var (id, name) in u.ElementNames) { w.Put(id); w.Put(name); }
        // The element table's columns a player has chosen, if any; an answer wider than this build's
        // default table is refused when it arrives.
        w.Put(u.Columns is not null);
        // The column count fits in a byte; Read refuses any count above the default table's.
        if (u.Columns is { } columns)
        {
            w.Put((byte)columns.Count);
            foreach (var c in columns) w.Put(c);
        }
        w.Put(u.Pins is not null);
        if (u.Pins is { } pins)
        {
            w.Put((ushort)pins.Count);
            foreach (var (element, contributed) in pins) { w.Put(element); w.Put(contributed); }
        }
    }

    /// <summary>
    /// The order here mirrors Write field for field. Each Count limit is the most a notebook of
    /// that part may hold; for example, a 1001st substance page makes the whole message throw.
    /// </summary>
    public static NotebookMessage Read(NetDataReader r)
    {
        bool full = r.GetBool();
        var substances = new List<SubstancePageData>();
        for (int i = 0, n = Count(r, 1000); i < n; i++)
        {
            // The name is read even when the flag says there is none, since Write always puts a
            // string there.
            string key = Text(r, 2048); bool named = r.GetBool(); string name = Text(r, 40); string pageNotes = Text(r, 2000);
            double first = Number(r);
            var traits = new List<Trait>();
            for (int j = 0, k = Count(r, 512); j < k; j++)
            {
                // The byte is cast first and checked after, so any value 0 to 255 gets through the
                // cast, but only defined kinds are kept.
                var kind = (TraitKind)r.GetByte();
                // A kind this build doesn't know is refused rather than kept.
                if (!Enum.IsDefined(kind)) throw new InvalidDataException("A notebook page holds something of an unknown kind.");
                // C# evaluates arguments left to right, so these reads happen in the order Write
                // put Other, Value, Value2, Text, Times and LastSeen.
                traits.Add(new Trait(kind, Text(r, 2048), Number(r), Number(r), Text(r, MaxLineLength), r.GetInt(), Number(r)));
            }
            // Readings ids are read before experiment ids because of left-to-right argument order,
            // the same order Write used.
            substances.Add(new SubstancePageData(key, named ? name : null, pageNotes, first, traits, Ids(r, 300), Ids(r, 300)));
        }
        var readings = new List<Reading>();
        for (int i = 0, n = Count(r, 300); i < n; i++) readings.Add(ReadingMessage.Get(r));
        var experiments = new List<Experiment>();
        for (int i = 0, n = Count(r, 300); i < n; i++)
        {
            int id = r.GetInt(); double when = Number(r); string station = Text(r, MaxLineLength);
            var @in = Amounts(r); var @out = Amounts(r); string conditions = Text(r, MaxLineLength);
            var seen = new List<string>();
            // The count is a raw byte, so up to 255 strings are read before the MaxSeen check
            // refuses anything above 16.
            for (int j = 0, k = r.GetByte(); j < k; j++) seen.Add(Text(r, MaxLineLength));
            if (seen.Count > MaxSeen) throw new InvalidDataException("An experiment saw too much.");
            experiments.Add(new Experiment(id, when, station, @in, @out, conditions, seen, Steps(r), Cuts(r)));
        }
        var procedures = new List<Procedure>();
        for (int i = 0, n = Count(r, 60); i < n; i++)
        {
            int id = r.GetInt(); string name = Text(r, 40); string station = Text(r, MaxLineLength);
            // Steps, Cuts and then the time are read in argument order, matching Write's Steps,
            // Cuts, WorldSeconds.
            procedures.Add(new Procedure(id, name, station, Steps(r), Cuts(r), Number(r)));
        }
        var gone = Ids(r, ushort.MaxValue);
        var notes = new List<NotePage>();
        for (int i = 0, n = Count(r, 100); i < n; i++)
            notes.Add(new NotePage(r.GetInt(), Text(r, 40), Text(r, 4000), Number(r)));
        var notesGone = Ids(r, ushort.MaxValue);
        var names = new List<(int, string)>();
        // Element names are bounded by MaxSteps, 256.
        for (int i = 0, n = Count(r, MaxSteps); i < n; i++) names.Add((r.GetInt(), Text(r, 40)));
        List<string>? columns = null;
        if (r.GetBool())
        {
            columns = [];
            for (int i = 0, n = r.GetByte(); i < n; i++) columns.Add(Text(r, 40));
            // A message carrying more columns than this build's default table isn't this game's.
            if (columns.Count > Brarato.Core.Research.Notebook.DefaultColumns.Count)
                throw new InvalidDataException("The element table has too many columns.");
        }
        List<(int element, int contributed)>? pins = null;
        if (r.GetBool())
        {
            pins = [];
            // Pins are bounded at 144 pairs of element and contributed.
            for (int i = 0, n = Count(r, 144); i < n; i++)
                pins.Add((r.GetInt(), r.GetInt()));
        }
        return new NotebookMessage(new NotebookUpdate(full, substances, readings, experiments, procedures, gone, notes, notesGone, names, columns, pins));
    }

    /// <summary>A line of text, longer than any line kept of it: what's kept isn't cut partway through, since
    /// what shows is cut to fit as it shows.</summary>
    internal static string Text(NetDataReader r, int most)
    {
        string s = r.GetString();
        // A string of at most `most` characters is kept whole. A longer one is cut to `most`, or
        // to one character fewer when the last kept character would be the first half of a
        // surrogate pair; with most 40 and s[39] a high surrogate, 39 characters are kept.
        return s.Length <= most ? s : char.IsHighSurrogate(s[most - 1]) ? s[..(most - 1)] : s[..most];
    }

    private static int Count(NetDataReader r, int most)
    {
        // The count is a ushort, so a limit of ushort.MaxValue lets any count through.
        int n = r.GetUShort();
        if (n > most) throw new InvalidDataException("A notebook list is longer than any notebook's.");
        return n;
    }

    private static double Number(NetDataReader r)
    {
        double v = r.GetDouble();
        // NaN and both infinities are refused, so every number in a notebook is finite.
        return double.IsFinite(v) ? v : throw new InvalidDataException("A notebook number isn't a number.");
    }

    private static void Ids(NetDataWriter w, IReadOnlyList<int> ids)
    {
        w.Put((ushort)ids.Count);
        foreach (int id in ids) w.Put(id);
    }

    private static List<int> Ids(NetDataReader r, int most)
    {
        var ids = new List<int>();
        for (int i = 0, n = Count(r, most); i < n; i++) ids.Add(r.GetInt());
        return ids;
    }

    private static void Amounts(NetDataWriter w, IReadOnlyList<ItemAmount> amounts)
    {
        // The byte prefix and Take share the cap of 64, so the prefix always matches what follows.
        w.Put((byte)Math.Min(amounts.Count, MaxAmounts));
        foreach (var a in amounts.Take(MaxAmounts)) { w.Put(a.Item); w.Put(a.Kg); }
    }

    private static List<ItemAmount> Amounts(NetDataReader r)
    {
        var list = new List<ItemAmount>();
        // Up to 255 amounts may be read from the byte count before the check refuses more than 64.
        for (int i = 0, n = r.GetByte(); i < n; i++) list.Add(new ItemAmount { Item = Text(r, 2048), Kg = Number(r) });
        if (list.Count > MaxAmounts) throw new InvalidDataException("An experiment holds too many things.");
        return list;
    }

    private static void Steps(NetDataWriter w, IReadOnlyList<ProcedureStep> steps)
    {
        w.Put((ushort)Math.Min(steps.Count, MaxSteps));
        foreach (var s in steps.Take(MaxSteps))
        { w.Put((byte)s.Kind); w.Put(s.Item); w.Put(s.Kg); w.Put(s.Value); w.Put((byte)s.Wait); w.Put(s.Until); w.Put(s.Bellows); }
    }

    private static List<ProcedureStep> Steps(NetDataReader r)
    {
        var list = new List<ProcedureStep>();
        for (int i = 0, n = Count(r, MaxSteps); i < n; i++)
        {
            var kind = (StepKind)r.GetByte(); string item = Text(r, 2048); double kg = Number(r), value = Number(r);
            var wait = (WaitKind)r.GetByte(); double until = Number(r); bool bellows = r.GetBool();
            // Both the step kind and the wait kind must be defined; an unknown value in either
            // ends the whole read.
            if (!Enum.IsDefined(kind) || !Enum.IsDefined(wait)) throw new InvalidDataException("A run's step is of an unknown kind.");
            list.Add(new ProcedureStep(kind, item, kg, value, wait, until, bellows));
        }
        return list;
    }

    private static void Cuts(NetDataWriter w, IReadOnlyList<double> cuts)
    {
        w.Put((byte)Math.Min(cuts.Count, MaxCuts));
        foreach (double v in cuts.Take(MaxCuts)) w.Put(v);
    }

    private static List<double> Cuts(NetDataReader r)
    {
        var list = new List<double>();
        for (int i = 0, n = r.GetByte(); i < n; i++) list.Add(Number(r));
        // Like Amounts, up to 255 cuts can be read before anything past 64 is refused.
        if (list.Count > MaxCuts) throw new InvalidDataException("A run has too many cuts.");
        return list;
    }
}

/// <summary>
/// A page someone copied and gave this player. The key is validated against its kind before the
/// page is read, since what a key refers to isn't the sender's to say.
/// </summary>
public sealed record PageDefinitionMessage(string Key, ItemKind Kind, string Title, string DesignKey)
{
    public void Write(NetDataWriter w)
    {
        // The kind byte goes first for the receiver to dispatch on, and Read begins right after
        // it.
        w.Put((byte)MessageKind.PageDefinition);
        w.Put(Key); w.Put((byte)Kind); w.Put(Title); w.Put(DesignKey);
    }

    public static PageDefinitionMessage Read(NetDataReader r)
    {
        // Key and kind are checked before title and design key are read, so a bad pair ends the
        // read there.
        var (key, kind) = KeyAndKind(r);
        return new(key, kind, NotebookMessage.Text(r, 80), NotebookMessage.Text(r, 2048));
    }

    /// <summary>A page's key and kind, checked together with CopiedPage.NumberOf, since one of them
    /// without the right other is no key it has.</summary>
    internal static (string Key, ItemKind Kind) KeyAndKind(NetDataReader r)
    {
        // The key is not cut to length here; whether it is accepted rests on CopiedPage.NumberOf
        // giving a value for it with this kind.
        string key = r.GetString();
        var kind = (ItemKind)r.GetByte();
        // Only Page and PatternSheet kinds can come this way; any other kind is refused whatever
        // the key.
        bool remote = kind is ItemKind.Page or ItemKind.PatternSheet;
        if (!remote || !CopiedPage.NumberOf(key, kind).HasValue)
            throw new InvalidDataException("A copied page's key or kind is invalid.");
        return (key, kind);
    }

    /// <summary>
    /// Builds the message from a page's key, kind, title and design key, the same fields Write
    /// sends.
    /// </summary>
    public static PageDefinitionMessage Of(CopiedPage page) => new(page.Key, page.Kind, page.Title, page.DesignKey);
}
