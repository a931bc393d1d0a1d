using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Brarato.Core.Display;
using Brarato.Core.World;
using Godot;

namespace Brarato.Client;

// The trees of each far tile beyond the built chunks, drawn as cut-out pictures of their species. Each tile is one
// instanced mesh and each tree is three cards from the chunks' picture atlas. The trees are thinned to the level's
// density, fade over the last quarter of the reach, and give way wherever a chunk is drawn.
public sealed class FarForestView
{
    // The pictured trees' shader. A tree has three cards: two upright, and one flat at its crown's height. A tree is
    // hidden where its chunk is drawn or where it falls outside the level's density. With the Far land setting on, it
    // carries that setting's air and the mountains' shadows.
    private const string Shader = """
        shader_type spatial;
        render_mode diffuse_lambert_wrap, specular_schlick_ggx, cull_disabled;

        uniform sampler2D picture_colour : source_color, filter_linear_mipmap, repeat_disable;
        uniform sampler2D picture_normal : filter_linear_mipmap, repeat_disable;
        uniform bool ready = false;
        uniform float alpha_cut = 0.5;
        uniform float rows = 7.0;
        uniform sampler2D drawn : filter_nearest;
        uniform vec2 drawn_origin;

        // x: how far out they're drawn (metres), y: the share of them drawn, z: the share of the reach they shrink away over.
        uniform vec3 reach = vec3(1500.0, 1.0, 0.25);

        // Each species' canopy colour far off (as the eye sees it), which a tree a few pixels across leans to, so far trees
        // read as the forest's crowns rather than dark specks; and the Far land setting's air (far_air) from low.
        uniform vec3 canopy_colours[8];
        uniform bool far_air_on = false;
        varying float species_row;
        varying float foot_height;

        // With it, the mountains' shadows (FAR_RELIEF): how much of the sun reaches the tree's foot.
        varying float sun_reached;

        varying vec3 across_x;
        varying vec3 across_z;
        varying vec3 tint;
        varying float top_card;

        // HAZE
        // FAR_AIR
        // FAR_RELIEF

        void vertex() {
            vec3 origin = MODEL_MATRIX[3].xyz;
            ivec2 column = ivec2(floor(origin.xz / 16.0) - drawn_origin);
            bool chunks = all(greaterThanEqual(column, ivec2(0))) && all(lessThan(column, ivec2(32))) && texelFetch(drawn, column, 0).r > 0.5;
            float d = distance(origin.xz, CAMERA_POSITION_WORLD.xz);
            float keep = ready && !chunks && INSTANCE_CUSTOM.z < reach.y ? 1.0 - smoothstep(reach.x * (1.0 - reach.z), reach.x, d) : 0.0;
            int quad = int(UV2.x + 0.5);
            top_card = quad == 2 ? 1.0 + INSTANCE_CUSTOM.w : 0.0;
            if (quad == 2) {
                VERTEX.y = INSTANCE_CUSTOM.y;
            }

            VERTEX *= keep;

            // The atlas: a row for each pictured species, its reference trees across it, each its three views.
            float cell = INSTANCE_CUSTOM.x;
            float row = floor(cell / VARIANTS + 0.001);
            UV = (vec2((cell - row * VARIANTS) * 3.0 + float(quad), row) + UV) * vec2(1.0 / (3.0 * VARIANTS), 1.0 / rows);
            across_x = normalize(MODEL_MATRIX[0].xyz);
            across_z = normalize(MODEL_MATRIX[2].xyz);
            tint = COLOR.rgb;
            species_row = row;
            foot_height = origin.y;
            sun_reached = far_air_on && keep > 0.0 ? sun_reach(origin, CAMERA_POSITION_WORLD.xz) : 1.0;
        }

        void fragment() {
            vec4 picture = texture(picture_colour, UV);
            vec2 size = vec2(textureSize(picture_colour, 0));

            // The flat card (the crown photographed from above) only where the eye looks down on it from more than about
            // 30 degrees, fading out by 20: seen nearly edge on it was a thin flat board across the crown, so a far tree
            // seen from a hillside stood as a dark signboard on its trunk. The upright cards show the tree from there.
            float seen_flat = top_card > 0.5 ? smoothstep(0.34, 0.5, abs(dot(VIEW, (VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz))) : 1.0;
            vec2 ddx = dFdx(UV * size);
            vec2 ddy = dFdy(UV * size);
            float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));

            // A tree a few pixels across keeps its own shape: its outline read from a sharper copy of its picture (so a pine
            // stays a narrow spire rather than its small copy's blurred square) and thickened only a little, so it doesn't
            // vanish.
            float outline = mix(picture.a, textureLod(picture_colour, UV, max(mip - 1.5, 0.0)).a, smoothstep(2.0, 4.0, mip));
            ALPHA = outline * (1.0 + 0.12 * mip) * seen_flat;
            ALPHA_SCISSOR_THRESHOLD = alpha_cut;
            ALPHA_ANTIALIASING_EDGE = 0.3;
            ALPHA_TEXTURE_COORDINATE = UV * size;

            // The pictures' smaller copies are averaged with the clear (black) round each tree, which darkens their colour
            // and tips their normals down as much as they're clear: taken back out, or far trees stand nearly black.
            // (Not past three times: a texel at a crown's ragged edge, nearly clear, would come out a white speck.)
            vec3 colour = min(picture.rgb / max(picture.a, 0.33), vec3(1.0));
            // The flat card seen from below is the crown's underside: in its own shade; only a crown spread flat at its top is
            // drawn from below (see Trees.PictureFlatFromAbove: on a lodgepole looked up at, it was a dark flat lid on top).
            bool beneath = top_card > 0.5 && dot(VIEW, (VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz) < 0.0;
            if (beneath && top_card > 1.5) {
                discard;
            }
            colour *= beneath ? 0.45 : 1.0;
            // (Leaning to its species' own colour as the eye sees it from afar: the canopy's, before it's darkened for the shade
            // between crowns, so a lone tree on snow is a dark green tree rather than a black dot.)
            colour = mix(colour, to_linear(min(canopy_colours[clamp(int(species_row + 0.5), 0, 7)] / 0.65, vec3(1.0))), smoothstep(250.0, 1200.0, length(VERTEX)) * 0.6);
            // (In a mountain's shadow, only the sky lights it: about as dark as a third of the sun's and sky's light together.)
            ALBEDO = colour * tint * mix(0.4, 1.0, sun_reached);
            BACKLIGHT = vec3(0.5, 1.0, 0.62) * dot(colour * tint, LUMA) * 0.6 * sun_reached;
            ROUGHNESS = 0.8;
            SPECULAR = 0.15;
            vec4 relief = texture(picture_normal, UV);
            vec3 n = to_linear(min(relief.rgb / max(relief.a, 0.33), vec3(1.0))) * 2.0 - 1.0;
            vec3 world_normal = normalize(across_x * n.x + vec3(0.0, 1.0, 0.0) * n.y + across_z * n.z);
            NORMAL = normalize((VIEW_MATRIX * vec4(beneath ? -world_normal : world_normal, 0.0)).xyz);
            vec4 h = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
            FOG = far_air_on ? far_air(h, length(VERTEX), foot_height) : h;
        }
        """;

