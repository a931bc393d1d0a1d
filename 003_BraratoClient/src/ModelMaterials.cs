using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The shared look of the settlement models: one material per surface, shared by every model so
/// that faces using the same material can be batched together.
/// <para>
///   Wood, stone and plank surfaces are single-channel tiling patterns (<see cref="FineTextures"/>),
///   baked once and cached here as ImageTextures; triplanar mapping runs them along whatever axis a
///   mesh happens to face. Pattern albedos are tinted around white, since Godot multiplies the
///   texture by the albedo colour. Metals, glass and cloth stay flat colours.
/// </para>
/// </summary>
internal static class ModelMaterials
{
    /// <summary>
    /// 256 holds whole 32 px plank and course rows and 64 px head joints (8 rows, 4 joints a row),
    /// so seams and the alternating stagger carry on across the wrap and the pattern tiles.
    /// </summary>
    private const int Size = 256;
    private const float PatternMetres = 1f;

    /// <summary>
    /// These caches must keep no initializer, or stay above the materials: static initializers run
    /// in textual order, and a later one would reset a texture already baked.
    /// </summary>
    private static ImageTexture _grainAcross;
    private static ImageTexture _grainUp;
    private static ImageTexture _planks;
    private static ImageTexture _coursed;
    private static ImageTexture _speckle;

    /// <summary>
    /// Patterns are baked on first use and shared, so Wood, TarredTimber and Wicker draw one
    /// across-grain texture and differ only in tint and roughness.
    /// </summary>
    public static readonly StandardMaterial3D Wood = Patterned("#8A6440", Grain(across: true), 0.75f);
    public static readonly StandardMaterial3D UprightWood = Patterned("#8A6440", Grain(across: false), 0.75f);
    public static readonly StandardMaterial3D DarkWood = Patterned("#4E3823", Grain(across: true), 0.8f);
    public static readonly StandardMaterial3D Planks = Patterned("#9A7A50", PlankSeams(), 0.85f);
    public static readonly StandardMaterial3D Bark = Patterned("#3E3226", Grain(across: false), 1f);
    public static readonly StandardMaterial3D TarredTimber = Patterned("#42301F", Grain(across: true), 0.6f);
    public static readonly StandardMaterial3D UprightTarredTimber = Patterned("#42301F", Grain(across: false), 0.6f);
    public static readonly StandardMaterial3D EndGrain = Plain("#B89466", 0.9f);
    public static readonly StandardMaterial3D Stone = Patterned("#8F8A82", Coursed(), 0.95f);
    public static readonly StandardMaterial3D SootyStone = Patterned("#4A3E36", Coursed(), 1f);
    public static readonly StandardMaterial3D PaleSlab = Patterned("#B8B2A6", Speckle(), 0.8f);
    public static readonly StandardMaterial3D RoughStone = Patterned("#6F6A62", Speckle(), 0.95f);
    public static readonly StandardMaterial3D Pebble = Plain("#7E7A72", 0.9f);
    public static readonly StandardMaterial3D DarkGrit = Plain("#3A332D", 1f);
    public static readonly StandardMaterial3D Soot = Plain("#120D0B", 1f);
    public static readonly StandardMaterial3D DarkIron = Metal("#3B3D42", 0.6f, 0.55f);
    public static readonly StandardMaterial3D GreyMetal = Metal("#6E7277", 0.7f, 0.4f);
    public static readonly StandardMaterial3D BrightMetal = Metal("#A4A8AD", 0.8f, 0.22f);
    public static readonly StandardMaterial3D YellowMetal = Metal("#C9A04A", 0.85f, 0.3f);
    public static readonly StandardMaterial3D ReddishMetal = Metal("#B5653A", 0.85f, 0.4f);
    public static readonly StandardMaterial3D Leather = Plain("#5E4A36", 0.9f);
    public static readonly StandardMaterial3D Glass = Clear("#CFE6EE", 0.35f);
    public static readonly StandardMaterial3D Cloth = Plain("#D8CBB0", 1f);
    public static readonly StandardMaterial3D Burlap = Plain("#9C8458", 1f);
    public static readonly StandardMaterial3D Cord = Plain("#B8A27A", 1f);
    public static readonly StandardMaterial3D Clay = Plain("#9A5638", 0.9f);
    public static readonly StandardMaterial3D Chips = Plain("#CDC6B8", 1f);
    public static readonly StandardMaterial3D Ore = Plain("#6A5E50", 1f);
    public static readonly StandardMaterial3D Frost = Plain("#E4EEF2", 0.7f);
    public static readonly StandardMaterial3D GaugeFace = Plain("#EDE6D2", 0.6f);
    public static readonly StandardMaterial3D Water = Clear("#3E6670", 0.6f);
    public static readonly StandardMaterial3D Amber = Clear("#C8862A", 0.8f);
    public static readonly StandardMaterial3D BlueGreen = Clear("#7FC8B8", 0.7f);

