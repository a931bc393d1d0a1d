using Godot;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Brarato.Core.Display;
using Brarato.Core.Display.Textures;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;

namespace Brarato.Client;

// Turns the server's chunks into meshes. Meshing a chunk is the heavy part (it touches ~83k blocks), so it
// happens on background threads, with the chunk and its six neighbours captured on the main thread first;
// uploading a mesh to the GPU is quick, so that part stays on the main thread. Each chunk keeps its ground and
// its decorations (trunks, branches, manufactured things) as separate meshes under separate materials.
public partial class ChunkRenderer : Node3D
{
    private const double UploadBudgetMs = 2.5;
    private const double TreeBudgetMs = 2.0;
    private const double NeighbourWaitSeconds = 0.5;

    private MeshWorkers _workers;

    // The per-thread scratch used while triangulating shaped ground (returned to the pool before the mesh is
    // handed back, so nothing live hangs off it).
    [ThreadStatic]
    private static ChunkMeshes _scratch;

    private GameClient _client;
    private ShaderMaterial _solidMaterial;
    private ShaderMaterial _shapedMaterial;
    private ShaderMaterial _heapMaterial;

    // Detail meshing (the game's own slab look near the player): a second, fixed-size copy of the chunks'
    // surfaces under the detail shaders, within DetailRange metres, so the world looks as it always has there
    // and a Graphics-detail change takes effect at once. Built across a few frames at most once a second per
    // spot (BuildDetail, AddDetailView).
    private ShaderMaterial _detailMaterial;
    private const float DetailRange = 35.0f;
    private const float DetailBuildMetres = 48.0f;
    private const float DetailDropMetres = 64.0f;
    private CoverGrowth[][] _coverGrowth;
    private volatile CoverGrowth[][] _coverNow;
    private ImageTexture _coverTints;
    private volatile TreeSettings _treesNow;
    private volatile float _playerX, _playerZ;
    private double _nextDetailLook;