    /// <summary>The shader with the haze, the Far land air, the mountains' relief and its own helpers filled in.</summary>
    public static string ShaderCode { get; } = Haze.Into(Shader)
            .Replace("VARIANTS", FormattableString.Invariant($"{4:0.0}"))
            .Replace("LUMA", "vec3(0.2126, 0.7152, 0.0722)")
            // Far land's air (FAR_LAND.md). The near mist thins over the first km and a little more where the ground is
            // high. Beyond that, the land is lost to sight behind more and more air, which thickens slowly with distance
            // and a little more in the valleys. Over the last few km the whole veil lightens to the horizon's colour; until
            // then it is deeper and bluer than the horizon, so the shaded side of a far ridge stays dark blue. The
            // height-fog values fed in (haze_mist) are Far land's: x near .. y beyond for the mist, z the mist strength,
            // w the air depth (0 is off).
            .Replace("// FAR_AIR", """
                vec4 far_air(vec4 h, float d, float height) {
                    // The near mist thinning a little past a kilometre, so the land to 3 km stands crisp and its colours full.
                    float mist = smoothstep(haze_mist.x, haze_mist.y, d) * haze_mist.z * mix(1.0, 0.6, smoothstep(400.0, 2500.0, d));

                    // The air's own haze: none to 2.5 km, then thickening (a fifth more in the valleys, a quarter less over the
                    // heights), and everything hidden by the end of the reach as before.
                    float low = mix(1.2, 0.75, smoothstep(0.0, 1500.0, height));
                    float end = smoothstep(12500.0, 15500.0, d);
                    float air = haze_mist.w > 0.0 ? max(1.0 - exp(-max(d - 2500.0, 0.0) * low / (haze_mist.w * 0.85)), end) : 0.0;

                    // Its colour deeper and bluer than the horizon's (which is the whole sky's depth of air), so a far ridge's shaded
                    // side stays dark blue rather than going pale grey; lightening back to the horizon's only over the last few km.
                    vec3 veil = mix(h.rgb * vec3(0.42, 0.58, 0.92), h.rgb, max(smoothstep(10000.0, 15500.0, d), end));
                    float a = 1.0 - (1.0 - mist) * (1.0 - air);
                    vec4 own = vec4((h.rgb * mist + veil * air * (1.0 - mist)) / max(a, 1e-4), a);
                    return mix(h, own, smoothstep(250.0, 1200.0, d));
                }
                """)
            // Far land's mountains' shadows (FAR_RELIEF, FAR_LAND.md): the shared sun test, on the mountains' own relief
            // (FarLandView.Relief).
            .Replace("// FAR_RELIEF", FarLandView.Relief)
            .Replace("void fragment() {", """
                vec3 to_linear(vec3 c) {
                    c = clamp(c, 0.0, 1.0);
                    return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
                }

                void fragment() {
                """);

