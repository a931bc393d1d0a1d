namespace Brarato.Core.Display;

/// <summary>
/// A tree picture one build placed: where the trunk stands, where the ground
/// under its foot is, which variant to draw it with and how tall it reads,
/// the clump length baked into the picture, the turn it is pictured at, the
/// <see cref="FarForest.Rank">crown rank</see> the canopy sorts it by, and
/// the shade it falls in.
/// </summary>
public readonly record struct FarTreePicture(
    float X, float Z, float FootMetres, int Variant, float HeightMetres,
    float Clump, float Yaw, float Rank, float Shade);
