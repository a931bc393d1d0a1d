/*
 * Binds a texture size to the static TextureNoise functions, so callers pass it once; each method
 * forwards its arguments unchanged plus Size, except Hash, which works on raw coordinates.
 */
namespace Brarato.Core.Display.Textures;

public readonly record struct SizedNoise(int Size)
{
    public float Hash(int x, int y, uint salt) => TextureNoise.Hash(x, y, salt);
    /// <summary>
    /// Coordinates 0 to Size span exactly periodX by periodY lattice cells, so the result tiles.
    /// </summary>
    public float Value(int x, int y, int periodX, int periodY, uint salt) => TextureNoise.Value(x, y, periodX, periodY, salt, Size);
    public float Fbm(int x, int y, int periodX, int periodY, uint salt, int octaves) => TextureNoise.Fbm(x, y, periodX, periodY, salt, octaves, Size);
    public (float Cell, float Edge, float Jitter) Cells(int x, int y, int period, uint salt) => TextureNoise.Cells(x, y, period, salt, Size);
    public (float Light, float Edge) Facets(int x, int y, int period, uint salt) => TextureNoise.Facets(x, y, period, salt, Size);
    public (float Mask, float Tint, float Taper) Strokes(int x, int y, int period, uint salt, float length, float width) => TextureNoise.Strokes(x, y, period, salt, length, width, Size);
}