    private static readonly StringName SunWayName = "sun_way";

    private readonly ChunkRenderer _renderer;
    private readonly ShaderMaterial _material = new() { Shader = EdgeForms.Cutout(ShaderCode) };
    // The level's reach and density for the pictures (SetLevel).
    private FarTreesSettings _settings = FarTrees.For(GraphicsLevel.Low);

    // Floats per instance: its transform (12), its colour (4) and its custom data (4).
    private const int Stride = 20;

    /// <summary>Whether the pictures for its instances have been taken from <see cref="ChunkRenderer.TreeLooks"/>
    /// (<see cref="Watch"/>).</summary>
    public bool Ready { get; private set; }

    /// <summary>Each species' canopy colour, which a tree a few pixels across leans to, so far trees read as the
    /// forest's crowns. It is null until the pictures are taken.</summary>
    public Vector3[] CanopyColours { get; private set; }

    /// <summary>How far out (metres) the pictures reach at the current level.</summary>
    public float PicturesTo => _settings.PicturesTo;

    public FarForestView(ChunkRenderer renderer)
    {
        _renderer = renderer;
        // The shader divides the atlas height by this, one row per pictured species.
        _material.SetShaderParameter("rows", (float)Trees.Pictured.Length);
        // This puts the Low level's reach and density into the material as well, to match
        // _settings.
        SetLevel(GraphicsLevel.Low);
    }

    /// <summary>The trees' graphics level: the reach and density the pictures are drawn to.</summary>
    public void SetLevel(GraphicsLevel trees)
    {
        _settings = FarTrees.For(trees);
        // The reach is kept at least 1 m, so the shader's fade edges (reach times 0.75, then
        // reach) never both sit at 0. The 0.25 is the share of the reach the trees shrink away
        // over.
        _material.SetShaderParameter("reach", new Vector3(
            MathF.Max(1f, _settings.PicturesTo), _settings.Density, 0.25f));
    }

    /// <summary>The Far land setting: with it on, the pictures carry that setting's air and the mountains'
    /// shadows.</summary>
    public void SetAir(bool on)
    {
        _material.SetShaderParameter("far_air_on", on);
    }

    /// <summary>The mountains' relief for the far trees' own sun test.</summary>
    public void SetRelief(Texture2D map)
    {
        _material.SetShaderParameter("relief_map", map);
    }

    /// <summary>The sun's way, as the far land takes it.</summary>
    public void SetSun(Vector4 way)
    {
        _material.SetShaderParameter(SunWayName, way);
    }

