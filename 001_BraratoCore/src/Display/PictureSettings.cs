namespace Brarato.Core.Display;

/// <summary>
/// Everything the picture dialog's shape changes. The <em>first</em> group is
/// the tiers; <see cref="Glow"/> is a mood over the picture rather than a turn
/// of a tier. <see cref="DrawMetres"/> is the view distance in metres.
/// </summary>
public sealed record PictureSettings(
    GraphicsLevel TextureDetail,
    GraphicsLevel TextureVariety,
    GraphicsLevel SurfaceShine,
    GraphicsLevel Water,
    GraphicsLevel GroundCover,
    GraphicsLevel Trees,
    GraphicsLevel BouncedLight,
    GraphicsLevel Clouds,
    GraphicsLevel SecondSunLight,
    GraphicsLevel Moonlight,
    GraphicsLevel LightShafts,
    GraphicsLevel Shadows,
    EdgeSmoothingLevel EdgeSmoothing,
    bool AmbientOcclusion,
    bool Glow,
    float RenderScale,
    int DrawMetres,
    GraphicsLevel FarLand = GraphicsLevel.Medium);