    /// <summary>Metal drawn from both sides.</summary>
    public static readonly StandardMaterial3D GreyMetalSheet = Sheet(Metal("#6E7277", 0.7f, 0.45f));
    public static readonly StandardMaterial3D DarkIronSheet = Sheet(Metal("#3B3D42", 0.6f, 0.55f));

    public static readonly StandardMaterial3D Cork = Plain("#A0784C", 1f);

    /// <summary>
    /// Coal beds: cold coal is a flat dark colour; the lit pair glow, brighter at night through
    /// <see cref="SetNightGlow"/>.
    /// </summary>
    public static readonly StandardMaterial3D CoalsCold = Plain("#2A1A14", 1f);
    public static readonly StandardMaterial3D CoalsLit = Glowing("#FF7A2A");
    public static readonly StandardMaterial3D CoalsDim = Glowing("#C8401A");

    /// <summary>A glossy blue enamel with a faint emission that rises at night through
    /// <see cref="SetNightGlow"/>.</summary>
    public static readonly StandardMaterial3D BlueEnamel = Enamel("#2F6FDB");

    public static readonly StandardMaterial3D DarkPlinth = Patterned("#4A4F5C", Coursed(), 0.9f);
    public static readonly StandardMaterial3D SlotGlow = Glowing("#FFD98A");

    public static readonly StandardMaterial3D SphereGlow = Glowing("#FFE3A0");
    public static readonly StandardMaterial3D CapGlow = Glowing("#B8E0B0");

    public static readonly StandardMaterial3D Valance = Sheet(Plain("#E6DCC4", 1f));

    public static readonly StandardMaterial3D Wicker = Patterned("#A88452", Grain(across: true), 0.95f);

    public static readonly StandardMaterial3D Berries = Plain("#6E2230", 0.45f);

    public static readonly StandardMaterial3D RedCloth = Plain("#9C2F2A", 1f);
    public static readonly StandardMaterial3D SaffronCloth = Plain("#D9A23A", 1f);
    public static readonly StandardMaterial3D TealCloth = Plain("#2E8C86", 1f);
    public static readonly StandardMaterial3D PlumCloth = Plain("#6E3A66", 1f);

    /// <summary>Brightens the shared emitters as the night glow rises.</summary>
    public static void SetNightGlow(float glow)
    {
        // Linear in glow and unclamped: at 0 CoalsLit sits at 1.2, at 1 it reaches 3.4. Every
        // model using these shared materials changes at once. Until the first call the emitters
        // keep their build-time energy (2 for Glowing, 0.1 for enamel).
        CoalsLit.EmissionEnergyMultiplier = 1.2f + 2.2f * glow;
        CoalsDim.EmissionEnergyMultiplier = 0.5f + 1.1f * glow;

        SlotGlow.EmissionEnergyMultiplier = 0.7f + 2.6f * glow;

        SphereGlow.EmissionEnergyMultiplier = 1.2f + 3.4f * glow;
        CapGlow.EmissionEnergyMultiplier = 0.2f + 1.4f * glow;
        BlueEnamel.EmissionEnergyMultiplier = 0.04f + 0.3f * glow;
    }

