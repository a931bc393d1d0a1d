/*
 * Packs one station's whole view into a LiteNetLib message and unpacks it again. Write puts a type
 * byte, the fixed readings with Open, Lit and Pumping folded into one flag byte, the strings, the
 * counted lists, and then five optional pages, each behind a bool. Read takes the same sequence
 * from the position onward and rebuilds an immutable record. It throws InvalidDataException on an
 * undefined kind, a non-finite header or page float, or an out-of-range index. It clamps or drops
 * bad list values instead of rejecting them. The private Put and Read pairs for each page must
 * keep the same field order, or every later field is read from the wrong bytes.
 */
using LiteNetLib.Utils;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Core.World;

namespace Brarato.Net;

/// <summary>
/// Everything needed to show a station's page, in one message: what's in it, its fire, the
/// line's queue, the piece on the anvil and each bench's own page.
/// </summary>
public sealed record StationStateMessage(
    BlockPos Position,
    StationKind Kind,
    bool Open,
    float TemperatureC,
    bool Lit,
    float Air,
    float TargetC,
    string Status,
    IReadOnlyList<StationEntry> Contents)
{
    /// <summary>Whose hand this is (for the page).</summary>
    public string BuiltBy { get; init; } = "";
    /// <summary>The names of whoever is watching the inside of the fire right now.</summary>
    public IReadOnlyList<string> Watching { get; init; } = System.Array.Empty<string>();
    /// <summary>Whether the bellows is going.</summary>
    public bool Pumping { get; init; }
    /// <summary>How long those coals have been alight.</summary>
    public float LitSeconds { get; init; }
    /// <summary>The rate, in kg/s.</summary>
    public float RateKgPerSecond { get; init; }
    /// <summary>Metal marked for the page.</summary>
    public IReadOnlyList<float> Marks { get; init; } = System.Array.Empty<float>();
    /// <summary>
    /// Sent as a string between Worker and Running and kept as it arrives; empty unless set.
    /// </summary>
    public string Again { get; init; } = "";
    /// <summary>What this machine is making right now.</summary>
    public string Running { get; init; } = "";
    /// <summary>The furnace's Auto words (at most 200 characters).</summary>
    public string Auto { get; init; } = "";
    /// <summary>Seconds left on the cast, never below zero.</summary>
    public float CastSecondsLeft { get; init; }
    /// <summary>Whose hand is making what's running here, right now (empty: no one's).</summary>
    public string Worker { get; init; } = "";
    /// <summary>What's queued at the hammerer, in order (client-only, like the fire).</summary>
    public IReadOnlyList<StationJob> Queue { get; init; } = System.Array.Empty<StationJob>();
    /// <summary>which of the queue is in your hand (0-based), or NONE_IN_HAND</summary>
    public int InHand { get; init; } = NoneInHand;
    /// <summary>How many others are at the bench now.</summary>
    public int OthersWorking { get; init; }
    /// <summary>The progress of the work at the anvil, never below zero.</summary>
    public float Progress { get; init; }
    /// <summary>The station's log lines.</summary>
    public IReadOnlyList<StationLogLine> Log { get; init; } = System.Array.Empty<StationLogLine>();
    /// <summary>The bench's lever tools fastened on it, with their wear.</summary>
    public IReadOnlyList<FastenedTool> Fastened { get; init; } = System.Array.Empty<FastenedTool>();

    /// <summary>A rack's slots, in order, with the time each has been waiting —
    /// client-only like the fire.</summary>
    public IReadOnlyList<RackEntry> Rack { get; init; } = System.Array.Empty<RackEntry>();

    /// <summary>A canteen's readings, for its tester — client-only like the fire.</summary>
    public TesterState? Tester { get; init; }

    /// <summary>The smithy's page (pieces, the anvil's work, its choices) — client-only like the fire.</summary>
    public SmithyState? Smithy { get; init; }

    /// <summary>The washing bench's page — client-only like the fire.</summary>
    public WasherState? Washer { get; init; }

    /// <summary>The chemistry bench's vessels, each held at its own place.</summary>
    public ChemistryState? Chemistry { get; init; }

    /// <summary>A flue's page — its smoke, the fire it is joined to — client-only like
    /// the fire.</summary>
    public FlueState? Flue { get; init; }

    /// <summary>Whether the air is open enough to count. Derived from Air, not sent.</summary>
    public bool AirOpen => Air > 0.15;

    /// <summary>The InHand value when no job of the queue is in hand.</summary>
    public const int NoneInHand = 255;

    /// <summary>
    /// Field for field the order Read takes them in, with each optional page behind its flag.
    /// Lists are cut to what their count byte holds.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        // Read starts at the position, not at this type byte, so whatever reads the message takes
        // this byte before calling Read.
        w.Put((byte)MessageType.StationState);
        w.PutBlockPos(Position);
        w.Put((byte)Kind);
        // Bit 1 is Open, bit 2 is Lit and bit 4 is Pumping, so an open, unlit fire under the
        // bellows sends 5.
        w.Put((byte)((Open ? 1 : 0) | (Lit ? 2 : 0) | (Pumping ? 4 : 0)));
        w.Put(TemperatureC);
        w.Put(Air);
        w.Put(TargetC);
        w.Put(Status);
        w.Put(LitSeconds);
        w.Put(RateKgPerSecond);
        w.Put(CastSecondsLeft);
        w.Put(Progress);
        w.Put(BuiltBy);
        w.Put(Worker);
        w.Put(Again);
        w.Put(Running);
        w.Put(Auto);
        // The watcher names go before Contents, which is also the order Read takes them in.
        PutStrings(w, Watching);
        // Contents and Log carry a ushort count rather than a byte, and are written without a cap.
        w.Put((ushort)Contents.Count);
        foreach (var entry in Contents)
        {
            w.Put(entry.Item);
            w.Put(entry.Kg);
            w.Put((byte)entry.Place);
        }
        // The count goes in one byte, so at most 255 marks are sent and the rest are cut.
        var marks = Marks.Take(byte.MaxValue).ToArray();
        w.Put((byte)marks.Length);
        foreach (float mark in marks) w.Put(mark);
        // Capping the queue at 255 jobs leaves indexes 0 to 254, so NoneInHand (255) can never
        // name a real job.
        var queue = Queue.Take(NoneInHand).ToArray();
        w.Put((byte)queue.Length);
        foreach (var job in queue)
        {
            w.Put((byte)job.Kind);
            w.Put(job.Item);
            // Count and SecondsEach go as a ushort and a float; Read floors SecondsEach at 0.1.
            w.Put((ushort)job.Count);
            w.Put(job.SecondsEach);
            w.Put(job.Note);
        }
        // InHand fits one byte because a real index is at most 254 and the no-job value is 255.
        w.Put((byte)InHand);
        w.Put((byte)OthersWorking);
        // Each log line is its time followed by its text, matching the two GetString calls in
        // Read.
        w.Put((ushort)Log.Count);
        foreach (var line in Log) { w.Put(line.Time); w.Put(line.Text); }
        var fastened = Fastened.Take(byte.MaxValue).ToArray();
        w.Put((byte)fastened.Length);
        foreach (var tool in fastened) { w.Put(tool.Tool); w.Put(tool.Looseness); }
        var rack = Rack.Take(byte.MaxValue).ToArray();
        w.Put((byte)rack.Length);
        foreach (var slot in rack)
        {
            w.Put(slot.Mould);
            w.Put(slot.Part);
            w.Put(slot.Kg);
            w.Put(slot.SecondsLeft);
            w.Put(slot.Short);
        }
        // Each page is a presence bool followed by its body only when present, in the order
        // tester, smithy, washer, flue, chemistry, which is the order Read checks them.
        w.Put(Tester is not null);
        if (Tester is { } tester) PutTester(w, tester);
        w.Put(Smithy is not null);
        if (Smithy is { } smithy) PutSmithy(w, smithy);
        w.Put(Washer is not null);
        if (Washer is { } washer) PutWasher(w, washer);
        w.Put(Flue is not null);
        if (Flue is { } flue) PutFlue(w, flue);
        w.Put(Chemistry is not null);
        if (Chemistry is { } chemistry) PutChemistry(w, chemistry);
    }

    /// <summary>The field order must match ReadTester; only the eight results it keeps are sent.</summary>
    private static void PutTester(NetDataWriter w, TesterState tester)
    {
        w.Put(tester.Clamped);
        w.Put(tester.LoadKg);
        w.Put(tester.SagMm);
        w.Put(tester.BentAtKg);
        w.Put(tester.BrokeAtKg);
        w.Put(tester.Armour);
        // Results past the eighth are not sent; ReadTester would drop them anyway.
        var results = tester.Results.Take(8).ToArray();
        w.Put((byte)results.Length);
        foreach (var result in results) { w.Put(result.Test); w.Put(result.Sample); w.Put(result.Reading); }
    }

    /// <summary>The field order must match ReadSmithy; four pieces and five shafts are kept there.</summary>
    private static void PutSmithy(NetDataWriter w, SmithyState smithy)
    {
        // Up to four pieces, then the anvil piece, which is always written and never counted.
        var places = smithy.Places.Take(4).ToArray();
        w.Put((byte)places.Length);
        foreach (var piece in places) PutPiece(w, piece);
        PutPiece(w, smithy.Anvil);
        w.Put((byte)smithy.Work);
        w.Put(smithy.Strikes);
        w.Put((ushort)smithy.StrikesNeeded);
        w.Put(smithy.AnvilKind);
        w.Put(smithy.FuelKg);
        w.Put(smithy.SaltKg);
        w.Put(smithy.OilKg);
        w.Put(smithy.DrawPlate);
        // Each choice is its work as a byte and its barred text; Read keeps at most one choice per
        // AnvilWork value.
        var works = smithy.Works.Take(byte.MaxValue).ToArray();
        w.Put((byte)works.Length);
        foreach (var choice in works) { w.Put((byte)choice.Work); w.Put(choice.Barred); }
        // Shafts are capped at five, and each weight is cast to float before it goes out.
        var made = smithy.Made.Take(5).ToArray();
        w.Put((byte)made.Length);
        foreach (var shaft in made) { w.Put(shaft.Item); w.Put((float)shaft.Kg); }
    }

    /// <summary>The field order must match ReadWasher.</summary>
    private static void PutWasher(NetDataWriter w, WasherState washer)
    {
        // A missing item goes out as an empty string, because the reader expects a string here
        // either way.
        w.Put(washer.InItem ?? "");
        w.Put(washer.InKg);
        w.Put(washer.DoneItem ?? "");
        w.Put(washer.DoneKg);
        w.Put(washer.TailingsKg);
        w.Put(washer.ThroughKg);
        w.Put(washer.Progress);
        w.Put(washer.RifflesFull);
        w.Put(washer.HasWater);
        w.Put(washer.CleanedOutKg);
    }

    /// <summary>The field order must match ReadFlue; a flue joined to no fire still sends a position.</summary>
    private static void PutFlue(NetDataWriter w, FlueState flue)
    {
        w.PutBlockPos(flue.Flue);
        // Even with no joined fire, a default position is written after the false flag, so
        // ReadFlue can always read a fixed layout.
        w.Put(flue.Furnace.HasValue);
        w.PutBlockPos(flue.Furnace ?? default);
        w.Put(flue.LiquidKg);
        w.Put(flue.GainedKg);
        w.Put(flue.TemperatureC);
        w.Put(flue.Feel);
        w.Put(flue.DustKg);
        w.Put(flue.TrapKg);
        w.Put((byte)flue.Smoke);
    }

    /// <summary>The field order must match ReadChemistry.</summary>
    private static void PutChemistry(NetDataWriter w, ChemistryState chemistry)
    {
        // Vessels are capped at 255; ReadChemistry later drops unknown places and duplicates.
        var vessels = chemistry.Vessels.Take(byte.MaxValue).ToArray();
        w.Put((byte)vessels.Length);
        foreach (var vessel in vessels) PutVessel(w, vessel);
        // The filter is an optional vessel behind its own bool, written with the same layout as
        // the others.
        w.Put(chemistry.Filter is not null);
        if (chemistry.Filter is { } filter) PutVessel(w, filter);
        w.Put(chemistry.FuelKg);
        // A null weighed place goes out as an empty string; ReadChemistry turns any string that
        // isn't a bench place into empty, with zero finishing.
        w.Put(chemistry.WeighedPlace ?? "");
        w.Put(chemistry.WeighedKg);
        w.Put(chemistry.Hood);
    }

    /// <summary>
    /// Writes one vessel in the field order ReadVessel reads, with four bools packed into one flag
    /// byte.
    /// </summary>
    private static void PutVessel(NetDataWriter w, ChemistryVessel vessel)
    {
        w.Put(vessel.Place);
        w.Put(vessel.Item);
        w.Put(vessel.TemperatureC);
        w.Put(vessel.LiquidKg);
        w.Put(vessel.SolidKg);
        w.Put(vessel.LiquidRgb);
        w.Put(vessel.SolidRgb);
        w.Put(vessel.Looks);
        w.Put(vessel.Smell);
        // Bits are Fizzing 1, Boiling 2, Stirred 4 and CanTakeLiquid 8, so a boiling, stirred
        // vessel sends 6.
        w.Put((byte)((vessel.Fizzing ? 1 : 0) | (vessel.Boiling ? 2 : 0) | (vessel.Stirred ? 4 : 0)
            | (vessel.CanTakeLiquid ? 8 : 0)));
        // At most eight lumps are sent, and each weight is cast to float.
        var lumps = vessel.Lumps.Take(8).ToArray();
        w.Put((byte)lumps.Length);
        foreach (var lump in lumps)
        {
            w.Put(lump.Item);
            w.Put((float)lump.Kg);
        }
    }

    /// <summary>
    /// Name, weight, temperature and peak, in the order the SmithyPieceView constructor in
    /// ReadPiece takes them.
    /// </summary>
    private static void PutPiece(NetDataWriter w, SmithyPieceView piece)
    {
        w.Put(piece.Item);
        w.Put(piece.Kg);
        w.Put(piece.TemperatureC);
        w.Put(piece.PeakC);
    }

    /// <summary>
    /// Rebuilds a message from the bytes after the type byte, validating the header before any list
    /// is read.
    /// </summary>
    public static StationStateMessage Read(NetDataReader r)
    {
        var pos = r.GetBlockPos();
        var kind = (StationKind)r.GetByte();
        byte flags = r.GetByte();
        float temperature = r.GetFloat();
        // Lit is unpacked here, while Open and Pumping are taken from the same flags when the
        // record is built.
        bool lit = (flags & 2) != 0;
        float air = r.GetFloat();
        float target = r.GetFloat();
        string status = r.GetString();
        float litSeconds = r.GetFloat();
        float rate = r.GetFloat();
        float castLeft = r.GetFloat();
        float progress = r.GetFloat();
        string builtBy = r.GetString();
        string worker = r.GetString();
        string again = r.GetString();
        string running = r.GetString();
        string auto = r.GetString();
        var watchingList = GetStrings(r);
        // Any undefined StationKind, NaN or infinity in the seven header floats rejects the whole
        // message.
        if (!System.Enum.IsDefined(kind) || new[] { temperature, air, target, litSeconds, rate, castLeft, progress }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The station state is invalid.");
        // Auto texts over 200 characters are refused rather than cut, matching the limit stated on
        // the property.
        if (auto.Length > 200) throw new System.IO.InvalidDataException("A furnace's Auto words are too long.");

        var contents = new List<StationEntry>();
        // A count of N entries always reads N entries; bad values are repaired, not skipped.
        int count = r.GetUShort();
        for (int i = 0; i < count; i++)
        {
            string item = r.GetString();
            float kg = r.GetFloat();
            var place = (StationPlace)r.GetByte();
            // A NaN or negative weight becomes 0, and an undefined place falls back to Inside.
            contents.Add(new StationEntry(item, float.IsFinite(kg) ? System.Math.Max(0, kg) : 0,
                System.Enum.IsDefined(place) ? place : StationPlace.Inside));
        }
        var marks = new List<float>();
        // Non-finite marks are read but not kept, so the list can come out shorter than its count
        // byte.
        int markCount = r.GetByte();
        for (int i = 0; i < markCount; i++)
        {
            float mark = r.GetFloat();
            // Marks are kept as they come otherwise, with no range limit.
            if (float.IsFinite(mark)) marks.Add(mark);
        }
        // The queue, the piece in hand, the others' count, the log.
        var queue = new List<StationJob>();
        // Each job is its kind, item, amount, seconds each and note, the same order Write uses.
        int queued = r.GetByte();
        for (int i = 0; i < queued; i++)
        {
            var jobKind = (BenchJobKind)r.GetByte();
            string item = r.GetString();
            ushort amount = r.GetUShort();
            float repeat = r.GetFloat();
            string note = r.GetString();
            if (note.Length > 200) throw new System.IO.InvalidDataException("A bench job's note is too long.");
            // An undefined kind becomes Smelt, and a non-finite time becomes 1; otherwise the time
            // is floored at 0.1, so 0.02 comes out as 0.1.
            queue.Add(new StationJob(System.Enum.IsDefined(jobKind) ? jobKind : BenchJobKind.Smelt, item, amount,
                float.IsFinite(repeat) ? System.Math.Max(0.1f, repeat) : 1, note));
        }
        int inHand = r.GetByte();
        int othersWorking = r.GetByte();
        // With three jobs queued, an InHand of 3 throws while 255 passes as no job in hand.
        if (inHand != NoneInHand && inHand >= queue.Count)
            throw new System.IO.InvalidDataException("The piece in hand isn't of a job in the queue.");
        var log = new List<StationLogLine>();
        int entries = r.GetUShort();
        // C# evaluates arguments left to right, so the first string read is the time and the
        // second the text.
        for (int i = 0; i < entries; i++) log.Add(new StationLogLine(r.GetString(), r.GetString()));
        var fastened = new List<FastenedTool>();
        // Wear is clamped to 0 to 1, and a non-finite wear becomes 0.
        int fastenedCount = r.GetByte();
        for (int i = 0; i < fastenedCount; i++)
        {
            string item = r.GetString();
            float wear = r.GetFloat();
            fastened.Add(new FastenedTool(item, float.IsFinite(wear) ? System.Math.Clamp(wear, 0, 1) : 0));
        }
        var rack = new List<RackEntry>();
        // Each slot is two strings, two floats and a bool; both floats are floored at 0, and
        // non-finite values become 0.
        int slots = r.GetByte();
        for (int i = 0; i < slots; i++)
        {
            string item = r.GetString();
            string dose = r.GetString();
            float waiting = r.GetFloat();
            float patience = r.GetFloat();
            bool spoiled = r.GetBool();
            rack.Add(new RackEntry(item, dose,
                float.IsFinite(waiting) ? System.Math.Max(0, waiting) : 0,
                float.IsFinite(patience) ? System.Math.Max(0, patience) : 0, spoiled));
        }
        // Each page is read only if bytes remain, so a message that ends after the rack gives null
        // for every page still unread.
        TesterState? tester = r.AvailableBytes > 0 && r.GetBool() ? ReadTester(r) : null;
        SmithyState? smithy = r.AvailableBytes > 0 && r.GetBool() ? ReadSmithy(r) : null;
        WasherState? washer = r.AvailableBytes > 0 && r.GetBool() ? ReadWasher(r) : null;
        FlueState? flue = r.AvailableBytes > 0 && r.GetBool() ? ReadFlue(r) : null;
        ChemistryState? chemistry = r.AvailableBytes > 0 && r.GetBool() ? ReadChemistry(r) : null;
        // Air is clamped to 0 to 1 here, which also bounds what AirOpen sees, and the four timing
        // and progress values are floored at 0.
        return new StationStateMessage(pos, kind, (flags & 1) != 0, temperature, lit,
            System.Math.Clamp(air, 0, 1), target, status, contents)
        {
            Pumping = (flags & 4) != 0,
            LitSeconds = System.Math.Max(0, litSeconds),
            RateKgPerSecond = System.Math.Max(0, rate),
            CastSecondsLeft = System.Math.Max(0, castLeft),
            Progress = System.Math.Max(0, progress),
            BuiltBy = builtBy, Worker = worker, Again = again, Running = running, Auto = auto,
            Watching = watchingList,
            Marks = marks,
            Queue = queue,
            InHand = inHand,
            OthersWorking = othersWorking,
            Log = log,
            Fastened = fastened,
            Rack = rack,
            Tester = tester,
            Smithy = smithy,
            Washer = washer,
            Flue = flue,
            Chemistry = chemistry,
        };
    }

    /// <summary>A chemistry bench's page's own — client-only state, like the tester's.</summary>
    private static ChemistryState ReadChemistry(NetDataReader r)
    {
        // Each vessel is read in full before it is judged, so a rejected vessel still consumes its
        // bytes.
        var vessels = new List<ChemistryVessel>();
        int count = r.GetByte();
        for (int i = 0; i < count; i++)
        {
            var vessel = ReadVessel(r);
            // A vessel is kept only if its place is a bench place not already taken; the first
            // vessel for a place wins.
            if (ChemistryBench.IsPlace(vessel.Place) && vessels.All(v => v.Place != vessel.Place)) vessels.Add(vessel);
        }
        // Whatever place and item the filter carried are replaced with "filter" and empty.
        var filter = !r.GetBool() ? null : ReadVessel(r) with { Place = "filter", Item = "" };
        float temperature = r.GetFloat();
        string finished = r.GetString();
        float finishing = r.GetFloat();
        bool afire = r.GetBool();
        // Only the temperature and finishing weight are checked; the hood bool is taken as is.
        if (!float.IsFinite(temperature) || !float.IsFinite(finishing))
            throw new System.IO.InvalidDataException("The chemistry bench's state is invalid.");
        // If the finished place isn't a bench place, both it and its weight are reset, to empty
        // and 0.
        return new ChemistryState(vessels, filter, System.Math.Max(0, temperature),
            ChemistryBench.IsPlace(finished) ? finished : "",
            ChemistryBench.IsPlace(finished) ? System.Math.Max(0, finishing) : 0, afire);
    }

    /// <summary>
    /// Reads one vessel in PutVessel's order and unpacks the four flag bits in the same positions.
    /// </summary>
    private static ChemistryVessel ReadVessel(NetDataReader r)
    {
        string place = r.GetString();
        string item = r.GetString();
        float temperatureC = r.GetFloat();
        float liquidKg = r.GetFloat();
        float solidKg = r.GetFloat();
        string liquidRgb = r.GetString();
        string solidRgb = r.GetString();
        string looks = r.GetString();
        string smell = r.GetString();
        byte flags = r.GetByte();
        // A non-finite temperature or weight rejects the vessel, which rejects the whole message.
        if (new[] { temperatureC, liquidKg, solidKg }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The chemistry bench's state is invalid.");
        var lumps = new List<ItemAmount>();
        int lumpCount = r.GetByte();
        for (int i = 0; i < lumpCount; i++)
        {
            string lumpItem = r.GetString();
            float kg = r.GetFloat();
            // Every lump is read so the stream stays in step, but only the first eight are kept.
            if (lumps.Count < 8)
                lumps.Add(new ItemAmount { Item = lumpItem, Kg = float.IsFinite(kg) ? System.Math.Max(0, kg) : 0 });
        }
        // Weights are floored at 0, while the temperature passes through unclamped.
        return new ChemistryVessel(place, item, temperatureC, System.Math.Max(0, liquidKg), System.Math.Max(0, solidKg),
            liquidRgb, solidRgb, looks, smell, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0, lumps);
    }

    /// <summary>A flue's page's own — client-only state, like the tester's.</summary>
    private static FlueState ReadFlue(NetDataReader r)
    {
        // The fire position is always read, and is used only when the connected flag is set.
        var pos = r.GetBlockPos();
        bool connected = r.GetBool();
        var fire = r.GetBlockPos();
        float thrust = r.GetFloat();
        float smoke = r.GetFloat();
        float best = r.GetFloat();
        string readout = r.GetString();
        float taken = r.GetFloat();
        float dispensed = r.GetFloat();
        var spoor = (SmokeKind)r.GetByte();
        if (!System.Enum.IsDefined(spoor) || new[] { thrust, smoke, best, taken, dispensed }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The flue's state is invalid.");
        // Smoke is held between 0 and the floored thrust: a thrust of 2 and smoke of 3 give 2, and
        // a negative thrust makes both 0.
        return new FlueState(pos, connected ? fire : null,
            System.Math.Max(0, thrust), System.Math.Clamp(smoke, 0, System.Math.Max(0, thrust)),
            best, readout, System.Math.Max(0, taken), System.Math.Max(0, dispensed), spoor);
    }

    /// <summary>A washing bench's page's own — client-only state, like the tester's.</summary>
    private static WasherState ReadWasher(NetDataReader r)
    {
        // Two strings and eight other readings, in the order PutWasher writes them.
        string item = r.GetString();
        float moving = r.GetFloat();
        string from = r.GetString();
        float liquidKg = r.GetFloat();
        float solidKg = r.GetFloat();
        float lifting = r.GetFloat();
        float irritant = r.GetFloat();
        float well = r.GetFloat();
        bool lye = r.GetBool();
        float percent = r.GetFloat();
        // Any non-finite float rejects the washer page.
        if (new[] { moving, liquidKg, solidKg, lifting, irritant, well, percent }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The washing state is invalid.");
        // Weights and rates are floored at 0, and the irritant value is clamped to 0 to 1.
        return new WasherState(item, System.Math.Max(0, moving), from,
            System.Math.Max(0, liquidKg), System.Math.Max(0, solidKg), System.Math.Max(0, lifting),
            System.Math.Clamp(irritant, 0, 1), System.Math.Max(0, well), lye, System.Math.Max(0, percent));
    }

    /// <summary>A smithy's page (pieces, the anvil's work, its choices) — client-only state, like the tester's.</summary>
    private static SmithyState ReadSmithy(NetDataReader r)
    {
        // Every piece is read to keep the stream aligned, but only the first four are kept.
        var pieces = new List<SmithyPieceView>();
        int count = r.GetByte();
        for (int i = 0; i < count; i++)
        {
            var piece = ReadPiece(r);
            // Keeping pieces while the count is at most 3 stops the list at four.
            if (pieces.Count <= 3) pieces.Add(piece);
        }
        var hammering = ReadPiece(r);
        var work = (AnvilWork)r.GetByte();
        float kg = r.GetFloat();
        ushort step = r.GetUShort();
        string pass = r.GetString();
        float progress = r.GetFloat();
        float length = r.GetFloat();
        float grind = r.GetFloat();
        bool grinderPumping = r.GetBool();
        if (!System.Enum.IsDefined(work) || new[] { kg, progress, length, grind }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The smithy's state is invalid.");
        var choices = new List<AnvilChoice>();
        int choiceCount = r.GetByte();
        for (int i = 0; i < choiceCount; i++)
        {
            var choice = new AnvilChoice((AnvilWork)r.GetByte(), r.GetString());
            // Undefined works are dropped, and the list can hold no more choices than AnvilWork
            // has values.
            if (System.Enum.IsDefined(choice.Work) && choices.Count < System.Enum.GetValues<AnvilWork>().Length)
                choices.Add(choice);
        }
        var shafts = new List<ItemAmount>();
        int shaftCount = r.GetByte();
        for (int i = 0; i < shaftCount; i++)
        {
            string finished = r.GetString();
            float shafted = r.GetFloat();
            // Only five shafts are kept, and each weight is floored at 0, with NaN becoming 0.
            if (shafts.Count < 5) shafts.Add(new ItemAmount { Item = finished, Kg = float.IsFinite(shafted) ? System.Math.Max(0, shafted) : 0 });
        }
        // The step and pass text pass through, and the four floats are floored at 0.
        return new SmithyState(pieces, hammering, work, System.Math.Max(0, kg), step, pass,
            System.Math.Max(0, progress), System.Math.Max(0, length), System.Math.Max(0, grind),
            grinderPumping, choices, shafts);
    }

    /// <summary>
    /// Reads one piece in PutPiece's order; argument evaluation order in C# keeps the three floats
    /// in place.
    /// </summary>
    private static SmithyPieceView ReadPiece(NetDataReader r)
    {
        // The three floats land in Kg, TemperatureC and PeakC, in that order.
        var piece = new SmithyPieceView(r.GetString(), r.GetFloat(), r.GetFloat(), r.GetFloat());
        if (new[] { piece.Kg, piece.TemperatureC, piece.PeakC }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The smithy's state is invalid.");
        // Only the weight is floored at 0; both temperatures are kept as sent.
        return piece with { Kg = System.Math.Max(0, piece.Kg) };
    }

    /// <summary>A canteen's readings — client-only state, like the tester's.</summary>
    private static TesterState ReadTester(NetDataReader r)
    {
        // Four floats sit between two strings, then the counted results follow.
        string kind = r.GetString();
        float temperature = r.GetFloat();
        float ambient = r.GetFloat();
        float hydrate = r.GetFloat();
        float thinned = r.GetFloat();
        string signs = r.GetString();
        if (new[] { temperature, ambient, hydrate, thinned }.Any(v => !float.IsFinite(v)))
            throw new System.IO.InvalidDataException("The tester's readings are invalid.");
        var tests = new List<TesterResult>();
        int count = r.GetByte();
        for (int i = 0; i < count; i++)
        {
            var test = new TesterResult(r.GetString(), r.GetString(), r.GetString());
            // All results are read, but no more than eight are kept.
            if (tests.Count < 8) tests.Add(test);
        }
        // The two temperatures are floored at 0, while the next two readings are floored at -1, so
        // -1 survives and -5 becomes -1.
        return new TesterState(kind, System.Math.Max(0, temperature), System.Math.Max(0, ambient),
            System.Math.Max(-1, hydrate), System.Math.Max(-1, thinned),
            signs, tests);
    }

    /// <summary>
    /// Writes a byte count, then the strings, cut at 255 so the count fits.
    /// </summary>
    private static void PutStrings(NetDataWriter w, IReadOnlyList<string> list)
    {
        // NoneInHand is 255, the byte maximum, so 300 names send a count of 255 and the first 255
        // names.
        w.Put((byte)System.Math.Min(list.Count, NoneInHand));
        foreach (string s in list.Take(NoneInHand)) w.Put(s);
    }

    /// <summary>
    /// Reads exactly as many strings as the count byte says, keeping them all.
    /// </summary>
    private static List<string> GetStrings(NetDataReader r)
    {
        var list = new List<string>();
        int count = r.GetByte();
        for (int i = 0; i < count; i++) list.Add(r.GetString());
        return list;
    }
}
