using Brarato.Core.Items;
using Brarato.Core.Research;

namespace Brarato.Core.Stations;

/// <summary>
/// The tester: you clamp a rod in it, put armour on it if asked, hang a
/// measured load on the column, and read what came of it.
///
/// <para>The bench's state can be put back with <see cref="Restore" />. A
/// clamped mark comes back only together with its material.</para>
/// </summary>
public sealed class TesterBench
{
    /// <summary>How many recent results the bench remembers.</summary>
    public const int ResultsKept = 8;

    /// <summary>A ceiling on the load a tester will hold.</summary>
    public const double MaxLoadKg = 2000;

    public const char Column = '\t';

    /// <summary>The clamped rod, as the player named it, or empty when nothing
    /// is in the grip.</summary>
    public string Clamped { get; private set; } = "";

    public MaterialInfo? Material { get; private set; }

    /// <summary>The worn rig. Empty when the sample is naked.</summary>
    public string Armour { get; private set; } = "";

    public double LoadKg { get; private set; }

    /// <summary>The greatest load hung so far on the clamped sample. Taking the
    /// weights off again leaves it standing while the sample stays clamped.</summary>
    public double PeakKg { get; private set; }

    /// <summary>The load at which the clamped sample bent and stayed bent — null
    /// while it still springs back. A bend is kept once it has happened.</summary>
    public double? BentAtKg { get; private set; }

    /// <summary>Set once the load has torn the clamped sample apart.</summary>
    public double? BrokeAtKg { get; private set; }

    private readonly List<TesterResult> _results = new();
    public IReadOnlyList<TesterResult> Results => _results;

    /// <summary>How far the column drops under the current mark, for display —
    /// the material's own account of it (<see cref="MaterialTests.SagMm" />),
    /// zero when nothing is clamped.</summary>
    public double SagMm => Clamped.Length == 0 || Material == null
        ? 0
        : MaterialTests.SagMm(Material, LoadKg, PeakKg);

    /// <summary>Whether an item of this definition can be clamped in a tester:
    /// a rod-shaped part without a pattern.</summary>
    public static bool Clamps(ItemType? item) =>
        item != null && item.Kind == ItemKind.Part && item.Shape == "rod" && item.Pattern == null;

    /// <summary>Put a sample in the grip, clearing the load, the peak and any
    /// bend or break.</summary>
    public void Clamp(string rod, MaterialInfo material)
    {
        Clamped = rod;
        Material = material;
        LoadKg = 0;
        PeakKg = 0;
        BentAtKg = null;
        BrokeAtKg = null;
    }

    /// <summary>Let go, returning what was clamped. The load, the bend and the
    /// peak go with the grip.</summary>
    public string Release()
    {
        string was = Clamped;
        Clamped = "";
        Material = null;
        LoadKg = 0;
        PeakKg = 0;
        BentAtKg = null;
        BrokeAtKg = null;
        return was;
    }

    /// <summary>Add weight to the column. Returns whether the sample bent under
    /// it this time (<c>newlyBent</c>), broke under it (<c>broke</c>), and the
    /// line to write — empty when nothing happened.</summary>
    public (bool newlyBent, bool broke, string text) Hang(double kg)
    {
        if (Clamped.Length == 0 || Material == null || kg <= 0)
        {
            return (false, false, "");
        }

        // The column never holds more than MaxLoadKg: 1990 kg plus 50 kg reads 2000, so a further
        // Hang at the ceiling changes nothing.
        LoadKg = Math.Min(MaxLoadKg, LoadKg + kg);
        // The peak only ever rises here, so taking weights off a clamped sample leaves it
        // standing.
        PeakKg = Math.Max(PeakKg, LoadKg);
        // Whole kilograms for the text and the recorded figures; Math.Round rounds halves to even
        // by default, so 12.5 kg reads 12.
        double loadFloor = Math.Round(LoadKg);
        var (yieldKg, breakKg, brittle) = MaterialTests.BendLimits(Material);

        // Breaking is tested before bending, so one large weight that passes both limits reports
        // only the break.
        if (LoadKg >= breakKg)
        {
            BrokeAtKg = loadFloor;
            // Material, load and peak stay for the report; Unload clears them once the grip is
            // empty.
            Clamped = ""; // the sample is spent, so the grip is empty again
            if (brittle)
            {
                return (false, true, FormattableString.Invariant($"It snapped at {loadFloor:0} kg, with hardly any bend first."));
            }
            // A ductile sample that passes its yield and its break in one step still counts as
            // bent, at its rounded yield load, not at the breaking load.
            bool newlyBent = BentAtKg == null;
            BentAtKg ??= Math.Round(yieldKg);
            return (newlyBent, true, FormattableString.Invariant($"It bent far over, then tore apart at {loadFloor:0} kg."));
        }
        // Brittle samples never record a bend, and a bend is recorded only the first time.
        if (!brittle && LoadKg >= yieldKg && BentAtKg == null)
        {
            BentAtKg = loadFloor;
            return (true, false, FormattableString.Invariant($"It bent and stayed bent at {loadFloor:0} kg."));
        }
        return (false, false, "");
    }

    /// <summary>Take the weights off the column. With nothing in the grip, the
    /// material, the peak, the bend and the break go as well.</summary>
    public void Unload()
    {
        LoadKg = 0;
        if (Clamped.Length == 0)
        {
            Material = null;
            PeakKg = 0;
            BentAtKg = null;
            BrokeAtKg = null;
        }
    }

    /// <summary>Put a rig on the clamped sample.</summary>
    public void Dress(string armour) => Armour = armour;

    /// <summary>Take the rig off again. Returns the rig that was worn, empty
    /// when there was none.</summary>
    public string Undress()
    {
        string was = Armour;
        Armour = "";
        return was;
    }

    /// <summary>Add a line to the report, newest first, the oldest going once
    /// the list is full.</summary>
    public void Note(string test, string sample, string reading)
    {
        _results.Insert(0, new TesterResult(test, sample, reading));
        if (_results.Count > ResultsKept)
        {
            // With nine results after the insert, this drops the single oldest one at the end.
            _results.RemoveRange(ResultsKept, _results.Count - ResultsKept);
        }
    }

    /// <summary>Put the bench back as it was saved — the grip's contents, the
    /// column's reading and the rig. Without a material the grip comes back
    /// empty.</summary>
    public void Restore(string clamped, MaterialInfo? material, double loadKg, double peakKg,
        double? bentAtKg, string armour)
    {
        // A mark without its material is dropped, so the load, the peak and the bend below come
        // back as zero or null.
        Clamped = material != null ? clamped : "";
        Material = material;
        LoadKg = Clamped.Length > 0 ? Math.Clamp(loadKg, 0, MaxLoadKg) : 0;
        // The peak is never below the restored load.
        PeakKg = Clamped.Length > 0 ? Math.Clamp(Math.Max(peakKg, LoadKg), 0, MaxLoadKg) : 0;
        BentAtKg = Clamped.Length > 0 ? bentAtKg : null;
        // A break is never restored, since a broken sample has already left the grip.
        BrokeAtKg = null;
        Armour = armour;
    }
}

/// <summary>One line of a tester's report: the test, the sample it was made on, and what it read.</summary>
public sealed record TesterResult(string Test, string Sample, string Reading);
