namespace Brarato.Core.Display.Textures;

/// <summary>
///     One pixel in a procedural texture: linear colour, and the height a displacement mapper or
///     shader can read to emboss it.
/// </summary>
public readonly record struct Texel(
    float R,
    float G,
    float B,
    float Height,
    float Shine) {
    /// <summary>
    /// Sets R, G and B to the same value; shine defaults to 0.
    /// </summary>
    public static Texel Grey(float value, float height, float shine = 0f) =>
        new(value, value, value, height, shine);
}
