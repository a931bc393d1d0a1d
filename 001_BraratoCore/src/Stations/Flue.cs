using Brarato.Core.Chemistry;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// The flue's oil tank, dust box and cold trap (survey II N5), and the heat it picks up on its way out.
/// The furnace's exhaust runs along a flue of gilt-strip and gilt-tube with micavium
/// flute-bushings: the sour vapour rises and condenses along it into the rig, a closed loop whose
/// reservoir is a tank of our own and not the six hundred drums it would cost to drain the lake.
///
/// The only reaction in the tank is the sour fume against the liquor: it takes the water and
/// leaves acid, so the liquor weakens as it works and takes less once it is strong.
/// The box settles the metal of the exhaust as dust, up to what it holds. The cold trap gathers
/// its own fume only while the tank holds enough liquor and stays below its line.
/// Whatever is not caught passes on (Catch); what was caught is reported once (TakeCaught).
/// </summary>
public sealed class Flue
{
    /// <summary>What the tank holds of water, in kilograms.</summary>
    public const double TankKg = 50d;

    /// <summary>The share of the sour fume the liquor takes while it is still weak.</summary>
    public const double Catches = 0.8;

    /// <summary>Past this share of acid the liquor takes only <see cref="StrongCatches"/> of the fume.</summary>
    public const double StrongShare = 0.4;
    /// <summary>
    /// Only used once AcidShare reaches StrongShare; the rate steps down at that share rather than
    /// blending.
    /// </summary>
    public const double StrongCatches = 0.1;

    /// <summary>Below this, a pipe mix held at its dip is too weak for the bushings to close.</summary>
    public const double DryBelowKg = 1d;

    /// <summary>
    /// The share of the metal the box or the trap puts down from the fume that reaches it.
    /// </summary>
    public const double MetalCatches = 0.95;

    /// <summary>What the box holds, in kilograms of dust.</summary>
    public const double BoxHoldsKg = 20d;

    /// <summary>What the cold trap holds, in kilograms.</summary>
    public const double TrapHoldsKg = 30d;

    /// <summary>
    /// The trap gathers only while the tank holds at least <see cref="TrapNeedsKg"/> of liquor
    /// and the liquor is cooler than <see cref="TrapBelowC"/>.
    /// </summary>
    public const double TrapBelowC = 60d;
    /// <summary>
    /// Compared with LiquidKg, so acid counts toward it as well as water.
    /// </summary>
    public const double TrapNeedsKg = 10d;

    /// <summary>
    /// The tank settles toward the ambient temperature plus this share of the exhaust's excess over it.
    /// </summary>
    public const double WarmsShare = 0.05;
    /// <summary>
    /// Step adds this to a fixed term and divides by 1000 to match the kilojoule heat capacity.
    /// </summary>
    public const double WarmsWattsPerKelvin = 40d;

    /// <summary>
    /// Heat kept by the walls of the empty tank, and by each kilogram of liquor in it.
    /// </summary>
    public const double TankKjPerKelvin = 50d;
    /// <summary>
    /// KjPerKelvin applies this to acid as well as water: 50 kg of liquor gives 50 + 209 = 259
    /// kJ/K.
    /// </summary>
    public const double LiquidKjPerKgKelvin = 4.18;

    /// <summary>
    /// Water the tank loses each second while it is warmer than <see cref="DriesAboveC"/>.
    /// </summary>
    public const double DriesKgPerSecond = 0.002;
    public const double DriesAboveC = 35d;

    /// <summary>How many times an element's fume counts against a compound's.</summary>
    public const double PoisonWeight = 5d;

    public const string DustItem = "morv_dust";
    public const string TrapItem = "lethe";
    public const string AtFurnace = "flue";

    private const string SourFume = "ZaOz2";

    private readonly double _ambientC;
    private readonly string _settles;
    private readonly string _traps;

    private readonly string _dustName;
    private readonly string _trapName;
    // Per kilogram of sour fume taken: the acid made, the water spent and the heat given;
    // and the dust put down per kilogram of metal.
    private readonly double _acidPerKg;
    private readonly double _waterPerKg;
    private readonly double _heatKjPerKg;
    private readonly double _dustPerKg;

    /// <summary>
    /// Builds up across Catch calls until TakeCaught empties it.
    /// </summary>
    private readonly Dictionary<string, double> _caught = new(StringComparer.Ordinal);

    public Flue(ItemChemistry chemistry, double ambientC = 20d)
    {
        _ambientC = ambientC;
        TemperatureC = ambientC;
        var reactions = chemistry.Reactions;
        Formula dust = reactions.Parse(chemistry.Items[DustItem].Formula);
        // First throws if the dust formula has no metal part.
        var (metal, count) = dust.Parts.First(p => Bonding.IsMetal(p.Element));
        _settles = metal.Symbol;
        _traps = chemistry.Items[TrapItem].Formula;
        (_dustName, _trapName) = (chemistry.Items[DustItem].Name, chemistry.Items[TrapItem].Name);
        // Dust mass per kilogram of metal: molar mass 100 with two metal atoms of mass 40 gives
        // 1.25.
        _dustPerKg = dust.MolarMass / (count * metal.Mass);

        Absorbing = reactions.Absorption();
        // Depends on Absorption listing the sour fume first, the water third and the acid as the
        // first product.
        var (sour, water, product) = (Absorbing.Reactants[0].Formula, Absorbing.Reactants[2].Formula, Absorbing.Products[0].Formula);
        _acidPerKg = product.MolarMass / sour.MolarMass;
        _waterPerKg = water.MolarMass / sour.MolarMass;
        // The sign flip makes released heat positive, and ×1000 turns per gram into per kilogram.
        _heatKjPerKg = -Absorbing.EnthalpyKj * 1000d / sour.MolarMass;
    }