    private StandardMaterial3D _liquidMaterial;
    private int _maxJobs;
    private double _now;
    private volatile TerrainShape _shape;
    private volatile bool _fine;
    private const string SolidShader = """
        shader_type spatial;
        render_mode diffuse_burley;

        uniform float night_glow = 0.2;
        uniform bool fine = false;
        uniform bool across_world = false;
        uniform sampler2DArray block_textures : filter_nearest_mipmap, repeat_enable;
        uniform sampler2DArray fine_textures : filter_linear_mipmap_anisotropic, repeat_enable;

        // The fine textures freshly cut, for ground players have dug next to: chipped rock, scraped earth, hewn wood.
        uniform sampler2DArray hacked_textures : filter_linear_mipmap_anisotropic, repeat_enable;

        // Shaped ground keeps which block of its chunk a face belongs to in UV (x + 32 z, y); square faces don't need to.
        uniform bool owner_in_uv = false;

        // Lighter pieces' textures come after the blocks' (from this layer on), each laid on its own faces by their UV, one
        // to a space, whichever set is in use: so a board's planks and a beam's grain follow it, not the world.
        uniform float piece_layers = 1000000.0;

        // The block the player is aiming at (in blocks) and how much of it has been mined away (0-1).
        uniform vec3 target_block = vec3(-1000000.0);
        uniform float target_damage = 0.0;


        // Something drawn apart from the world (a falling tree) keeps its textures where they were as it moves:
        // its vertices, plus this corner, are where it stood.
        uniform bool local_space = false;
        uniform vec3 local_origin = vec3(0.0);

        // A landmark seen across the land (the market's tower) takes less of the haze than the land round it, from
        // several hundred metres out, so it stands clear on the horizon; near, where the chunks take over, it's as the land.
        uniform float far_clarity = 0.0;

        // Grass sways in a gusting wind, more towards the tips (UV.x runs from 0 at a blade's foot to 1 at its tip).
        uniform bool sway = false;

        // Plain colour, no texture (grass and pebbles: too small to need one).
        uniform bool plain = false;

        // Snow's texture layer: tiny crystals in it catch the light, each only from some angles, so they twinkle as
        // the view moves; brightest by day, faint by moonlight, and only within a few metres.
        uniform float sparkle_layer = -1.0;

        // With the fine textures, how much relief each texture's light and dark give the surface (metres of height
        // for the full range), and a finer layer of the same pattern that shows up close.
        uniform float bump = 0.03;

        #if defined(DETAIL_PHOTO) || defined(VARIETY_BROAD) || defined(SHINE_OWN)
        // Every layer's look is in a small table, a texel a layer (see LookTable): for Texture detail, which photograph its
        // top and other faces take, its slot among the textures made in code, its freshly cut overlay and its close-up
        // family; for Texture variety, how much of the broad patches and the far blend it takes, how hex tiling may break
        // it up, and its colours for the far side of a soft edge; for Surface shine, how it takes the light.
        uniform sampler2D look_table : filter_nearest;
        #endif

        #ifdef DETAIL_PHOTO
        // Texture detail (the graphics overhaul's third chunk), from low. fine_textures and hacked_textures hold only the
        // layers drawn in code, packed. The photographs hold brightness round 0.5 as the game's own textures do (graded
        // round each block's own colour), so they're read as stored, not as colour.
        uniform sampler2DArray photo_colour : filter_linear_mipmap_anisotropic, repeat_enable;

        // A side whose share of the three is under this isn't read at all (TextureDetail.FaintPlane), and close-up detail
        // shows in full within CLOSE_FROM metres and is gone by CLOSE_TO (TextureDetail.CloseUpFrom and CloseUpTo).
        const float FAINT_PLANE = FAINT_PLANE_VALUE;
        const float CLOSE_FROM = CLOSE_FROM_VALUE;
        const float CLOSE_TO = CLOSE_TO_VALUE;
        #endif

        #ifdef DETAIL_CLOSE
        // Close-up detail by family over the textures made in code (CloseUpTextures): 0.5 m a texture, red and green its
        // relief's tilt, blue a brightness round 0.5, alpha a height. It takes the place of main's finer layer, the same
        // pattern four times finer, which drew miniature paving inside the paving.
        uniform sampler2DArray close_textures : filter_linear_mipmap_anisotropic, repeat_enable;
        #endif

        #ifdef DETAIL_RELIEF
        // Relief from normal maps (medium up), in place of relief from each texture's light and dark: the photographs' own
        // (two channels, the tilt across the picture and up it, 0.5 for none) and their surface maps (height, roughness,
        // and in blue their own ambient occlusion), and the code-made textures' worked out from their heights (SurfaceMaps).
        uniform sampler2DArray photo_normal : filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2DArray photo_surface : filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2DArray fine_relief : filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2DArray cut_relief : filter_linear_mipmap_anisotropic, repeat_enable;
        #endif

        #ifdef VARIETY_BROAD
        // Texture variety (the graphics overhaul's third chunk), from low: one tiling noise (TextureVariety.NoiseLayer), read
        // across the land at several sizes that don't divide each other, so no repeat lines up: red the broad patches'
        // lightness, green their tone (drier or damper), blue a finer noise soft edges wander by, alpha a mottling. The far
        // land's shader reads the same noise at the same sizes (see FarLandView), so they run on unbroken where it begins.
        uniform sampler2D macro_noise : filter_linear_mipmap, repeat_enable;

        // Metres one copy of the noise covers for the broad patches, the mottling and the largest patches (read once a
        // corner), and how far they lighten, darken and shift the tone at most (TextureVariety's numbers).
        const float BROAD_TILE = BROAD_TILE_VALUE;
        const float MOTTLE_TILE = MOTTLE_TILE_VALUE;
        const float LARGEST_TILE = LARGEST_TILE_VALUE;
        const float BROAD_BRIGHTNESS = BROAD_BRIGHTNESS_VALUE;
        const float BROAD_TONE = BROAD_TONE_VALUE;

        // The largest patches, a few hundred metres across, read at each corner.
        varying float largest;
        #endif

        #ifdef VARIETY_FAR
        // From Texture variety medium, the texture blends with itself at FAR_SCALE of its scale from FAR_FROM metres off,
        // half and half by FAR_TO, so its repeat stops reading as a grid across a field.
        const float FAR_FROM = FAR_FROM_VALUE;
        const float FAR_TO = FAR_TO_VALUE;
        const float FAR_SCALE = FAR_SCALE_VALUE;
        #endif

        #ifdef VARIETY_EDGES
        // Soft edges (Texture variety medium up): each shaped face carries the natural material it borders and how much of
        // the ground round each corner is that material (MeshData.Blends: x its layer, y its share, plus 2 where the face
        // wears its top colour). Its border wanders by the noise's blue at EDGE_TILE metres a copy. The far side is
        // textured within EDGE_TEXTURED metres, plain beyond.
        varying vec2 edge;
        const float EDGE_TILE = EDGE_TILE_VALUE;
        const float EDGE_TEXTURED = EDGE_TEXTURED_VALUE;
        #endif

        #ifdef VARIETY_HEX
        // Hex tiling (Texture variety high): cells of HEX_CELL metres, each reading its texture at an offset of its own; a
        // corner whose share of a point is under HEX_LEAST isn't read (see hex_read).
        const float HEX_CELL = HEX_CELL_VALUE;
        const float HEX_LEAST = 0.01;
        #endif

        varying vec3 world_position;
        varying vec3 world_normal;
        varying flat vec3 owner;

        // How much of the sky's light reaches this point (from about 0.02 deep under cover to 1 in the open), for light().
        varying float cover_light;

        // True while the player has bounced light on (the engine's screen-space indirect light, see SkyView). It adds the
        // light it gathers off what's near times ALBEDO, so with the darkness under cover in ALBEDO, as it is otherwise,
        // torchlight off a mine's walls would bounce at a fortieth of its strength. So while it's on the darkness is put
        // in the ambient light (AO) instead, and light() dims the sun and moon by it rather than lifting lamps and torches
        // back out of it: every light falls on every surface as before, and the bounce isn't darkened. A global, so every
        // copy of this shader (falling trees, heaps, the market's far copy, grass) follows at once.
        global uniform bool bounce_light;

        // With bounced light on, the sky's light (the environment's ambient colour times its energy, in linear light). The
        // bounced light shades the ambient light by how much of what's near hems a point in, as if the sky's light came
        // from everywhere unhindered; but under cover the light that travels has already taken that out, and shaded again
        // the foot of a shaft came out a sixth darker. So of the light that has travelled in under cover, only as large a
        // share as the share of the open's that reaches the point (all of it in the open) goes through the engine's ambient
        // light to be shaded so; the rest is given as the surface's own light (EMISSION), which it doesn't shade. The least
        // light, all a room sealed from the sky gets, hasn't travelled from anywhere: it goes through the engine's ambient
        // light whole and is shaded as the ambient occlusion setting shaded it before, or a sealed mine with no torch,
        // black before, showed its walls (at twice the brightness).
        global uniform vec3 sky_ambient;

        // How much of full daylight cover lets the eye see at the most (deep in a mine, or in a room sealed from the sky).
        const float DARKEST = 0.18;

        #ifdef SHINE_OWN
        // Surface shine (the graphics overhaul's third chunk), from low: each material's own roughness, metal and sheen (look
        // table row 3), a texel its texture marks as shining (the code-made textures' alpha: an ore's fleck, a crystal's
        // facet, a strap's iron) moved towards GLOSS_ROUGHNESS and row 4's metal, and a photograph's own roughness nudging
        // its material's by up to PHOTO_ROUGHNESS either way (SurfaceShine's numbers). For light(): the material's sheen, how
        // much of a sun's light gets through it (leaves), and its roughness dry (the diffuse light's, so damp darkens a
        // wall only as much as its colour says, and only its sheen grows).
        const float GLOSS_ROUGHNESS = GLOSS_ROUGHNESS_VALUE;
        const float PHOTO_ROUGHNESS = PHOTO_ROUGHNESS_VALUE;
        varying float shine_sheen;
        varying float shine_through;
        varying float shine_dry;
        #endif

        #ifdef SHINE_SKY
        // From medium, the sky's sheen on glossy surfaces (as the engine's environment BRDF makes it: strong at a grazing
        // look, faint looking down, a metal's in its own colour): overhead the sky's colour (sky_sheen, linear, set by
        // SkyView each frame, black deep underground), the haze's at the horizon, a dark ground below it, and the large moon
        // (Haze's moon_mirrored, spread as rough as the surface is); as far as the sky's light reaches the point, and so
        // exactly nothing at the least light (a sealed mine stays black). Only on glossy surfaces: in full up to
        // SKY_SHEEN_FROM roughness, none from SKY_SHEEN_TO (SurfaceShine.SkySheenShare), and muted, at most
        // SKY_SHEEN_STRENGTH of the sky.
        global uniform vec3 sky_sheen;
        const float SKY_SHEEN_FROM = SKY_SHEEN_FROM_VALUE;
        const float SKY_SHEEN_TO = SKY_SHEEN_TO_VALUE;
        const float SKY_SHEEN_STRENGTH = SKY_SHEEN_STRENGTH_VALUE;
        #endif

        #ifdef SHINE_DAMP
        // From medium, natural rock and earth (row 3's alpha) grow damp deep under cover: from where the sky's light is
        // DAMP_FROM of the open's (as the eye sees it) to the least, smoother (DAMP_ROUGHNESS) and up to DAMP_DARKENING
        // darker, so a torch glints off a mine's walls. ground_wetness (0 to 1) does the same to natural ground in the
        // open, for the weather the game hasn't got yet (nothing sets it).
        global uniform float ground_wetness;
        const float DAMP_FROM = DAMP_FROM_VALUE;
        const float DAMP_ROUGHNESS = DAMP_ROUGHNESS_VALUE;
        const float DAMP_DARKENING = DAMP_DARKENING_VALUE;
        #endif

        #ifdef SHINE_GLINTS
        // At high, up close (full within GLINTS_FROM metres, none beyond GLINTS_TO), the finest grains of what glitters
        // (row 4's alpha, 2: sand, snow, salts, crystals, speckled rock), a few standing proud, are smooth (GLINT_ROUGHNESS)
        // and each faces its own way, so they catch the light faintly as the view moves.
        const float GLINT_ROUGHNESS = GLINT_ROUGHNESS_VALUE;
        const float GLINTS_FROM = GLINTS_FROM_VALUE;
        const float GLINTS_TO = GLINTS_TO_VALUE;
        #endif

        // Ground cover's tint of the grounds it grows on (GroundCover.Tints), while it's drawn (cover_on): by layer, row 0
        // the tint near (half the multiplier in rgb, how much in a) where the ground shows between the plants, row 1 the
        // tint far, the thinned cover's own colour; turning from the one to the other between cover_far's x and y metres.
        uniform sampler2D cover_tints : filter_nearest;
        uniform bool cover_on = false;
        uniform vec2 cover_far = vec2(20.0, 43.0);

        // HAZE

        void vertex() {
            if (sway && UV.x > 0.0) {
                vec3 at = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
                float gust = (sin(TIME * 1.6 + at.x * 0.9 + at.z * 0.7) * 0.6) + (sin(TIME * 2.7 + at.x * 2.3 - at.z * 1.9) * 0.4);
                VERTEX.xz += vec2(gust, gust * 0.6) * 0.05 * UV.x * UV.x;
            }

            world_position = local_space ? VERTEX + local_origin : (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
            world_normal = local_space ? NORMAL : normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
            vec3 origin = floor(MODEL_MATRIX[3].xyz / 0.5 + 0.5);
            owner = owner_in_uv ? origin + vec3(mod(UV.x, 32.0), UV.y, floor(UV.x / 32.0)) : vec3(-1000000.0);
        #ifdef VARIETY_BROAD
            largest = textureLod(macro_noise, world_position.xz / LARGEST_TILE, 0.0).r;
        #endif
        #ifdef VARIETY_EDGES
            edge = CUSTOM0.xy;
        #endif
        }

        // Colours come in as the eye sees them. With antialiasing, a pixel on the edge of a sliver of a triangle (land
        // seen edge-on far off) is worked out at its own centre, which can lie well outside the triangle, so what
        // comes in from the corners there can be far out of range; a negative colour raised to a power isn't a number,
        // and the glow spreads such a pixel into a false sun. So whatever comes in is kept in range first.
        vec3 to_linear(vec3 c) {
            c = clamp(c, 0.0, 1.0);
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        vec3 pattern(vec2 uv, float layer, bool cut) {
            return cut ? texture(hacked_textures, vec3(uv, layer)).rgb
                : fine ? texture(fine_textures, vec3(uv, layer)).rgb : texture(block_textures, vec3(uv, layer)).rgb;
        }

        #if defined(DETAIL_PHOTO) || defined(VARIETY_BROAD) || defined(SHINE_OWN)
        // A layer's entry in the look table, each channel 0 to 255.
        vec4 look(float layer, int row) {
            return texelFetch(look_table, ivec2(int(layer + 0.5), row), 0) * 255.0;
        }
        #endif

        #ifdef VARIETY_BROAD
        // The broad patches' light and tone here (each -1 to 1), from the noise at its three sizes: what a material's colour
        // is lightened or darkened, and dried or dampened, by, in its own share (broad_patches).
        vec2 broad_here(vec3 p) {
            vec2 near = texture(macro_noise, p.xz / BROAD_TILE).rg;
            float mottle = texture(macro_noise, p.xz / MOTTLE_TILE).a;
            return vec2(clamp((near.r - 0.5) * 1.2 + (mottle - 0.5) * 0.5 + (largest - 0.5) * 0.8, -1.0, 1.0), near.g * 2.0 - 1.0);
        }

        // What a layer's colour is multiplied by for the broad patches (here, from broad_here), in its share of them: a
        // little lighter or darker, and warmer and drier one way, cooler and damper the other; turf stays turf.
        vec3 broad_patches(vec2 here, float layer) {
            float share = look(layer, 2).r / 255.0;
            return vec3(1.0 + share * BROAD_BRIGHTNESS * here.x) * (vec3(1.0) + share * BROAD_TONE * here.y * vec3(1.0, 0.45, -0.35));
        }
        #endif

        #ifdef VARIETY_PIECES
        // How far a lighter piece's texture slides along its length in its space (a hash of the space, in sixteenths, as
        // TextureVariety.PieceSlide works it out), for the layers that slide (look table row 2, alpha's 1): so sheet metal's
        // marks, wattle's rods and, drawn in code, boards' knots don't line up every half metre. The space is found just
        // inside the piece, off its faces.
        vec2 piece_slide(float layer, vec3 facing) {
            if (!fine || layer < piece_layers - 0.5 || (int(look(layer, 2).a + 0.5) & 1) == 0) {
                return vec2(0.0);
            }

            ivec3 space = ivec3(floor((world_position - facing * 0.01) / 0.5));
            uint h = uint(space.x + space.z * 7919) * 374761393u + uint(space.y) * 668265263u + 6113u * 2246822519u;
            h = (h ^ (h >> 13u)) * 1274126177u;
            h ^= h >> 16u;
            return vec2(floor(float(h & 16777215u) / 16777216.0 * 16.0) / 16.0, 0.0);
        }
        #endif

        #ifdef VARIETY_HEX
        // Hex tiling (after Mikkelsen, "Practical Real-Time Hex-Tiling", 2022): the plane is cut into a grid of triangles
        // HEX_CELL metres across (at, in cells); each corner of the grid reads the texture at an offset of its own (offsets
        // only, never turned, so grain, beds and the light baked into a photograph keep their way; along its beds, only
        // along the first way), and a point blends its triangle's three corners by how near each is (weights).
        vec2 hex_offset(vec2 corner, bool beds) {
            vec2 o = fract(sin(vec2(dot(corner, vec2(127.1, 311.7)), dot(corner, vec2(269.5, 183.3)))) * 43758.5453);
            return beds ? vec2(o.x, 0.0) : o;
        }

        void hex_grid(vec2 at, bool beds, out vec3 weights, out vec2 o1, out vec2 o2, out vec2 o3) {
            vec2 skewed = vec2(at.x - 0.57735027 * at.y, 1.15470054 * at.y);
            vec2 base = floor(skewed);
            vec3 t = vec3(fract(skewed), 0.0);
            t.z = 1.0 - t.x - t.y;
            float s = step(0.0, -t.z);
            float s2 = 2.0 * s - 1.0;
            weights = vec3(-t.z * s2, s - t.y * s2, s - t.x * s2);
            o1 = hex_offset(base + vec2(s, s), beds);
            o2 = hex_offset(base + vec2(s, 1.0 - s), beds);
            o3 = hex_offset(base + vec2(1.0 - s, s), beds);
        }

        // A texture array's layer read hex-tiled at uv (in its tiles, cells cells across one) with its slopes gx and gy:
        // the blended texel, and the weights and offsets used, for the reads that follow it (its relief) to take the cell
        // that counts most. The corners' weights are sharpened (Mikkelsen's 7), then leant towards whichever read stands
        // proud (its brightness, as height; his 0.6), so the blend between cells keeps its contrast instead of going grey.
        // Sharpened, one corner all but owns most of a cell, and a corner whose share is under HEX_LEAST isn't read at all:
        // most pixels read once, not three times (three reads everywhere had cost a forest view half a millisecond more).
        vec4 hex_read(sampler2DArray textures, vec3 uv, vec2 cells, vec2 gx, vec2 gy, bool beds, out vec3 w, out vec2 o1, out vec2 o2, out vec2 o3) {
            hex_grid(cells, beds, w, o1, o2, o3);
            vec3 near = pow(w, vec3(7.0));
            near /= max(near.x + near.y + near.z, 1e-6);
            vec3 read = step(vec3(HEX_LEAST), near);
            vec4 c1 = read.x > 0.5 ? textureGrad(textures, uv + vec3(o1, 0.0), gx, gy) : vec4(0.5);
            vec4 c2 = read.y > 0.5 ? textureGrad(textures, uv + vec3(o2, 0.0), gx, gy) : vec4(0.5);
            vec4 c3 = read.z > 0.5 ? textureGrad(textures, uv + vec3(o3, 0.0), gx, gy) : vec4(0.5);
            vec3 heights = vec3(dot(c1.rgb, vec3(0.3333)), dot(c2.rgb, vec3(0.3333)), dot(c3.rgb, vec3(0.3333)));
            w = mix(vec3(1.0), heights * 2.0, 0.6) * near * read;
            w /= max(w.x + w.y + w.z, 1e-6);
            return c1 * w.x + c2 * w.y + c3 * w.z;
        }
        #endif

        #ifdef DETAIL_PHOTO
        // A photograph's texel graded round the block's own colour (as PhotoGrading.Grade does): its lightness raised to the
        // set's contrast, and only its chroma's share of how its colour differs from its lightness kept, so a set's own
        // greens and browns sit in the game's muted palette; and made as light as the block's first-set pattern drew it (tone).
        // Brightness round 0.5 in and out, as every texture here is.
        vec3 graded(vec3 texel, float contrast, float chroma, float tone) {
            vec3 ratio = pow(max(2.0 * texel, vec3(0.0)), vec3(2.4));
            float luma = max(dot(ratio, vec3(0.2126, 0.7152, 0.0722)), 1e-5);
            vec3 kept = tone * pow(luma, contrast) * (vec3(1.0) + (ratio / luma - vec3(1.0)) * chroma);
            return 0.5 * pow(max(kept, vec3(0.0)), vec3(1.0 / 2.4));
        }

        // One side's share of the texture laid across the world: its photograph (photo, the set's slot; 255 for none),
        // graded, and freshly cut under its overlay (cut_slot, overlay its strength), or a layout drawn in code over it
        // (code, its slot, where it has one: a log's rounding, timbers' joints); or else the texture made in code (code,
        // its slot; cut_slot freshly cut) with its family's close-up detail over it near. at is the point across the side's
        // two ways in metres, and ddx and ddy how that changes a pixel across and down the screen, taken before any side is
        // skipped so the mipmaps are right along a side's edge. Texture variety's part: variety, the layer's row of it in the
        // look table; far, how much of the far blend this side takes; hexed, whether it is hex-tiled, and beds, only along
        // its first way. Gives the brightness; tilt, the side's relief (across its first way and up its second, medium up);
        // crevice, its own shade in the sky's light (1 for none); height, how far it stands proud (0 to 1), for soft edges;
        // and for Surface shine, gloss: how much of it shines (its code-made texture's alpha) and how much rougher or
        // smoother its photograph is here than on the whole (-1 to 1, medium up).
        vec3 side_look(vec2 at, vec2 ddx, vec2 ddy, float photo, float code, float cut_slot, float family, bool cut, float overlay, float tone, float close,
                vec4 variety, float far, bool hexed, bool beds, out vec2 tilt, out float crevice, out float height, out vec2 gloss) {
            tilt = vec2(0.0);
            crevice = 1.0;
            gloss = vec2(0.0);
            vec3 detail;
            if (photo < 254.5) {
                vec4 set = texelFetch(look_table, ivec2(int(photo + 0.5), 7), 0);
                float per_metre = 1.0 / max(set.r * 8.0, 0.1);

                // A photograph laid a quarter turn round (a log's bark running along the log) reads its picture's ways swapped.
                bool turned = (int(variety.a + 0.5) & 2) != 0;
                vec2 pat = turned ? vec2(at.y, -at.x) : at;
                vec3 uv = vec3(pat * per_metre, photo);
                vec2 gx = (turned ? vec2(ddx.y, -ddx.x) : ddx) * per_metre;
                vec2 gy = (turned ? vec2(ddy.y, -ddy.x) : ddy) * per_metre;
                vec3 texel;
        #ifdef VARIETY_HEX
                vec3 hw = vec3(1.0, 0.0, 0.0);
                vec2 o1 = vec2(0.0);
                vec2 o2 = vec2(0.0);
                vec2 o3 = vec2(0.0);
                if (hexed) {
                    texel = hex_read(photo_colour, uv, pat / HEX_CELL, gx, gy, beds, hw, o1, o2, o3).rgb;
                } else {
                    texel = textureGrad(photo_colour, uv, gx, gy).rgb;
                }
        #else
                texel = textureGrad(photo_colour, uv, gx, gy).rgb;
        #endif
        #ifdef VARIETY_FAR
                if (far > 0.0) {
                    float coarse = dot(textureGrad(photo_colour, vec3(uv.xy * FAR_SCALE, photo), gx * FAR_SCALE, gy * FAR_SCALE).rgb, vec3(0.3333));
                    texel *= mix(1.0, 0.4 + 1.2 * coarse, 0.5 * far);
                }
        #endif

                // Freshly broken, ground's weathering is gone: its photograph's light and shade come a little flatter under the cut's.
                detail = graded(texel, set.g * 2.0 * (cut ? 0.8 : 1.0), set.b, tone);
                height = dot(texel, vec3(0.3333));
        #ifdef DETAIL_RELIEF
        #ifdef VARIETY_HEX
                // Hex-tiled, its relief, own shade and height come from the cell that counts most: the weights are sharp, so
                // the cell changes only along a narrow seam, and three reads of each would cost far more than they show.
                vec3 most = uv + vec3(hw.x >= max(hw.y, hw.z) ? o1 : hw.y >= hw.z ? o2 : o3, 0.0);
        #else
                vec3 most = uv;
        #endif
                vec2 lean = textureGrad(photo_normal, most, gx, gy).rg * 2.0 - 1.0;
                tilt = (turned ? vec2(-lean.y, lean.x) : lean) * set.a * 2.0;

                // (A fresh break has no weathered crevices to shade, and its overlay's reads cost enough.)
                if (!cut) {
                    vec4 surface = textureGrad(photo_surface, most, gx, gy);
                    crevice = surface.b;
                    height = surface.r;
        #ifdef SHINE_OWN
                    // Its roughness here against its whole picture's (its smallest mipmap: one texel, the mean), so worn
                    // tops of paving and wet hollows of mud come out a little glossier than the rest.
                    gloss.y = clamp((surface.g - textureLod(photo_surface, vec3(0.5, 0.5, photo), 12.0).g) * 5.0, -1.0, 1.0);
        #endif
                }
        #endif
                if (cut) {
                    vec3 cuv = vec3(at * 0.5, cut_slot);
                    vec4 o = textureGrad(hacked_textures, cuv, ddx * 0.5, ddy * 0.5);
                    detail = mix(detail, detail * 2.0 * o.rgb, overlay);
                    gloss.x = o.a * overlay;
        #ifdef DETAIL_RELIEF
                    tilt += (textureGrad(cut_relief, cuv, ddx * 0.5, ddy * 0.5).rg * 2.0 - 1.0) * overlay;
        #endif
                } else if (code < 254.5) {
                    // A layout drawn in code over the photograph (round 0.5 where it draws nothing), laid square to the world:
                    // an ore's marks shine where it says.
                    vec3 cuv = vec3(at * 0.5, code);
                    vec4 o = textureGrad(fine_textures, cuv, ddx * 0.5, ddy * 0.5);
                    detail *= 2.0 * o.rgb;
                    gloss.x = o.a;
                    height = mix(height, dot(o.rgb, vec3(0.3333)), 0.5);
        #ifdef DETAIL_RELIEF
                    tilt += textureGrad(fine_relief, cuv, ddx * 0.5, ddy * 0.5).rg * 2.0 - 1.0;
        #endif
                }
            } else {
                vec3 uv = vec3(at * 0.5, cut ? cut_slot : code);
                vec2 gx = ddx * 0.5;
                vec2 gy = ddy * 0.5;
                if (cut) {
                    vec4 cut_texel = textureGrad(hacked_textures, uv, gx, gy);
                    detail = cut_texel.rgb;
                    gloss.x = cut_texel.a;
        #ifdef DETAIL_RELIEF
                    tilt = textureGrad(cut_relief, uv, gx, gy).rg * 2.0 - 1.0;
        #endif
                } else {
        #ifdef VARIETY_HEX
                    if (hexed) {
                        vec3 hw;
                        vec2 o1;
                        vec2 o2;
                        vec2 o3;
                        vec4 hex_texel = hex_read(fine_textures, uv, at / HEX_CELL, gx, gy, beds, hw, o1, o2, o3);
                        detail = hex_texel.rgb;
                        gloss.x = hex_texel.a;
        #ifdef DETAIL_RELIEF
                        // (Its relief from the cell that counts most, as a photograph's.)
                        tilt = textureGrad(fine_relief, uv + vec3(hw.x >= max(hw.y, hw.z) ? o1 : hw.y >= hw.z ? o2 : o3, 0.0), gx, gy).rg * 2.0 - 1.0;
        #endif
                    } else
        #endif
                    {
                        vec4 code_texel = textureGrad(fine_textures, uv, gx, gy);
                        detail = code_texel.rgb;
                        gloss.x = code_texel.a;
        #ifdef DETAIL_RELIEF
                        tilt = textureGrad(fine_relief, uv, gx, gy).rg * 2.0 - 1.0;
        #endif
                    }
        #ifdef VARIETY_FAR
                    if (far > 0.0) {
                        float coarse = dot(textureGrad(fine_textures, vec3(uv.xy * FAR_SCALE, uv.z), gx * FAR_SCALE, gy * FAR_SCALE).rgb, vec3(0.3333));
                        detail *= mix(1.0, 0.4 + 1.2 * coarse, 0.5 * far);
                    }
        #endif
                }
        #ifdef DETAIL_CLOSE
                if (close > 0.0 && family < 254.5) {
                    vec4 grain = textureGrad(close_textures, vec3(at * 2.0, family), ddx * 2.0, ddy * 2.0);
                    detail = mix(detail, detail * (0.55 + 0.9 * grain.b), 0.45 * close);
                    tilt += (grain.rg * 2.0 - 1.0) * close;
                }
        #endif
                height = dot(detail, vec3(0.3333));
            }
            return detail;
        }

        // A side's share with the photograph chosen by which way the surface faces: its top's on faces looking up, its
        // other faces' elsewhere (turf is grass on top and earth down a bank, as its colours are), blended between 0.5 and
        // 0.7 of straight up, about where the mesher changes a face's colour, so no line shows. Freshly cut faces take the
        // other faces' photograph (what's under the turf).
        vec3 side_blend(vec2 at, vec2 ddx, vec2 ddy, vec4 slots, vec4 cuts, bool cut, float topness, float close, vec4 variety, float far, bool hexed, bool beds,
                out vec2 tilt, out float crevice, out float height, out vec2 gloss) {
            if (cut) {
                return side_look(at, ddx, ddy, cuts.g, slots.r, cuts.r, slots.a, true, cuts.b / 255.0, cuts.a * (2.0 / 255.0), close, variety, 0.0, false, false,
                    tilt, crevice, height, gloss);
            }

            vec3 detail = vec3(0.0);
            tilt = vec2(0.0);
            crevice = 0.0;
            height = 0.0;
            gloss = vec2(0.0);
            vec2 t;
            float c;
            float h;
            vec2 g;
            if (topness < 1.0) {
                detail = side_look(at, ddx, ddy, slots.b, slots.r, cuts.r, slots.a, false, 0.0, cuts.a * (2.0 / 255.0), close, variety, far, hexed, beds, t, c, h, g)
                    * (1.0 - topness);
                tilt = t * (1.0 - topness);
                crevice = c * (1.0 - topness);
                height = h * (1.0 - topness);
                gloss = g * (1.0 - topness);
            }
            if (topness > 0.0) {
                detail += side_look(at, ddx, ddy, slots.g, slots.r, cuts.r, slots.a, false, 0.0, cuts.a * (2.0 / 255.0), close, variety, far, hexed, beds, t, c, h, g)
                    * topness;
                tilt += t * topness;
                crevice += c * topness;
                height += h * topness;
                gloss += g * topness;
            }
            return detail;
        }

        // The texture laid across the world from the three sides, weighted by which way the surface faces as main's is
        // (projecting: facing, with less of the top's share on a sheer facet, see fragment), each side read through
        // side_blend; a side under FAINT_PLANE of the share isn't read at all (DETAIL_SKIP: flat ground reads one side, a 45
        // degree slope two). p is the world position, px and py its slopes across the screen.
        // Texture variety's far blend goes on the side the surface most faces, and hex tiling (high) on any side with over
        // a quarter of the share, but never on a layout, and on walls only along the beds of layered rock and sand. Gives
        // the brightness; tilt, the relief's lean of the surface (world, medium up); crevice, its own shade; height, how
        // far it stands proud; gloss, its shine and its photograph's roughness (see side_look).
        vec3 across(vec3 p, vec3 px, vec3 py, vec3 facing, vec3 projecting, float layer, bool cut, float distance, out vec3 tilt, out float crevice,
                out float height, out vec2 gloss) {
            vec4 slots = look(layer, 0);
            vec4 cuts = look(layer, 1);
            vec4 variety = vec4(0.0);
            float far = 0.0;
            bool hex = false;
        #ifdef VARIETY_BROAD
            variety = look(layer, 2);
        #endif
        #ifdef VARIETY_FAR
            far = cut ? 0.0 : variety.b / 255.0 * smoothstep(FAR_FROM, FAR_TO, distance);
        #endif
        #ifdef VARIETY_HEX
            hex = !cut && variety.g > 0.5;
        #endif
            bool beds = variety.g > 1.5;
            vec3 w = pow(abs(projecting), vec3(4.0));
            w /= max(w.x + w.y + w.z, 1e-6);
        #ifdef DETAIL_SKIP
            w *= step(vec3(FAINT_PLANE), w);
            w /= max(w.x + w.y + w.z, 1e-6);
        #endif
            float most = max(w.x, max(w.y, w.z));
            float topness = slots.g == slots.b ? 0.0 : smoothstep(0.5, 0.7, facing.y);
            float close = 1.0 - smoothstep(CLOSE_FROM, CLOSE_TO, distance);
            vec3 detail = vec3(0.0);
            tilt = vec3(0.0);
            crevice = 0.0;
            height = 0.0;
            gloss = vec2(0.0);
            vec2 t;
            float c;
            float h;
            vec2 g;
            if (w.x > 0.0) {
                detail += side_blend(vec2(p.z, -p.y), vec2(px.z, -px.y), vec2(py.z, -py.y), slots, cuts, cut, topness, close, variety, w.x >= most ? far : 0.0,
                    hex && w.x > 0.25, beds, t, c, h, g) * w.x;
                tilt += vec3(0.0, t.y, t.x) * w.x;
                crevice += c * w.x;
                height += h * w.x;
                gloss += g * w.x;
            }
            if (w.y > 0.0) {
                detail += side_blend(p.xz, px.xz, py.xz, slots, cuts, cut, topness, close, variety, w.y >= most ? far : 0.0, hex && w.y > 0.25, false, t, c, h, g)
                    * w.y;
                tilt += vec3(t.x, 0.0, -t.y) * w.y;
                crevice += c * w.y;
                height += h * w.y;
                gloss += g * w.y;
            }
            if (w.z > 0.0) {
                detail += side_blend(vec2(p.x, -p.y), vec2(px.x, -px.y), vec2(py.x, -py.y), slots, cuts, cut, topness, close, variety, w.z >= most ? far : 0.0,
                    hex && w.z > 0.25, beds, t, c, h, g) * w.z;
                tilt += vec3(t.x, t.y, 0.0) * w.z;
                crevice += c * w.z;
                height += h * w.z;
                gloss += g * w.z;
            }
            return detail;
        }

        // A lighter piece's texture, laid by its own UV a space to a tile (see piece_layers): its layout made in code, with
        // its family's close-up detail near and (medium up) its relief, leant along the ways its UV runs across the surface
        // (worked out from the slopes of the position and the UV across the screen). gx and gy are the UV's slopes, px
        // and py the position's. Boards and timber lay the layout over the wood's photographed grain (round 0.5 where it
        // draws nothing), the grain laid by the UV, which runs on from space to space, at the photograph's own size, a quarter
        // turn round where it runs up an upright board. gloss, its shine (a strap's iron) and its photograph's roughness, as
        // side_look's.
        vec3 on_piece(vec2 uv, vec2 gx, vec2 gy, vec3 px, vec3 py, vec3 facing, float layer, float distance, out vec3 tilt, out vec2 gloss) {
            vec4 slots = look(layer, 0);
            vec2 code_uv = uv;
        #ifdef VARIETY_PIECES
            // Drawn in code alone, it slides space by space; a photographed grain runs on unbroken and needs none.
            if (slots.g > 254.5) {
                code_uv += piece_slide(layer, facing);
            }
        #endif
            vec4 code_texel = textureGrad(fine_textures, vec3(code_uv, slots.r), gx, gy);
            vec3 detail = code_texel.rgb;
            gloss = vec2(code_texel.a, 0.0);
            vec2 t = vec2(0.0);
        #ifdef DETAIL_RELIEF
            t = textureGrad(fine_relief, vec3(code_uv, slots.r), gx, gy).rg * 2.0 - 1.0;
        #endif
            if (slots.g < 254.5) {
                vec4 set = texelFetch(look_table, ivec2(int(slots.g + 0.5), 7), 0);
                float per_space = 0.5 / max(set.r * 8.0, 0.1);
                bool turned = (int(look(layer, 2).a + 0.5) & 2) != 0;
                vec3 grain_uv = vec3((turned ? vec2(uv.y, -uv.x) : uv) * per_space, slots.g);
                vec2 ggx = (turned ? vec2(gx.y, -gx.x) : gx) * per_space;
                vec2 ggy = (turned ? vec2(gy.y, -gy.x) : gy) * per_space;
                detail *= 2.0 * graded(textureGrad(photo_colour, grain_uv, ggx, ggy).rgb, set.g * 2.0, set.b, look(layer, 1).a * (2.0 / 255.0));
        #ifdef DETAIL_RELIEF
                vec2 lean = textureGrad(photo_normal, grain_uv, ggx, ggy).rg * 2.0 - 1.0;
                t += (turned ? vec2(-lean.y, lean.x) : lean) * set.a * 2.0;
        #ifdef SHINE_OWN
                gloss.y = clamp((textureGrad(photo_surface, grain_uv, ggx, ggy).g - textureLod(photo_surface, vec3(0.5, 0.5, slots.g), 12.0).g) * 5.0, -1.0, 1.0);
        #endif
        #endif
            }
        #ifdef DETAIL_CLOSE
            float close = 1.0 - smoothstep(CLOSE_FROM, CLOSE_TO, distance);
            if (close > 0.0 && slots.a < 254.5) {
                vec4 grain = textureGrad(close_textures, vec3(uv, slots.a), gx, gy);
                detail = mix(detail, detail * (0.55 + 0.9 * grain.b), 0.45 * close);
                t += (grain.rg * 2.0 - 1.0) * close;
            }
        #endif
            tilt = vec3(0.0);
        #ifdef DETAIL_RELIEF
            vec3 r1 = cross(py, facing);
            vec3 r2 = cross(facing, px);
            vec3 along = r1 * gx.x + r2 * gy.x;
            vec3 down = r1 * gx.y + r2 * gy.y;
            float scale = inversesqrt(max(max(dot(along, along), dot(down, down)), 1e-20));
            tilt = (along * t.x - down * t.y) * scale;
        #endif
            return detail;
        }
        #endif

        #if defined(VARIETY_FAR) && !defined(DETAIL_PHOTO)
        // At Texture detail off with Texture variety medium up: main's texture on one side (uv in its tiles, gx and gy its
        // slopes), blended with itself further off (far) and at high hex-tiled (hexed; beds, only along its first way), as
        // the photographs and code-made textures are from Texture detail low (see side_look). Freshly cut, as main's.
        vec3 main_side(vec2 uv, vec2 gx, vec2 gy, float layer, bool cut, float far, bool hexed, bool beds) {
            if (cut) {
                return textureGrad(hacked_textures, vec3(uv, layer), gx, gy).rgb;
            }

            vec3 detail;
        #ifdef VARIETY_HEX
            if (hexed) {
                vec3 hw;
                vec2 o1;
                vec2 o2;
                vec2 o3;
                detail = hex_read(fine_textures, vec3(uv, layer), uv * 2.0 / HEX_CELL, gx, gy, beds, hw, o1, o2, o3).rgb;
            } else
        #endif
            {
                detail = textureGrad(fine_textures, vec3(uv, layer), gx, gy).rgb;
            }
            if (far > 0.0) {
                float coarse = dot(textureGrad(fine_textures, vec3(uv * FAR_SCALE, layer), gx * FAR_SCALE, gy * FAR_SCALE).rgb, vec3(0.3333));
                detail *= mix(1.0, 0.4 + 1.2 * coarse, 0.5 * far);
            }
            return detail;
        }

        // Main's texture laid across the world from the three sides (p in its tiles, px and py its slopes, w the sides'
        // shares), each through main_side: the far blend on the side the surface most faces, hex tiling on any with over a
        // quarter of the share, as across does.
        vec3 main_varied(vec3 p, vec3 px, vec3 py, vec3 w, float layer, bool cut, float distance) {
            vec4 variety = look(layer, 2);
            float far = cut ? 0.0 : variety.b / 255.0 * smoothstep(FAR_FROM, FAR_TO, distance);
            bool hex = false;
        #ifdef VARIETY_HEX
            hex = !cut && variety.g > 0.5;
        #endif
            bool beds = variety.g > 1.5;
            float most = max(w.x, max(w.y, w.z));
            return main_side(vec2(p.z, -p.y), vec2(px.z, -px.y), vec2(py.z, -py.y), layer, cut, w.x >= most ? far : 0.0, hex && w.x > 0.25, beds) * w.x
                + main_side(p.xz, px.xz, py.xz, layer, cut, w.y >= most ? far : 0.0, hex && w.y > 0.25, false) * w.y
                + main_side(vec2(p.x, -p.y), vec2(px.x, -px.y), vec2(py.x, -py.y), layer, cut, w.z >= most ? far : 0.0, hex && w.z > 0.25, beds) * w.z;
        }
        #endif

        #ifdef VARIETY_EDGES
        // Of the three sides of a point p (with its slopes px and py across the screen), the one the surface most faces: the
        // point across it and its slopes, and which side (0, 1, 2 for x, y, z). The far side of a soft edge is read from it
        // alone.
        int facing_side(vec3 p, vec3 px, vec3 py, vec3 facing, out vec2 at, out vec2 dx, out vec2 dy) {
            vec3 a = abs(facing);
            if (a.x >= a.y && a.x >= a.z) {
                at = vec2(p.z, -p.y);
                dx = vec2(px.z, -px.y);
                dy = vec2(py.z, -py.y);
                return 0;
            }
            if (a.y >= a.z) {
                at = p.xz;
                dx = px.xz;
                dy = py.xz;
                return 1;
            }
            at = vec2(p.x, -p.y);
            dx = vec2(px.x, -px.y);
            dy = vec2(py.x, -py.y);
            return 2;
        }
        #endif

        #if defined(VARIETY_EDGES) && defined(DETAIL_PHOTO)
        // The far side of a soft edge, read more cheaply than a face's own material (see across): only from the side the
        // surface most faces, only the photograph (or code-made texture) the face's colour says (top: its top's), with no
        // far blend or hex tiling; and beyond EDGE_TEXTURED metres, where its detail is lost in its mipmaps anyway, as its
        // plain colour at its texture's own lightness. Gives the brightness; tilt, its relief's lean (world); and height.
        vec3 across_other(vec3 p, vec3 px, vec3 py, vec3 facing, float layer, bool top, float distance, out vec3 tilt, out float height) {
            vec4 slots = look(layer, 0);
            vec4 cuts = look(layer, 1);
            float tone = cuts.a * (2.0 / 255.0);
            tilt = vec3(0.0);
            height = 0.5;
            if (distance > EDGE_TEXTURED) {
                return vec3(0.5 * pow(tone, 1.0 / 2.4));
            }

            vec2 at;
            vec2 dx;
            vec2 dy;
            int side = facing_side(p, px, py, facing, at, dx, dy);
            vec2 t;
            float c;
            vec2 g;
            float close = 1.0 - smoothstep(CLOSE_FROM, CLOSE_TO, distance);
            vec3 detail = side_look(at, dx, dy, top ? slots.g : slots.b, slots.r, cuts.r, slots.a, false, 0.0, tone, close, vec4(0.0), 0.0, false, false,
                t, c, height, g);
            tilt = side == 0 ? vec3(0.0, t.y, t.x) : side == 1 ? vec3(t.x, 0.0, -t.y) : vec3(t.x, t.y, 0.0);
            return detail;
        }
        #endif

        #if defined(VARIETY_EDGES) && !defined(DETAIL_PHOTO)
        // At Texture detail off, the far side of a soft edge drawn as main draws a material (p in its tiles), but only from the
        // side the surface most faces, and beyond EDGE_TEXTURED metres plain: its texture and, near, the same pattern four
        // times finer (see fragment).
        vec3 main_other(vec3 p, vec3 px, vec3 py, vec3 facing, float layer, float distance) {
            if (distance > EDGE_TEXTURED) {
                return vec3(0.5);
            }

            vec2 at;
            vec2 dx;
            vec2 dy;
            facing_side(p, px, py, facing, at, dx, dy);
            vec3 detail = textureGrad(fine_textures, vec3(at, layer), dx, dy).rgb;
            float near = 1.0 - smoothstep(3.0, 10.0, distance);
            if (near > 0.0) {
                vec2 q;
                facing_side(p * 4.0 + vec3(0.37, 0.71, 0.13), px, py, facing, q, dx, dy);
                vec3 finer = textureGrad(fine_textures, vec3(q, layer), dx * 4.0, dy * 4.0).rgb;
                detail = mix(detail, detail * (0.55 + 0.9 * finer), 0.45 * near);
            }
            return detail;
        }
        #endif

        void fragment() {
            // The second extra is the daylight (0.1 to 1), with 2 added where players dug next to the ground, which
            // is drawn freshly cut (with the fine textures).
            // (And 4 more where the mesher's colours follow the way the ground faces over the cells round each point, from
            // Water low up: its photographs, top's or sides', follow its colour then, below.)
            bool slope_photos = UV2.y > 3.5;
            float lit = slope_photos ? UV2.y - 4.0 : UV2.y;
            bool hacked = lit > 1.5;
            float daylight = clamp(hacked ? lit - 2.0 : lit, 0.1, 1.0);
            bool cut = hacked && fine && across_world;

            // Which way the surface faces, kept to a length of one (or nothing) on the edges of slivers too.
            vec3 facing = world_normal / max(length(world_normal), 1e-6);

            // Which way a texture laid across the world is projected from: the way the surface faces, but on a sheer facet
            // (from how the place changes across the screen) none of the top's share, which shaped ground's blended normals
            // would otherwise give it there, smeared straight down the face in streaks; the sides' shares stay the blended
            // normal's, so the projection doesn't change from one facet to the next. What's on top (turf's grass) stays the
            // blended normal's too.
            vec3 projecting = facing;
            vec3 facet = cross(dFdx(world_position), dFdy(world_position));
            if (across_world && dot(facet, facet) > 1e-14) {
                facet = normalize(facet);
                projecting.y *= smoothstep(0.3, 0.6, abs(facet.y));
                // (From Water low up, a sheer strip under a normal facing well up, as the ground drawn at its averaged height
                // has between a step's points, is projected from the way the strip itself faces: from its normal's little lean
                // along the strip, the texture had been read edge-on and drawn as pale stripes along the steps of a river's bank.)
                if (dot(projecting, projecting) < 0.04 || (slope_photos && abs(facet.y) < 0.35 && facing.y > 0.55)) {
                    projecting = normalize(vec3(facet.x, 0.0, facet.z) + vec3(1e-4, 0.0, 0.0));
                }
            }

            // The texture is a brightness as the eye sees it (0.5 is the plain colour); raised to a power, it
            // shades in linear light without flattening.
            vec3 detail;
        #ifdef DETAIL_PHOTO
            // The slopes across the screen, taken here, where every pixel of a quad takes them, before any branch.
            vec3 dpx = dFdx(world_position);
            vec3 dpy = dFdy(world_position);
            vec2 duvx = dFdx(UV);
            vec2 duvy = dFdy(UV);
            vec3 tilt = vec3(0.0);
            float crevice = 1.0;
            float height = 0.5;
            vec2 gloss = vec2(0.0);
            bool relieved = false;
        #else
        #ifdef VARIETY_BROAD
            // (Texture variety's reads at Texture detail off take the slopes here too, before any branch.)
            vec3 dpx = dFdx(world_position);
            vec3 dpy = dFdy(world_position);
        #endif
        #endif
        #ifdef VARIETY_BROAD
            // The broad patches here, read before any branch (see broad_here).
            vec2 here = broad_here(world_position);
        #endif
            if (plain) {
                detail = vec3(0.5);
        #ifdef DETAIL_PHOTO
            } else if (fine && across_world && UV2.x < piece_layers - 0.5) {
                // (Its top's photograph or its sides' as far as its colour is its top's or its sides', where the mesher says
                // so: by its own way alone, a slope's block steps had worn their sides' earth in darker rectangles.)
                vec3 photo_facing = facing;
                if (slope_photos) {
                    vec3 top_colour = look(UV2.x, 5).rgb / 255.0;
                    vec3 span = top_colour - look(UV2.x, 6).rgb / 255.0;
                    float spread = dot(span, span);
                    if (spread > 1e-5) {
                        float topness = clamp(1.0 - dot(top_colour - COLOR.rgb, span) / spread, 0.0, 1.0);
                        photo_facing = vec3(facing.x, 0.5 + 0.2 * topness, facing.z);
                    }
                }

                detail = across(world_position, dpx, dpy, photo_facing, projecting, UV2.x, cut, length(VERTEX), tilt, crevice, height, gloss);
                relieved = true;
            } else if (fine) {
                detail = on_piece(UV, duvx, duvy, dpx, dpy, facing, UV2.x, length(VERTEX), tilt, gloss);
                relieved = true;
        #endif
            } else if (across_world && UV2.x < piece_layers - 0.5) {
                // One fine texture per 2 m, or one pixel texture per 50 cm block, from whichever sides the surface faces.
                vec3 p = world_position * (fine ? 0.5 : 2.0);
                vec3 w = pow(abs(projecting), vec3(4.0));
                w /= max(w.x + w.y + w.z, 1e-6);
        #if defined(VARIETY_FAR) && !defined(DETAIL_PHOTO)
                // (Texture variety medium up: blended with itself further off and, at high, hex-tiled; see main_varied.)
                detail = fine ? main_varied(p, dpx * 0.5, dpy * 0.5, w, UV2.x, cut, length(VERTEX))
                    : pattern(vec2(p.z, -p.y), UV2.x, cut) * w.x + pattern(p.xz, UV2.x, cut) * w.y + pattern(vec2(p.x, -p.y), UV2.x, cut) * w.z;
        #else
                detail = pattern(vec2(p.z, -p.y), UV2.x, cut) * w.x + pattern(p.xz, UV2.x, cut) * w.y + pattern(vec2(p.x, -p.y), UV2.x, cut) * w.z;
        #endif

                // Up close, the same pattern four times finer shows through, so the ground never blurs into smears.
                float near = fine ? 1.0 - smoothstep(3.0, 10.0, length(VERTEX)) : 0.0;
                if (near > 0.0) {
                    vec3 q = p * 4.0 + vec3(0.37, 0.71, 0.13);
                    vec3 finer = pattern(vec2(q.z, -q.y), UV2.x, cut) * w.x + pattern(q.xz, UV2.x, cut) * w.y + pattern(vec2(q.x, -q.y), UV2.x, cut) * w.z;
                    detail = mix(detail, detail * (0.55 + 0.9 * finer), 0.45 * near);
                }
            } else {
        #ifdef VARIETY_PIECES
                // (Texture variety: a lighter piece's texture slides space by space, see piece_slide.)
                detail = pattern(UV + piece_slide(UV2.x, facing), UV2.x, false);
        #else
                detail = pattern(UV, UV2.x, false);
        #endif
            }

        #ifdef VARIETY_EDGES
            // Soft edges (Texture variety medium up): on shaped ground where another natural material is near (this face's
            // corners say how much of the ground round each is it), that material's look, worked out here too, takes over
            // where its share and the two materials' heights say (the one standing proud wins: snow fills moss's hollows,
            // tufts poke through sand), the border wandering by the noise so it is never straight. Worked out the same from
            // either side of the border (the share is the other's there, the heights swap and the noise leans towards the
            // higher-numbered material whichever face draws it), so it runs on without a seam.
            vec3 own_detail = detail;
            vec3 other_detail = detail;
            float edge_share = edge.y > 1.5 ? edge.y - 2.0 : edge.y;
            float other_weight = 0.0;
            if (fine && across_world && !cut && !plain && edge_share > 0.1) {
        #ifdef DETAIL_PHOTO
                vec3 other_tilt;
                float other_height;
                other_detail = across_other(world_position, dpx, dpy, projecting, edge.x, edge.y > 1.5, length(VERTEX), other_tilt, other_height);
                float own_height = height;
        #else
                other_detail = main_other(world_position * 0.5, dpx * 0.5, dpy * 0.5, projecting, edge.x, length(VERTEX));
                float other_height = dot(other_detail, vec3(0.3333));
                float own_height = dot(detail, vec3(0.3333));
        #endif
                float wander = textureGrad(macro_noise, world_position.xz / EDGE_TILE, dpx.xz / EDGE_TILE, dpy.xz / EDGE_TILE).b - 0.5;
                float lean = (edge_share - 0.5) * 5.0 + (other_height - own_height) + (edge.x > UV2.x ? wander : -wander) * 1.6;
                other_weight = smoothstep(-0.15, 0.15, lean);
        #ifdef DETAIL_PHOTO
                tilt = mix(tilt, other_tilt, other_weight);
        #endif
                // (The relief from light and dark, below, follows the blend too.)
                detail = mix(detail, other_detail, other_weight);
            }
        #endif

            // Relief: the pattern's light and dark as height, tilting the surface's normal (bump mapping from the
            // screen-space slopes of the height, so it needs no extra textures). Freshly cut ground is rougher.
        #ifdef DETAIL_RELIEF
            // From Texture detail medium, the relief is the normal maps' instead: their lean, laid across the world as the
            // texture is (or along a piece's UV), tips the surface's normal, in the view's space.
            if (relieved) {
                vec3 lean = local_space ? mat3(MODEL_MATRIX) * tilt : tilt;
                vec3 bent = NORMAL + mat3(VIEW_MATRIX) * lean;
                NORMAL = dot(bent, bent) > 1e-12 ? normalize(bent) : NORMAL;
            } else
        #endif
            if (fine && bump > 0.0) {
                float height = dot(detail, vec3(0.3333)) * (cut ? bump * 2.2 : bump);
                vec3 dpdx = dFdx(VERTEX);
                vec3 dpdy = dFdy(VERTEX);
                vec3 r1 = cross(dpdy, NORMAL);
                vec3 r2 = cross(NORMAL, dpdx);
                float det = dot(dpdx, r1);
                vec3 slope = sign(det) * (dFdx(height) * r1 + dFdy(height) * r2);
                vec3 bumped = abs(det) * NORMAL - slope;
                NORMAL = dot(bumped, bumped) > 1e-20 ? normalize(bumped) : NORMAL;
            }

            vec3 colour = to_linear(COLOR.rgb) * pow(max(2.0 * detail, vec3(0.0)), vec3(2.4));
        #ifdef VARIETY_BROAD
            // Texture variety: the broad patches, in the material's own share of them.
            if (fine) {
                colour *= broad_patches(here, UV2.x);
            }
        #endif
        #ifdef VARIETY_EDGES
            // Across a soft edge, each side's colour with its own texture and patches, mixed (the other's colour from the look
            // table: its top colour where this face wears its own top colour).
            if (other_weight > 0.0) {
                vec3 own = to_linear(COLOR.rgb) * pow(max(2.0 * own_detail, vec3(0.0)), vec3(2.4)) * broad_patches(here, UV2.x);
                vec3 other = to_linear(look(edge.x, edge.y > 1.5 ? 5 : 6).rgb / 255.0) * pow(max(2.0 * other_detail, vec3(0.0)), vec3(2.4))
                    * broad_patches(here, edge.x);
                colour = mix(own, other, other_weight);
            }
        #endif

            // The block under the crosshair isn't lit up (a thin outline marks it), but it's pitted darker as chunks
            // come off it, like cracks spreading.
            vec3 block = owner_in_uv ? owner : floor((world_position - facing * 0.01) / 0.5);
            bool aimed = all(lessThan(abs(block - target_block), vec3(0.5)));
            if (aimed) {
                float pit = fract(sin(dot(floor(world_position * 24.0), vec3(12.9898, 78.233, 37.719))) * 43758.5453);
                colour = pit < target_damage * 0.85 ? colour * 0.22 : colour;
            }

            // Cover darkens the same way, as the eye sees it: from full daylight down to about a fifth of it in the
            // deepest caves (dark, but not black until there are torches).
            float seen = mix(DARKEST, 1.0, clamp((daylight - 0.1) / 0.9, 0.0, 1.0));
            float light = pow(seen, 2.2);
            cover_light = light;
            float glitter = 0.0;
        #ifdef VARIETY_EDGES
            // (Snow's sparkle follows the snow across a soft edge.)
            float snow = abs(UV2.x - sparkle_layer) < 0.5 ? 1.0 - other_weight : abs(edge.x - sparkle_layer) < 0.5 ? other_weight : 0.0;
            if (snow > 0.5 && facing.y > 0.3) {
        #else
            if (abs(UV2.x - sparkle_layer) < 0.5 && facing.y > 0.3) {
        #endif
                vec3 crystal = floor(world_position * 36.0);
                if (fract(sin(dot(crystal, vec3(12.9898, 78.233, 37.719))) * 43758.5453) > 0.97) {
                    vec3 seen_from = floor(normalize(world_position - CAMERA_POSITION_WORLD) * 45.0);
                    float glint = fract(sin(dot(seen_from + crystal * 0.37, vec3(39.346, 11.135, 83.155))) * 24634.6345);
                    glitter = step(0.82, glint) * (1.0 - smoothstep(6.0, 22.0, length(VERTEX))) * max(0.0, 1.2 - night_glow);
                }
            }

        #ifdef SHINE_OWN
            // Surface shine: the material's own roughness, metal and sheen, a shining texel (gloss.x) towards the gloss of a
            // fleck or a facet, its photograph's own roughness nudging it (gloss.y); across a soft edge, mixed with the other
            // material's as its colour is.
            vec4 own_shine = look(UV2.x, 3) / 255.0;
            vec4 more_shine = look(UV2.x, 4) / 255.0;
            float texel_shine = 0.0;
            float photo_lean = 0.0;
        #ifdef DETAIL_PHOTO
            texel_shine = gloss.x;
            photo_lean = gloss.y;
        #endif
            float rough = mix(own_shine.r, GLOSS_ROUGHNESS, texel_shine) + photo_lean * PHOTO_ROUGHNESS * more_shine.b;
            float metal = mix(own_shine.g, more_shine.g, texel_shine);
            float sheen = own_shine.b;
        #ifdef VARIETY_EDGES
            if (other_weight > 0.0) {
                vec4 other_shine = look(edge.x, 3) / 255.0;
                rough = mix(rough, other_shine.r, other_weight);
                metal = mix(metal, other_shine.g, other_weight);
                sheen = mix(sheen, other_shine.b, other_weight);
            }
        #endif
            shine_dry = rough;
        #ifdef SHINE_DAMP
            // Damp deep under cover (and wet in the open, as the weather will say), natural rock and earth only: smoother,
            // and a little darker, never lighter (SurfaceShine.Damp).
            float wet = own_shine.a * max(clamp((DAMP_FROM - seen) / (DAMP_FROM - DARKEST), 0.0, 1.0), ground_wetness);
            rough = mix(rough, min(rough, DAMP_ROUGHNESS), wet);
            colour *= 1.0 - DAMP_DARKENING * wet;
        #endif
        #ifdef SHINE_GLINTS
            // Up close, a few of the finest grains that stand proud, each a speck of gloss facing its own way.
            float glint_near = 1.0 - smoothstep(GLINTS_FROM, GLINTS_TO, length(VERTEX));
            if (glint_near > 0.0 && (int(more_shine.a * 255.0 + 0.5) & 2) != 0) {
        #ifdef DETAIL_PHOTO
                float proud = height;
        #else
                float proud = dot(detail, vec3(0.3333));
        #endif
                vec3 grain = floor(world_position * 250.0);
                float pick = fract(sin(dot(grain, vec3(12.9898, 78.233, 37.719))) * 43758.5453);
                if (pick > 0.88 && proud > 0.5) {
                    vec3 way = fract(sin(vec3(dot(grain, vec3(39.3, 11.1, 83.2)), dot(grain, vec3(27.7, 61.3, 19.9)), dot(grain, vec3(53.1, 7.9, 41.7)))) * 24634.6345)
                        - 0.5;
                    rough = mix(rough, GLINT_ROUGHNESS, glint_near);
                    NORMAL = normalize(NORMAL + mat3(VIEW_MATRIX) * way * 0.8 * glint_near);
                }
            }
        #endif
            shine_sheen = sheen;
            shine_through = more_shine.r;
        #ifdef SHINE_SKY
            // The sky a glossy surface mirrors, by which way it mirrors: the sky's colour overhead, the haze's at the horizon,
            // a dark ground below, and the large moon blurred by the surface's roughness; none where the sky's light doesn't
            // reach (SurfaceShine.SkyReach). The engine makes it faint looking down on rough ground and strong at a grazing
            // look on wet ground.
            vec3 mirrored = mat3(INV_VIEW_MATRIX) * reflect(-VIEW, NORMAL);
            vec3 mirrored_sky = mix(haze(0.0).rgb, sky_sheen, smoothstep(0.0, 0.6, mirrored.y)) + moon_mirrored(mirrored, clamp(rough, 0.04, 1.0));
            mirrored_sky *= SKY_SHEEN_STRENGTH * mix(0.25, 1.0, smoothstep(-0.25, 0.0, mirrored.y)) * (1.0 - smoothstep(SKY_SHEEN_FROM, SKY_SHEEN_TO, rough));
            float least = pow(DARKEST, 2.2);
            RADIANCE = vec4(mirrored_sky * clamp((light - least) / (1.0 - least), 0.0, 1.0), 1.0);
        #endif
        #endif

            // The darkness under cover is in the surface's colour, or with bounced light on in its ambient light (see
            // bounce_light and sky_ambient): the sky's light comes out the same either way.
            if (cover_on && UV2.x < piece_layers - 0.5) {
                ivec2 tint_at = ivec2(int(UV2.x + 0.5), 0);
                vec4 tint = mix(texelFetch(cover_tints, tint_at, 0), texelFetch(cover_tints, tint_at + ivec2(0, 1), 0),
                    smoothstep(cover_far.x, cover_far.y, length(VERTEX)));
                colour *= mix(vec3(1.0), tint.rgb * 2.0, tint.a * smoothstep(0.55, 0.85, facing.y));
            }
            ALBEDO = bounce_light ? colour : colour * light;
        #ifdef SHINE_OWN
            SPECULAR = sheen * light;
            ROUGHNESS = clamp(rough, 0.04, 1.0);
            METALLIC = metal;
        #else
            SPECULAR = 0.5 * light;
            ROUGHNESS = 1.0;
        #endif

            // The light from an overcast sky comes mostly from above: a floor gets all of it, a wall less, an overhang
            // least. So in the shade of a trench or mine, where only that light reaches, its floor stands out from its
            // walls and the shape of the hole can be read. (Sunlight isn't affected: AO touches only the ambient light.)
            // With bounced light on, the darkness under cover is here too, and the sky's light reaching the surface is
            // split between the engine's ambient light and the surface's own (see sky_ambient).
            float face = mix(0.55, 1.0, smoothstep(-1.0, 1.0, facing.y));
        #ifdef DETAIL_RELIEF
            // A photograph's own crevices take less of the sky's light (its ambient occlusion): never the suns' or a torch's.
            face *= crevice;
        #endif
            float travelled = (1.0 - light) * max(light - pow(DARKEST, 2.2), 0.0);
            AO = bounce_light ? face * (light - travelled) : face;
            AO_LIGHT_AFFECT = 0.0;
            EMISSION = colour * clamp(1.0 - COLOR.a, 0.0, 1.0) * night_glow * 2.5 + vec3(2.5) * glitter * light;
            if (bounce_light) {
                EMISSION += colour * sky_ambient * face * travelled;
            }
            // The haze, with the suns' glow in it as far as the sky's light reaches here (none in a mine).
            vec4 fog = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), cover_light);
            fog.a *= 1.0 - (far_clarity * smoothstep(250.0, 700.0, length(VERTEX)));
            FOG = fog;
        }

        // The engine's own lighting (diffuse_burley, and a Schlick-GGX sheen), but for the darkness under cover. That is
        // in ALBEDO, which every light is multiplied by, and it's right for the sky's light and the sun's: they don't
        // reach a mine. A lamp or a torch does, so its light is lifted by as much as the colour was darkened, and lights
        // the rock in a mine as it would in the open; the sheen it raises is the open ground's too. (Before, a lamp deep
        // down lit its surroundings about a fortieth as brightly as it should.) With bounced light on, the darkness is
        // in the ambient light instead (see bounce_light), so the other way round: a lamp or torch lights the colour as it
        // is, and the sun and moon (and every light from the sky, a second sun's too) are dimmed by the darkness here.
        // The light either way is the same.
        void light() {
            vec3 h = normalize(VIEW + LIGHT);
            float n_dot_l = clamp(dot(NORMAL, LIGHT), 0.0, 1.0);
            float n_dot_v = max(dot(NORMAL, VIEW), 1e-4);
            float l_dot_h = clamp(dot(LIGHT, h), 0.0, 1.0);
            float n_dot_h = clamp(dot(NORMAL, h), 0.0, 1.0);
            float lift = LIGHT_IS_DIRECTIONAL ? (bounce_light ? cover_light : 1.0) : (bounce_light ? 1.0 : 1.0 / max(cover_light, 0.01));

        #ifdef SHINE_OWN
            // (Surface shine: the diffuse light at the material's roughness dry, see shine_dry.)
            float fd90_minus_1 = 2.0 * l_dot_h * l_dot_h * shine_dry - 0.5;
        #else
            float fd90_minus_1 = 2.0 * l_dot_h * l_dot_h * ROUGHNESS - 0.5;
        #endif
            float fd_v = 1.0 + fd90_minus_1 * pow(1.0 - n_dot_v, 5.0);
            float fd_l = 1.0 + fd90_minus_1 * pow(1.0 - n_dot_l, 5.0);
            DIFFUSE_LIGHT += LIGHT_COLOR * ATTENUATION * (fd_v * fd_l * n_dot_l / PI) * lift;

            float alpha = ROUGHNESS * ROUGHNESS;
            float a = n_dot_h * alpha;
            float k = alpha / (1.0 - n_dot_h * n_dot_h + a * a);
            float d = k * k / PI;
            float v = 0.5 / mix(2.0 * n_dot_l * n_dot_v, n_dot_l + n_dot_v, alpha);
        #ifdef SHINE_OWN
            // Surface shine: the material's own sheen, and a metal's highlight in its own colour (its colour before cover
            // darkened it, darkened as the sheen is for the sky's lights).
            float under = LIGHT_IS_DIRECTIONAL ? cover_light : 1.0;
            float sheen = shine_sheen * under;
            vec3 own_colour = bounce_light ? ALBEDO : ALBEDO / max(cover_light, 0.01);
            vec3 f0 = mix(vec3(0.16 * sheen * sheen), own_colour * under * under, METALLIC);
            float lh5 = pow(1.0 - l_dot_h, 5.0);
            vec3 f = f0 * (1.0 - lh5) + clamp(f0 * 50.0, 0.0, 1.0) * lh5;
            SPECULAR_LIGHT += LIGHT_COLOR * ATTENUATION * SPECULAR_AMOUNT * n_dot_l * d * f * v;

            // Leaves let a little of a sun's light through from behind, most looking towards it, tinted by their own
            // colour (the engine multiplies DIFFUSE_LIGHT by it): a canopy against a low sun glows dull olive at its thin
            // edges, where the leaves' own shadow doesn't fall.
            if (LIGHT_IS_DIRECTIONAL && shine_through > 0.0) {
                float behind = clamp(-dot(NORMAL, LIGHT), 0.0, 1.0);
                float towards = clamp(-dot(VIEW, LIGHT), 0.0, 1.0);
                DIFFUSE_LIGHT += LIGHT_COLOR * ATTENUATION * shine_through * behind * (0.35 + 0.65 * towards * towards) / PI * lift;
            }
        #else
            float sheen = 0.5 * (LIGHT_IS_DIRECTIONAL ? cover_light : 1.0);
            float f0 = 0.16 * sheen * sheen;
            float lh5 = pow(1.0 - l_dot_h, 5.0);
            float f = f0 * (1.0 - lh5) + clamp(f0 * 50.0, 0.0, 1.0) * lh5;
            SPECULAR_LIGHT += LIGHT_COLOR * ATTENUATION * SPECULAR_AMOUNT * n_dot_l * d * f * v;
        #endif
        }
        """;