    private static StandardMaterial3D Enamel(string colour)
    {
        var m = Patterned(colour, Speckle(), 0.35f);
        m.ClearcoatEnabled = true;
        m.Clearcoat = 0.6f;
        m.ClearcoatRoughness = 0.2f;
        m.EmissionEnabled = true;
        m.Emission = new Color(colour); // self tint, like Glowing
        m.EmissionEnergyMultiplier = 0.1f;
        return m;
    }
    private static StandardMaterial3D Plain(string colour, float roughness)
    {
        var m = new StandardMaterial3D { AlbedoColor = new Color(colour), Roughness = roughness };
        return m;
    }
    private static StandardMaterial3D Metal(string colour, float metallic, float roughness)
    {
        var m = new StandardMaterial3D
        {
            AlbedoColor = new Color(colour), Metallic = metallic, Roughness = roughness,
            MetallicSpecular = 0.6f, // mild sky reflection, not a mirror
        };
        return m;
    }
    /// <summary>
    /// Alpha transparency is what lets the albedo's alpha take effect; without it these surfaces
    /// draw opaque.
    /// </summary>
    private static StandardMaterial3D Clear(string colour, float alpha)
    {
        var m = new StandardMaterial3D
        {
            AlbedoColor = new Color(colour) { A = alpha },
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.05f,
            MetallicSpecular = 0.8f,
        };
        return m;
    }
    private static StandardMaterial3D Glowing(string colour)
    {
        var m = new StandardMaterial3D
        {
            AlbedoColor = new Color(colour),
            EmissionEnabled = true,
            Emission = new Color(colour),
            EmissionEnergyMultiplier = 2f,
            Roughness = 1f,
        };
        return m;
    }

    /// <summary>
    /// Mutates the material it is given, so pass a fresh one; handing it a shared field such as
    /// GreyMetal would make that two-sided on every model.
    /// </summary>
    private static StandardMaterial3D Sheet(StandardMaterial3D material)
    {
        material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        return material;
    }