    public Reaction Absorbing { get; }

    public double AmbientC => _ambientC;

    public double WaterKg { get; private set; }
    public double AcidKg { get; private set; }
    public double LiquidKg => WaterKg + AcidKg;

    /// <summary>
    /// An empty tank reads as no acid rather than dividing by zero.
    /// </summary>
    public double AcidShare => LiquidKg > 0d ? AcidKg / LiquidKg : 0d;

    /// <summary>The weight the liquor has gained from the sour fume since it was last emptied.</summary>
    public double GainedKg { get; private set; }

    public double TemperatureC { get; private set; }

    /// <summary>What the box has caught.</summary>
    public double DustKg { get; private set; }

    /// <summary>What the trap has gathered.</summary>
    public double TrapKg { get; private set; }

    public string Feel
    {
        get
        {
            if (LiquidKg < DryBelowKg)
            {
                return "dry"; // the tank is bone dry rather than holding a few drops of pipe mix
            }

            var heat = TemperatureC >= TrapBelowC ? "hot" : TemperatureC >= TrapHoldsKg ? "warm" : "cool";
            // Smelled at the dip: the stronger the acid, the sourer the smell.
            return AcidShare >= 0.25 ? $"{heat}, and smells sharply sour"
                : AcidShare >= 0.02 ? $"{heat}, faintly sour"
                : heat;
        }
    }

    /// <summary>
    /// The fume weighted by what it can be judged by: an element counts five times as much as a
    /// compound (survey III N1).
    /// </summary>
    public static double Weighted(IReadOnlyDictionary<string, double> fumes) =>
        fumes.Sum(f => (double.IsFinite(f.Value) ? double.Max(0d, f.Value) : 0d) * (IsElement(f.Key) ? 5d : 1d));

    /// <summary>An elemental fume capitalises its symbol; a compound always scripts its numbers.</summary>
    private static bool IsElement(string formula) =>
        formula.Length > 0 && char.IsAsciiLetterUpper(formula[0]) && formula.Skip(1).All(char.IsAsciiLetterLower);

    /// <summary>The exhaust passing the tank, for the length of the step.</summary>
    public void Step(double seconds, double furnaceC)
    {
        // A zero, negative or non-finite step leaves the state untouched.
        if (seconds <= 0d || !double.IsFinite(seconds))
        {
            return;
        }

        // A cold or non-finite furnace counts as ambient, so the balance never falls below
        // ambient.
        var exhaust = double.IsFinite(furnaceC) ? double.Max(furnaceC, _ambientC) : _ambientC;

        // The tank settles exponentially toward its balance with the exhaust.
        var warms = WarmsWattsPerKelvin + 760d;
        // Ambient 20 and exhaust 1020 give 20 + 0.05 × 1000 = 70.
        var balance = _ambientC + WarmsShare * (exhaust - _ambientC);
        var rate = warms / 1000d / KjPerKelvin;
        // Exact decay, so even a very long step lands on the balance without overshooting it.
        TemperatureC = balance + (TemperatureC - balance) * double.Exp(-rate * seconds);

        // Drying uses the temperature after this step's settling.
        if (TemperatureC > DriesAboveC)
        {
            WaterKg = double.Max(0d, WaterKg - DriesKgPerSecond * seconds);
        }
    }

    /// <summary>Takes what the tank, the box and the trap can from the fume; returns what passes on.</summary>
    public IReadOnlyDictionary<string, double> Catch(IReadOnlyDictionary<string, double> fumes)
    {
        var passed = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (fume, kg) in fumes)
        {
            // The negated test also drops NaN.
            if (!(kg > 0d) || !double.IsFinite(kg))
            {
                continue;
            }

            // The sour fume is tested first, so a matching metal or trap name still goes to
            // Absorb.
            double caught = fume == SourFume ? Absorb(kg)
                : fume == _settles ? Settle(kg)
                : fume == _traps ? Trap(kg)
                : 0d;
            if (caught > 0d)
            {
                _caught[fume] = _caught.GetValueOrDefault(fume) + caught;
            }

            // A fume that is fully caught is left out, so absence means nothing passed.
            if (kg - caught > 0d)
            {
                passed[fume] = kg - caught;
            }
        }

