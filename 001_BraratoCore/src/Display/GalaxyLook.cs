using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// The density and colour recipe behind the galaxy in the night sky.
/// </summary>
/// <remarks>
/// <para>
/// One thin slab of arms and a flattened heart, wrapped in a broad soft skirt
/// so the slab is never the whole picture. The cloud is noise in the disk
/// plane: dark lanes, bright knots and grain. The arms are one pale colour
/// (<see cref="ArmColour"/>) except where the tint noise leaves the plain
/// band and warms them toward <see cref="VioletTint"/> or
/// <see cref="TealTint"/>; the heart blends to <see cref="HeartColour"/>.
/// </para>
/// <para>
/// The galaxy fades out toward daylight (<see cref="GoneByDaylight"/>), is
/// washed by the Moon (<see cref="MoonWashes"/>) and grayed by sour air
/// (<see cref="SourLeaves"/>).
/// </para>
/// </remarks>
public static class GalaxyLook
{
    /// <summary>The arms' width - degrees.</summary>
    public const float Width = 7f;

    /// <summary>The heart's greatest width - degrees.</summary>
    public const float HeartWidth = 11f;

    /// <summary>The skirt's greatest width - degrees.</summary>
    public const float SkirtWidth = 25f;

    /// <summary>The skirt's brightness beside the heart's - so the heart, not
    /// the clouds beside it, is what reads as the galaxy's centre.</summary>
    public const float SkirtShare = 0.15F;

    /// <summary>The heart's length along the plane, in arm widths.</summary>
    public const float HeartLength = 22f;

    /// <summary>The heart's height along the pole, in arm widths.</summary>
    public const float HeartHeight = 13f;

    /// <summary>What the heart is worth against the cloud's 1.0.</summary>
    public const float HeartBrightness = 2.5f;

    /// <summary>The galaxy's far share.</summary>
    public const float FarShare = 0.55F;

    /// <summary>How far from the heart, in degrees, the heart's share
    /// holds.</summary>
    public const float NearHeartDegrees = 60f;

    /// <summary>Cloud cell size in the disk plane - arcminutes.</summary>
    public const float CloudScale = 5f;

    /// <summary>Cloud modulation depth about its mean - a fraction of the arms'
    /// own brightness.</summary>
    public const float CloudDepth = 0.45F;

    /// <summary>How many degrees the dark rift sits from the disk's
    /// midline.</summary>
    public const float RiftDegrees = 2f;

    /// <summary>How far the rift wanders either side of its line.</summary>
    public const float RiftWander = 2.5f;

    /// <summary>How much the rift's reach varies along its line.</summary>
    public const float RiftNoise = 3f;

    /// <summary>How dark the rift gets - <c>1.0</c> would be black.</summary>
    public const float RiftDepth = 0.75F;

    /// <summary>Degrees of arc the rift extends.</summary>
    public const float RiftLength = 110f;

    /// <summary>Knot cell size along the plane - arcminutes.</summary>
    public const float KnotScale = 4f;

    /// <summary>Knot modulation depth about its mean - a fraction of the arms' own
    /// brightness.</summary>
    public const float KnotDepth = 0.45F;

    /// <summary>Where the knots open.</summary>
    public const float KnotsFrom = 0.5F;

    /// <summary>Where the knots are full.</summary>
    public const float KnotsTo = 0.85F;

    /// <summary>Grain cell size along the plane.</summary>
    public const float GrainScale = 15f;

    /// <summary>The grain's modulation depth about its mean.</summary>
    public const float GrainDepth = 0.25F;

    /// <summary>The galaxy's overall brightness against the sky's 1.0.</summary>
    public const float Brightness = 0.02F;

    /// <summary>The share of the galaxy's light a full Moon takes away.</summary>
    public const float MoonWashes = 0.55f;

    /// <summary>The share of the galaxy's light left in fully sour air.</summary>
    public const float SourLeaves = 0.2f;

    /// <summary>The daylight at which the galaxy is gone: its light fades
    /// across this much of the daylight.</summary>
    public const float GoneByDaylight = 0.05f;

    /// <summary>Side of the cloud noise grid.</summary>
    public const int NoiseSize = 64;

    /// <summary>The noise's own seed.</summary>
    public const int NoiseSeed = 1104;

    /// <summary>How much of the tints the arms take at most.</summary>
    public const float TintShare = 0.6F;

    /// <summary>The tint clouds' frequency.</summary>
    public const float TintScale = 1.5F;

    /// <summary>Where the plain between the tints begins, in tint noise.</summary>
    public const float PlainFrom = 0.46f;

    /// <summary>Where the plain between the tints ends, in tint noise.</summary>
    public const float PlainTo = 0.54f;

