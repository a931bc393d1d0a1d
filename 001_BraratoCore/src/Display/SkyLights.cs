namespace Brarato.Core.Display;

/// <summary>
/// What the skies give one place as the brightness of each light, each a number between 0 and 1.
/// </summary>
public static class SkyLights
{
    /// <summary>How little the sky gives of anything under cover: the sky light level as a share of the full level, raised to 2.2.</summary>
    public static float UnderCover(int skyLight) => MathF.Pow(Math.Clamp(skyLight, 0, 12) / 12f, 2.2f);
}