        return passed;
    }

    /// <summary>What a fume becomes when the flue catches it, or null if it passes untouched.</summary>
    public (string Item, string Verb, string Line)? CaughtAs(string fume)
    {
        if (fume == SourFume)
        {
            return ("", "turned the condenser water sour", "The condenser water turned sour.");
        }

        if (fume == _settles)
        {
            return (DustItem, "settled as", $"{_dustName} settles in the box.");
        }

        if (fume == _traps)
        {
            return (TrapItem, "gathered as", $"{_trapName} gathers in the cold trap.");
        }

        return null;
    }

    /// <summary>What has been caught since the last call, by fume.</summary>
    public IReadOnlyDictionary<string, double> TakeCaught()
    {
        // Copied before clearing so the caller's result is not emptied with it.
        var caught = new Dictionary<string, double>(_caught, StringComparer.Ordinal);
        _caught.Clear();
        return caught;
    }

    public double TopUp(double kg)
    {
        // Counts water only, not acid, against TankKg; returns what was actually added.
        double filled = double.IsFinite(kg) ? double.Clamp(kg, 0d, double.Max(0d, TankKg - WaterKg)) : 0d;
        if (filled <= 0d)
        {
            return filled;
        }

        // The fresh water comes in at the ambient temperature and mixes with the tank's heat.
        var total = KjPerKelvin;
        WaterKg += filled;
        TemperatureC = (TemperatureC * total + _ambientC * LiquidKjPerKgKelvin * filled) / KjPerKelvin;
        return filled;
    }

    /// <summary>Out of the tank, for the store to keep the item the liquors are known by.</summary>
    public (double Fumes, double AcidKg) DrawOff(double kg)
    {
        if (!(kg > 0d) || !double.IsFinite(kg) || LiquidKg <= 0d)
        {
            return (0d, 0d);
        }

        // Capped at 1, so asking for more drains all; water, acid and gain leave in proportion,
        // leaving AcidShare unchanged.
        var share = double.Min(1d, kg / LiquidKg);
        var (liquor, acid) = (WaterKg * share, AcidKg * share);
        WaterKg -= liquor;
        AcidKg -= acid;
        GainedKg -= GainedKg * share;

        // What is left is only rounding, not a liquor.
        if (LiquidKg <= 1e-9)
        {
            (WaterKg, AcidKg, GainedKg) = (0d, 0d, 0d);
        }

        return (liquor + acid, acid);
    }

    public double TakeDust(double kg)
    {
        var taken = double.IsFinite(kg) ? double.Clamp(kg, 0d, DustKg) : 0d;
        DustKg -= taken;
        return taken;
    }

    public double TakeTrap(double kg)
    {
        var taken = double.IsFinite(kg) ? double.Clamp(kg, 0d, TrapKg) : 0d;
        TrapKg -= taken;
        return taken;
    }

    public void Restore(double waterKg, double acidKg, double gainedKg, double temperatureC, double dustKg, double trapKg)
    {
        WaterKg = Within(waterKg, TankKg);
        AcidKg = Within(acidKg, double.MaxValue);
        // AcidKg must be set first, because the gain is capped by it.
        GainedKg = Within(gainedKg, AcidKg);
        TemperatureC = double.IsFinite(temperatureC)
            ? double.Clamp(temperatureC, _ambientC, 100d)
            : _ambientC;
        DustKg = Within(dustKg, BoxHoldsKg);
        TrapKg = Within(trapKg, TrapHoldsKg);
    }

    // The tank and its walls, with the liquor in it.
    private double KjPerKelvin => TankKjPerKelvin + LiquidKjPerKgKelvin * LiquidKg;

    /// <summary>The liquor takes the sour fume while it is not dry, less once it is strong.</summary>
    private double Absorb(double kg)
    {
        if (LiquidKg < DryBelowKg)
        {
            return 0d;
        }

        // Cannot spend more water than the tank holds.
        double acid = double.Min(kg * (AcidShare < StrongShare ? Catches : StrongCatches),
            WaterKg / _waterPerKg);

        WaterKg -= acid * _waterPerKg;
        AcidKg += acid * _acidPerKg;
        // The net weight: acid made less water spent.
        GainedKg += acid * (_acidPerKg - _waterPerKg);
        // Uses the heat capacity after the water has turned to acid.
        TemperatureC += acid * _heatKjPerKg / KjPerKelvin;
        return acid;
    }

    private double Settle(double kg)
    {
        // The box's room is converted to metal: 19 kg held at 1.25 leaves room for 0.8 kg. Returns
        // metal, which Catch subtracts from the fume.
        double dust = double.Min(kg * MetalCatches, double.Max(0d, BoxHoldsKg - DustKg) / _dustPerKg);
        DustKg += dust * _dustPerKg;
        return dust;
    }

    private double Trap(double kg)
    {
        if (LiquidKg < TrapNeedsKg || TemperatureC >= TrapBelowC)
        {
            return 0d;
        }

        // The trap is counted in the fume's own kilograms, with no conversion.
        double powder = double.Min(kg * MetalCatches, double.Max(0d, TrapHoldsKg - TrapKg));
        TrapKg += powder;
        return powder;
    }

    internal static double Within(double kg, double most) => double.IsFinite(kg) ? double.Clamp(kg, 0d, most) : 0d;
}
