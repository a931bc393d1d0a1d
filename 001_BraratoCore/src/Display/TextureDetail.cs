namespace Brarato.Core.Display;

/// <summary>How much texture detail a graphics level gets.</summary>
public readonly record struct TextureDetailSettings(
    bool Photographs,
    int PhotoSize,
    bool CloseUp,
    bool SkipFaintPlanes,
    bool Relief,
    int CodeSize,
    int Anisotropy);

/// <summary>
/// For gives null for any level but Low, Medium and High; among those only PhotoSize, Relief and
/// CodeSize change, and Anisotropy is 16 throughout.
/// </summary>
public static class TextureDetail
{
    /// <summary>Where close-up detail starts fading, and where it is gone.</summary>
    public const float CloseUpFrom = 4f, CloseUpTo = 12f;
    /// <summary>Below this a plane counts as faint.</summary>
    public const float FaintPlane = 0.02f;
    public const int MainAnisotropy = 4;

    /// <summary>The detail settings of a level, or none.</summary>
    public static TextureDetailSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new(Photographs: true, PhotoSize: 512, CloseUp: true, SkipFaintPlanes: true,
            Relief: false, CodeSize: 256, Anisotropy: 16),
        GraphicsLevel.Medium => new(Photographs: true, PhotoSize: 1024, CloseUp: true, SkipFaintPlanes: true,
            Relief: true, CodeSize: 256, Anisotropy: 16),
        GraphicsLevel.High => new(Photographs: true, PhotoSize: 1024, CloseUp: true, SkipFaintPlanes: true,
            Relief: true, CodeSize: 512, Anisotropy: 16),
        _ => null
    };
}