    /// <summary>The chunks' drawn mask and its origin: a far tree gives way where its chunk is drawn.</summary>
    public void SetMask(Texture2D mask, Vector2 origin)
    {
        // The shader reads the mask as 32 by 32 columns of 16 m each. The origin is in those
        // columns, not in metres.
        _material.SetShaderParameter("drawn", mask);
        _material.SetShaderParameter("drawn_origin", origin);
    }

    /// <summary>Takes the pictures once <see cref="ChunkRenderer.TreeLooks"/> has baked them. It returns true only on
    /// the call that takes them.</summary>
    public bool Watch()
    {
        TreeView looks = _renderer.TreeLooks;
        // Once the pictures are taken, every later call returns false and changes nothing. Until
        // then, it waits for the bake and a colour texture on the pictures' material.
        if (Ready || !looks.Baked || looks.Pictures is not ShaderMaterial pictures
            || pictures.GetShaderParameter("picture_colour").As<Texture2D>() is not { } colour)
        {
            return false;
        }
        _material.SetShaderParameter("picture_colour", colour);
        _material.SetShaderParameter("picture_normal", pictures.GetShaderParameter("picture_normal"));
        // Until this is set, the shader shrinks every tree to nothing.
        _material.SetShaderParameter("ready", true);
        // Each species' canopy colour, what a tree a few pixels across leans to, as the eye sees it.
        CanopyColours = AverageColours(colour);
        var canopies = new Vector3[8];
        // The shader holds exactly 8 colours. Species past the eighth are left out, and missing
        // ones stay zero. The shader clamps its row to 0..7 as well.
        CanopyColours.AsSpan(0, Math.Min(8, CanopyColours.Length)).CopyTo(canopies);
        _material.SetShaderParameter("canopy_colours", canopies);
        // This is set last, after every parameter it stands for.
        Ready = true;
        return true;
    }

