namespace Brarato.Core.Display;

/// <summary>
/// Tree rules as a value: the distances out to which trees are drawn near, in full, with leaf
/// shadows, and as nature.
/// </summary>
public sealed record TreeSettings(
    float NearTo,
    float FullTo,
    float LeafShadowsTo,
    float NatureTo = 100f);

/// <summary>
/// Leaves must not be null, since Bare reads its length; only an empty string counts as bare.
/// </summary>
public sealed record TreeSpecies(
    string Trunk, string Leaves, TreeForm Form,
    int Reach2, int LowestLeaf, int HighestLeaf, int Bark)
{
    /// <summary>Leaving a species off a line means no leaves rather than trunk-coloured ones.</summary>
    public bool Bare => Leaves.Length == 0;
}
