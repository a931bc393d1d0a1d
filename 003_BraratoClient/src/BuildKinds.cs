namespace Brarato.Client;

/// <summary>What the build tool is doing: nothing beyond building normally, placing a blueprint, copying
/// what stands, or designing a new one.</summary>
public enum BuildMode
{
    None,
    Placing,
    Copying,
    Designing,
    Normal = None,
}

/// <summary>The shape tab's tools for an outline.</summary>
public enum ShapeMode
{
    Select,
    AddPoint,
    RemovePoint,
    RoundHole,
    SquareHole,
}

/// <summary>What the hands can do with the mechanism part aimed at.</summary>
public enum MechanismUse
{
    Look,
    Crank,
    Throw,
    Tail,
}