    /// <summary>How far past the plain, in tint noise, a tint grows to
    /// full.</summary>
    public const float TintEdge = 0.1f;

    /// <summary>Where the cloud noise starts to carry the tint.</summary>
    public const float TintCloudsFrom = 0.7f;

    /// <summary>Where the cloud noise carries the tint in full.</summary>
    public const float TintCloudsTo = 0.95f;

    /// <summary>The tint's share far from the heart.</summary>
    public const float TintFarShare = 0.75F;

    public const float LeastChannel = 0.6f;

    public const float MostFromPlain = 0.3f;

    /// <summary>The galaxy's colour at one point: the arm colour pulled toward
    /// violet or teal by the tint noise where the clouds are thick, brought
    /// back to the arm colour's luminance, then blended toward the heart
    /// colour by <paramref name="heartShare"/>.</summary>
    public static Vector3 ColourAt(float tintNoise, float heartShare, float cloudFactor, float nearHeart,
        float coreShare = 1f, float share = TintShare)
    {
        // Violet is full at tint noise 0.36 and gone by 0.46. Teal starts at 0.54 and is full by
        // 0.64. Between 0.46 and 0.54 both are 0 and the arms keep their own colour.
        float violet = 1f - SmoothStep(PlainFrom - TintEdge, PlainFrom, tintNoise);
        float teal = SmoothStep(PlainTo, PlainTo + TintEdge, tintNoise);
        // With the default share, clouds at 0.95 or more, far from the heart and no heart share,
        // the weight is 0.6 × 1 × 0.75 = 0.45. The last factor fades the tint out where the heart
        // takes over.
        float weight = share * SmoothStep(TintCloudsFrom, TintCloudsTo, cloudFactor)
            * (TintFarShare + (1f - TintFarShare) * Math.Clamp(nearHeart, 0f, 1f))
            * Math.Clamp(coreShare, 0f, 1f)
            * (1f - Math.Clamp(heartShare, 0f, 1f));
        // The two ranges never overlap, so at most one of violet and teal is above 0 and Max picks
        // it. When both are 0 the pull is 0 whichever tint is chosen.
        Vector3 colour = Vector3.Lerp(ArmColour, violet > 0f ? VioletTint : TealTint, weight * Math.Max(violet, teal));
        // Rescaled to the arm colour's luminance so the tint shifts hue, not brightness, and
        // channels may pass 1. A 0.6 pull to violet gives (0.944, 0.686, 1.0), luminance 0.764
        // against 0.892, so it becomes about (1.10, 0.80, 1.17). Every colour here is positive, so
        // the divisor is never zero.
        colour *= Luminance(ArmColour) / Luminance(colour);
        // The heart blend comes after the luminance match, so the heart keeps its own brightness.
        return Vector3.Lerp(colour, HeartColour, Math.Clamp(heartShare, 0f, 1f));
    }

    /// <summary>The galaxy's brightness for this much daylight, Moon and sour
    /// air.</summary>
    public static float Strength(float daylight, float moonShare, float sour)
    {
        // This is 1 in full dark and 0 from daylight 0.05 up. Squared, half-way (0.025) leaves a
        // quarter.
        float night = Math.Clamp(1f - daylight / GoneByDaylight, 0f, 1f);
        // A full Moon leaves 0.45 and fully sour air leaves 0.2. In full dark both together give
        // 0.02 × 0.45 × 0.2 = 0.0018.
        return Brightness * night * night
            * (1f - MoonWashes * Math.Clamp(moonShare, 0f, 1f))
            * (1f - (1f - SourLeaves) * Math.Clamp(sour, 0f, 1f));
    }

    /// <summary>Rec. 709 luminance.</summary>
    public static float Luminance(Vector3 colour) =>
        0.2126f * colour.X + 0.7152f * colour.Y + 0.0722f * colour.Z;

    static float SmoothStep(float from, float to, float x)
    {
        // Expects from < to, and every call here passes distinct edges. Below from gives 0, above
        // to gives 1.
        float t = Math.Clamp((x - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>The arms' pale colour.</summary>
    public static readonly Vector3 ArmColour = new(0.86f, 0.89f, 1.0f);

    /// <summary>The heart's pale yellow.</summary>
    public static readonly Vector3 HeartColour = new(1.0f, 0.8f, 0.55f);

    /// <summary>The dust's warm tint.</summary>
    public static readonly Vector3 DustTint = new(1.0f, 0.8f, 0.62f);

    /// <summary>The violet the arms warm toward below the plain.</summary>
    public static readonly Vector3 VioletTint = new(1.0f, 0.55f, 1.0f);

    /// <summary>The teal the arms warm toward above the plain.</summary>
    public static readonly Vector3 TealTint = new(0.45f, 1.0f, 0.92f);
}