    private ShaderMaterial _landmarkMaterial;
    private ShaderMaterial _pieceMaterial;
    private StandardMaterial3D _glassMaterial;
    private const int DetachedKeptBlocks = 8; // a falling tree's trunk stops once they're gone
    private GraphicsLevel _detail;
    private DetailTextures _detailTextures;
    private Texture2DArray _pixel;
    private Texture2DArray _firstFine;
    private Texture2DArray _firstCut;
    private TextureKeeper _keep;
    private CodeLayout _layout;
    private byte[] _lookTable;
    private ImageTexture _lookTexture;
    private GraphicsLevel _variety;
    private ImageTexture _macroNoise;

    // Where Texture variety blends one material's look into another's, sent with each chunk's meshing and held
    // here for the detail copy to keep doing it (null = wherever the mesher said, at a gentler harshness).
    private bool[] _softEdges;
    private volatile bool[] _softEdgesNow;
    private (GraphicsLevel Level, Task<Func<DetailTextures?>> Work)? _making;

    private bool _firstViewDrawn;
    private long _chunksMeshed;
    private long _meshingTicks;
    private GraphicsLevel _water;
    private Texture2DArray _ripples;
    private bool[] _swampGround;
    private volatile bool[] _swampGroundNow;
    private GraphicsLevel _shine;
}