    private static Vector3[] AverageColours(Texture2D atlas)
    {
        const float mix = 0.65f;   // The canopy's darkening, which the shader divides back out
        int rows = Trees.Pictured.Length;
        var colours = new Vector3[rows];
        // With no image, every species keeps a zero colour.
        if (atlas.GetImage() is not { } source) return colours;
        // A small mip (at most the fifth), where the average is cheap to take.
        int level = Math.Min(5, source.GetMipmapCount());
        int width = Math.Max(1, source.GetWidth() >> level);
        int height = Math.Max(1, source.GetHeight() >> level);
        var bytes = source.GetData();
        int start = (int)source.GetMipmapOffset(level);
        // The next mip's offset marks this one's end. The last mip runs to the end of the data.
        int end = level + 1 <= source.GetMipmapCount() ? (int)source.GetMipmapOffset(level + 1) : bytes.Length;
        // The mip's own bytes as an Image of their own, so GetPixel reads it from 0.
        var image = Image.CreateFromData(width, height, false, source.GetFormat(), bytes[start..end]);
        if (image.IsCompressed()) image.Decompress();   // GetPixel is refused on a compressed image
        for (int i = 0; i < rows; ++i)
        {
            var colour = Vector3.Zero;
            float fill = 0f;
            // The mip's rows are split evenly among the species by integer division. With a height
            // of 32 and 7 species, row 0 reads y 0..3 and row 1 reads y 4..8. A mip shorter than
            // the species count leaves some species with no rows.
            for (int y = i * height / rows; y < (i + 1) * height / rows; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    var pixel = image.GetPixel(x, y);
                    // Nearly clear texels are skipped. Dividing the summed colour by the summed
                    // alpha takes out the black that the small copies were averaged with.
                    if (pixel.A > 0.05f)
                    {
                        colour += new Vector3(pixel.R, pixel.G, pixel.B);
                        fill += pixel.A;
                    }
                }
            }
            // A species with no opaque texel falls back to a plain dark green.
            var as_sky = fill > 0f ? colour / fill : new Vector3(0.2f, 0.28f, 0.16f);
            // This darkening must match the shader's division by 0.65.
            colours[i] = (as_sky * mix).Clamp(Vector3.Zero, Vector3.One);
        }
        return colours;
    }

    /// <summary>One far tile's cut-out instances, or null where it has no trees. The buffer holds, per tree, its
    /// transform, its colour and its custom data. The custom data is the atlas cell in x, the flat card's height in y,
    /// the tree's rank against the density in z, and whether its flat card is drawn from below in w.</summary>
    public static (float[] Buffer, int Count)? Buffer(FarTile tile)
    {
        List<FarTreePicture> trees = FarTrees.Place(tile);
        // No buffer for an empty tile, so the caller makes no instance for it.
        if (trees.Count == 0) return null;
        // Stride must stay 20 to match the MultiMesh made with both colours and custom data on.
        var buffer = new float[trees.Count * Stride];
        for (int i = 0; i < trees.Count; ++i)
        {
            var t = trees[i];
            // This scales the picture so that its reference tree stands at this tree's height. For
            // example, a 24 m picture of a 20 m reference tree, drawn for a 10 m tree, comes out
            // 12 m.
            float base_metres = Trees.PictureMetresOf(t.Variant) * t.HeightMetres / Trees.ReferenceHeight(t.Variant);
            // A clump widens in full but rises only by its square root: a clump of 4 is 4 times as
            // wide and 2 times as tall.
            float horizontal = base_metres * t.Clump, vertical = base_metres * MathF.Sqrt(t.Clump);
            float cos = MathF.Cos(t.Yaw), sin = MathF.Sin(t.Yaw);
            int at = i * Stride;
            // Godot's 3x4 transform, row by row: a turn by the yaw about the up axis, scaled by
            // horizontal across and vertical up, with the tree's foot as origin.
            buffer[at + 0]  = cos * horizontal;  buffer[at + 1]  = 0f;  buffer[at + 2]  = sin * horizontal;  buffer[at + 3]  = t.X;
            buffer[at + 4]  = 0f;  buffer[at + 5]  = vertical;  buffer[at + 6]  = 0f;  buffer[at + 7]  = t.FootMetres;
            buffer[at + 8]  = -sin * horizontal; buffer[at + 9]  = 0f;  buffer[at + 10] = cos * horizontal; buffer[at + 11] = t.Z;
            // The shade goes in as a grey colour, which the shader multiplies into the picture as
            // its tint.
            buffer[at + 12] = t.Shade; buffer[at + 13] = t.Shade; buffer[at + 14] = t.Shade; buffer[at + 15] = 1f;
            float top = Trees.PictureTopShare(t.Variant);
            // The custom data must keep the order the shader reads from INSTANCE_CUSTOM: x the
            // atlas cell (species row times 4 plus reference tree).
            buffer[at + 16] = Trees.PictureCell(t.Variant);
            // This is in the mesh's own units before the instance's scale, so it becomes a share
            // of the vertical size.
            buffer[at + 17] = top;
            // The shader keeps a tree only while its rank is below the level's density, so a new
            // level thins or fills the trees without rebuilding the buffers.
            buffer[at + 18] = t.Rank;
            // Above 0.5, the shader discards the flat card wherever it is seen from below.
            buffer[at + 19] = Trees.PictureFlatFromAbove(t.Variant);
        }
        return (buffer, trees.Count);
    }

    /// <summary>One tile's trees: the buffer from <see cref="Buffer"/> drawn as cut-outs. They give way where their
    /// chunk is drawn (<see cref="SetMask"/>).</summary>
    public MultiMeshInstance3D Make((float[] Buffer, int Count) trees, float tileMetres)
    {
        var multi_mesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = _renderer.TreeLooks.PictureMesh,
            InstanceCount = trees.Count,
            Buffer = trees.Buffer,
        };
        var drawn = new MultiMeshInstance3D
        {
            Multimesh = multi_mesh,
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
        };
        // An instance's range is set only here. After SetLevel, existing instances keep their old
        // range until Reach is called on them.
        Reach(drawn, tileMetres);
        return drawn;
    }

    /// <summary>How far its pictures are drawn: the level's reach plus some slack for the tile's size, or next to
    /// nothing where the level draws none.</summary>
    public void Reach(MultiMeshInstance3D drawn, float tileMetres)
    {
        // Godot reads a range end of 0 as no limit, so a level that draws no pictures gets 0.01 m
        // instead. The 0.71 is about half a square tile's diagonal: a tile whose centre is past
        // the reach can still hold trees inside it. With a 1500 m reach and 1000 m tiles, the
        // range ends at 2210 m.
        drawn.VisibilityRangeEnd = _settings.PicturesTo <= 0f ? 0.01f : _settings.PicturesTo + tileMetres * 0.71f;
    }
}