    /// <summary>
    /// A tiling pattern as the whole albedo, tinted by the albedo colour. Triplanar, so the pattern
    /// runs along whatever axis a mesh's faces turn.
    /// </summary>
    private static StandardMaterial3D Patterned(string colour, ImageTexture pattern,
        float roughness)
    {
        // Uv1Scale is 1/PatternMetres, so at 1 the pattern repeats once per unit; at 2 the scale
        // halves and the pattern stretches twice as large. The mipmap filter relies on the levels
        // generated in Pattern.
        var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(colour), // the tint multiplies the canvas above
            AlbedoTexture = pattern,
            Uv1Triplanar = true,
            Uv1Scale = Vector3.One / PatternMetres,
            Roughness = roughness,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
        };
        return material;
    }

    /// <summary>Planks 32 px wide: a dark two-pixel seam between them, a tone per plank and fine
    /// grain.</summary>
    private static ImageTexture PlankSeams() => _planks ??= Pattern((x, y) =>
    {
        int band = y / 32;
        bool seam = y % 32 < 2;
        float grain = Noise.Fbm(x, y, 4, 64, 511, 2);
        // One hash per 32 px band, so every pixel of a plank shares the same tone offset.
        float chevron = (Noise.Hash(band, 0, 513) - 0.5f) * 0.14f;
        return seam ? 0.42f : 0.84f + chevron + (grain - 0.5f) * 0.22f;
    });

    /// <summary>Building courses: mortar lines three px thick every 32 px, head joints every 64 px,
    /// staggered in alternate rows; each block gets its own tone plus a soft mottle.</summary>
    private static ImageTexture Coursed() => _coursed ??= Pattern((x, y) =>
    {
        int row = y / 32;
        // Odd rows shift by half a block: row 0 has joints at x 0–2 and 64–66, row 1 at 32–34 and
        // 96–98.
        int stagger = row % 2 == 0 ? 0 : 32;
        bool mortar = y % 32 < 3 || (x + stagger) % 64 < 3;
        // Keyed on block index and row, so a whole block shares one tone while the mottle varies
        // within it.
        float grit = 0.8f + (Noise.Hash((x + stagger) / 64, row, 521) - 0.5f) * 0.22f
            + (Noise.Fbm(x, y, 32, 32, 523, 3) - 0.5f) * 0.2f;
        return mortar ? 0.5f : grit;
    });

    /// <summary>A soft mottle with sparse darker grit.</summary>
    private static ImageTexture Speckle() => _speckle ??= Pattern((x, y) =>
    {
        float earth = (Noise.Fbm(x, y, 16, 16, 531, 3) - 0.5f) * 0.12f;
        float grit = Noise.Hash(x, y, 533) < 0.03f ? -0.12f : 0f;
        return 0.88f + earth + grit;
    });

    /// <summary>Woodgrain across the board or up it: fine fibres, broad knot swings and sparse
    /// knot cores.</summary>
    private static ImageTexture Grain(bool across)
    {
        // Across and up are separate textures, so the ref picks which cache to fill.
        ref ImageTexture cached = ref across ? ref _grainAcross : ref _grainUp;
        return cached ??= Pattern((x, y) =>
        {
            // Swapping the axes turns the same noise through 90 degrees.
            int along = across ? x : y, count = across ? y : x;
            float fibre = Noise.Fbm(along, count, 3, 48, 501, 3);
            float knots = Noise.Fbm(along, count, 8, 160, 503, 2);
            float knotCore = Noise.Cells(along, count, 5, 505).Item1;
            return 0.82f + (fibre - 0.5f) * 0.28f + (knots - 0.5f) * 0.14f
                - (knotCore < 0.07f ? 0.2f : 0f);
        });
    }

    /// <summary>Bakes a tiling single-channel pattern into a mipmapped texture; rows are computed
    /// across cores.</summary>
    /// <summary>The texture noise the patterns draw on, at the patterns' size.</summary>
    private static class Noise
    {
        public static float Hash(int x, int y, uint salt) => Brarato.Core.Display.Textures.TextureNoise.Hash(x, y, salt);

        public static float Fbm(int x, int y, int periodX, int periodY, uint salt, int octaves) =>
            Brarato.Core.Display.Textures.TextureNoise.Fbm(x, y, periodX, periodY, salt, octaves, Size);

        public static (float Cell, float Edge, float Jitter) Cells(int x, int y, int period, uint salt) =>
            Brarato.Core.Display.Textures.TextureNoise.Cells(x, y, period, salt, Size);
    }

    private static ImageTexture Pattern(Func<int, int, float> brightness)
    {
        var pixels = new byte[Size * Size * 3];
        // Each row writes only its own slice of pixels, so rows need no locking; the brightness
        // delegate must be safe to call from several threads at once.
        Parallel.For(0, Size, py =>
        {
            for (int px = 0; px < Size; px++)
            {
                // Clamped because tint offsets and noise can overshoot: 1.02 would give 260 and
                // clamps to 255. The cast truncates, so 0.5 gives 127.
                byte v = (byte)Math.Clamp(brightness(px, py) * 255f, 0f, 255f);
                // Three bytes per pixel, row after row: pixel (3, 2) starts at (2 × 256 + 3) × 3 =
                // 1545.
                int i = (py * Size + px) * 3;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            }
        });
        // Rgb8 without mipmaps expects exactly 256 × 256 × 3 = 196,608 bytes.
        var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgb8, pixels);
        // The anisotropic mipmap filter set in Patterned needs these levels.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
