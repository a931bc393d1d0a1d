using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// What is in a reaction vessel right now.
///
/// <para>Masses are kilograms throughout:</para>
/// <list type="bullet">
/// <item><c>WaterKg</c> is the solvent behind the dissolved figures.</item>
/// <item><c>Dissolved</c> is chemical → kg, the bath's amount of it.</item>
/// <item><c>Solids</c> is undissolved powder by the same key; <c>Lumps</c> is
/// clumped goods.</item>
/// <item><c>Sources</c> starts empty.</item>
/// </list>
/// </summary>
public sealed record VesselLoad(
    double WaterKg,
    IReadOnlyDictionary<string, double> Dissolved,
    IReadOnlyDictionary<string, double> Solids,
    IReadOnlyDictionary<string, ItemStack> Lumps,
    double TemperatureC)
{
    public IReadOnlyDictionary<string, string> Sources { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Water plus every dissolved amount: 10 kg of water holding 0.5 kg dissolved weighs 10.5 kg.
    /// </summary>
    public double LiquidKg => WaterKg + Dissolved.Values.Sum();
    /// <summary>
    /// Loose powder and lumps count together, and neither is part of LiquidKg.
    /// </summary>
    public double SolidKg => Solids.Values.Sum() + Lumps.Values.Sum(l => l.MassKg);
    /// <summary>
    /// The whole contents: 10.5 kg of liquid with 2 kg of solids gives 12.5 kg.
    /// </summary>
    public double Kg => LiquidKg + SolidKg;
}

/// <summary>
/// What heating made of a bath: what dissolved, settled and crystallised, the
/// gases that came away, the water boiled off, and the reactions that ran.
/// </summary>
public sealed record VesselChanges(
    IReadOnlyDictionary<string, double> Dissolved,
    IReadOnlyDictionary<string, double> Settled,
    IReadOnlyDictionary<string, double> Crystallised,
    IReadOnlyDictionary<string, double> Gases,
    double BoiledKg,
    IReadOnlyList<Chemistry.Reaction> Reacted);
