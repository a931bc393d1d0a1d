namespace Brarato.Core.Players;

/// <summary>A creature's natural weapon: what it strikes with, the energy behind the strike,
/// the hardness and toughness of the striking surface, its reach and how long a swing takes</summary>
public sealed record NaturalWeapon
{
    /// <summary>
    /// Every member is required, so an initializer that leaves one out does not compile.
    /// </summary>
    public required string Strike                       { get; init; }
    /// <summary>
    /// Units follow the suffixes: joules, metres and seconds. Hardness and toughness carry no unit
    /// here.
    /// </summary>
    public required double EnergyJ                      { get; init; }
    public required double Hardness                     { get; init; }
    public required double Toughness                    { get; init; }
    public required double ReachM                       { get; init; }
    public required double SwingSeconds                 { get; init; }
}

/// <summary>What a creature's body is made of: the hardness, toughness and density of its hide</summary>
public sealed record Hide
{
    public required double Hardness                     { get; init; }
    public required double Toughness                    { get; init; }
    /// <summary>
    /// Kilograms per cubic metre, so density times volume gives mass: 1000 × 0.5 m³ = 500 kg.
    /// </summary>
    public required double DensityKgM3                  { get; init; }
}

/// <summary>One material a creature drops, with its weight in kilograms</summary>
public sealed record CreatureDrop
{
    public required string Item                         { get; init; }
    /// <summary>
    /// As records, two drops with the same Item and Kg compare equal and collapse to one in a set.
    /// </summary>
    public required double Kg                           { get; init; }
}

/// <summary>The bits of a human or a creature that are flavour: which glow tint, how many legs,
/// whether there is a crest, and the model and fur colours it is drawn with</summary>
public sealed record CreatureLook
{
    public required string Body                         { get; init; }
    /// <summary>
    /// Only Body is required. The other strings default to empty rather than null.
    /// </summary>
    public string Accent                                { get; init; } = "";
    public string Glow                                  { get; init; } = "";
    /// <summary>
    /// Four legs unless set otherwise.
    /// </summary>
    public int Legs                                     { get; init; } = 4;
    /// <summary>
    /// Unset lengths are 0 and unset flags false.
    /// </summary>
    public double Neck                                  { get; init; }
    public double Tail                                  { get; init; }
    public bool   Horns                                 { get; init; }
    public bool   Crest                                 { get; init; }
    public bool   Sac                                   { get; init; }
    public bool   Stilts                                { get; init; }
    public bool   Shell                                 { get; init; }
    public bool   Segments                              { get; init; }
    public bool   Stripes                               { get; init; }
    public bool   Humanoid                              { get; init; }
    public string Model                                 { get; init; } = "";
    public string FurRoot                               { get; init; } = "";
    public string FurTip                                { get; init; } = "";
    public string Spots                                 { get; init; } = "";
}
