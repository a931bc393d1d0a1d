using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The market drawn from far off: its hall, bridges and boards, a few blocks a column as they arrive, kept apart from the chunk meshes.
/// </summary>
/// <remarks>
/// The same column is never drawn both by the chunk path and by here: the chunk path owns it while its columns are drawn.
/// </remarks>
public partial class MarketLandmark : Node3D {
    /// <summary>Every column drawn so far, by its column, so each can be hidden while the chunk drawing draws it.</summary>
    readonly Dictionary<(int X, int Z), Node3D> _columns = new();
    readonly ConcurrentQueue<(int Build, ChunkPos Chunk, SurfaceArrays Arrays)> _made = new();
    /// <summary>
    /// Errors from the worker are reported on the main thread in _Process.
    /// </summary>
    readonly ConcurrentQueue<string> _errors = new();
    volatile int _build;

    GameClient _client;
    ChunkRenderer _renderer;

    /// <summary>The column version the columns are checked against, while the chunk drawing has not changed its mind about one.</summary>
    int _drawnVersion = -1;

    public void Initialize(GameClient client, ChunkRenderer renderer) {
        _client = client;
        _renderer = renderer;
        client.LandmarksArrived += OnLandmarks;
    }

    public override void _Process(double delta) {
        while (_errors.TryDequeue(out string error)) GD.PushError(error);
        while (_made.TryDequeue(out (int Build, ChunkPos Chunk, SurfaceArrays Arrays) made)) {
            // Meshes from a build that a later landmark arrival has replaced are dropped here.
            // Their columns were already freed, so adding them would draw the old hall again.
            if (made.Build != _build) continue;
            (int X, int Z) key = (made.Chunk.X, made.Chunk.Z);
            if (!_columns.TryGetValue(key, out Node3D column)) {
                AddChild(column = new Node3D { Name = $"Market_{key.X}_{key.Z}" });
                _columns[key] = column;
                // A new column has not been checked against the chunk drawing yet. Resetting the
                // version forces the visibility pass below to run this frame, even if the drawn
                // set has not changed.
                _drawnVersion = -1;
            }
            BlockPos origin = made.Chunk.Origin;
            column.AddChild(new MeshInstance3D {
                Mesh = made.Arrays.ToArrayMesh(),
                MaterialOverride = _renderer.LandmarkMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(origin.X, origin.Y, origin.Z) * Size,
            });
        }
        // The drawn set is only read again when the chunk drawing's version moves, not every
        // frame.
        if (_drawnVersion != _renderer.DrawnColumnsVersion) {
            _drawnVersion = _renderer.DrawnColumnsVersion;
            IReadOnlySet<(int, int)> hidden = _renderer.DrawnColumns();
            foreach (((int X, int Z) column, Node3D node) in _columns) node.Visible = !hidden.Contains(column);
        }
        UpdateHalo();
    }

    /// <summary>The night's brightness, between the sky's own.</summary>
    float _glow = 0.25f;

    /// <summary>Let the founder's light be seen, by day and by night.</summary>
    public void SetNightGlow(float glow) => _glow = glow;

    void OnLandmarks() {
        // Without a market site, the earlier drawing stays as it is.
        if (_client.Market is not MarketSite site) return;
        // The worker compares against this counter to tell whether its work is still wanted.
        int build = ++_build;
        // Meshes of the earlier build still in the queue are dropped by the build check.
        foreach (Node3D column in _columns.Values) column.QueueFree();
        _columns.Clear();
        BlockRegistry blocks = _client.Blocks;
        // The block registry is read here, on the main thread, and handed to the worker.
        Task.Run(() => {
            try {
                Build(build, site, blocks);
            } catch (Exception error) {
                _errors.Enqueue($"Drawing the market from far off failed: {error}");
            }
        });
        (float x, float y, float z) = site.ToWorld(MarketHall.Tip.X, MarketHall.Tip.Y, MarketHall.Tip.Z);
        // Each landmark arrival replaces the earlier light rather than adding a second one.
        _halo?.QueueFree();
        _glintShader ??= new Shader { Code = GlintShader };
        _haloMaterial = new ShaderMaterial { Shader = _glintShader };
        _haloMaterial.SetShaderParameter("colour", HaloColour);
        _haloMaterial.SetShaderParameter("pixels", GlintPixels);
        AddChild(_halo = new MeshInstance3D {
            Name = "FoundersLight",
            Mesh = new QuadMesh { Size = Vector2.One },
            MaterialOverride = _haloMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(x, y, z) * Size,
            Visible = false,
        });
    }

    /// <summary>On a worker: the blocks of the site's hall, piece by piece, cut into chunk-shaped pieces.</summary>
    void Build(int build, MarketSite site, BlockRegistry blocks) {
        var hall = new MarketHall(blocks);
        (int minimumX, int minimumZ, int maximumX, int maximumZ) = site.Bounds(0);
        // A 32-block chunk with a one-block border on each side. The mesher reads the border to
        // decide whether faces on the chunk's edge are hidden by a neighbouring block.
        var padded = new ushort[34 * 34 * 34];
        var meshes = new ChunkMeshes();
        // FloorDiv puts negative coordinates in the right chunk: block -1 is in chunk -1, not
        // chunk 0.
        for (int chunkX = WorldMath.FloorDiv(minimumX, 32); chunkX <= WorldMath.FloorDiv(maximumX, 32); chunkX++)
        for (int chunkZ = WorldMath.FloorDiv(minimumZ, 32); chunkZ <= WorldMath.FloorDiv(maximumZ, 32); chunkZ++)
        for (int chunkY = WorldMath.FloorDiv(site.Y, 32); chunkY <= WorldMath.FloorDiv(site.Y + hall.Top, 32); chunkY++) {
            // Stops early when a newer build has started, so a replaced site is not meshed to the
            // end.
            if (build != _build) return;
            var chunk = new ChunkPos(chunkX, chunkY, chunkZ);
            BlockPos origin = chunk.Origin;
            var any = false;
            for (int x = -1; x <= 32; x++)
            for (int z = -1; z <= 32; z++) {
                (int localX, int localZ) = site.ToLocal(origin.X + x, origin.Z + z);
                ushort[] column = hall.ColumnAt(localX, localZ);
                for (int y = -1; y <= 32; y++) {
                    int local = origin.Y + y - site.Y;
                    // Ground the hall does not cover, and heights below or above a column, are
                    // air.
                    ushort block = column is not null && local >= 0 && local < column.Length ? column[local] : (ushort)0;
                    padded[VoxelWorld.PaddedIndex(x, y, z)] = block;
                    // Only blocks inside the chunk count. A chunk whose only solid blocks are in
                    // its border gives no faces, so it is skipped.
                    any |= block != 0 && x is >= 0 and < 32 && y is >= 0 and < 32 && z is >= 0 and < 32;
                }
            }
            if (!any) continue;
            // No water, no strips and no windows: the hall is bare blocks.
            ChunkMesher.Build(padded, blocks, null, origin.Y, TerrainShape.None, null, null, null, origin.X, origin.Z, meshes);
            if (SurfaceArrays.From(meshes.Solid) is SurfaceArrays arrays) _made.Enqueue((build, chunk, arrays));
        }
    }

    /// <summary>
    /// Block units to world units: a block is half a unit wide.
    /// </summary>
    const float Size = .5f;

    /// <summary>How big the founder's light is, on the screen.</summary>
    const float GlintPixels = 44;

    /// <summary>How bright the founder's light is at its brightest.</summary>
    const float HaloBrightness = 1.4f;

    /// <summary>What the founder's light is: not a sprite, so there is no image to draw wrong.</summary>
    /// <remarks>
    /// A glow is a brightness tapering to nothing, with glints and a twinkle.
    /// </remarks>
    internal const string GlintShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;

        uniform vec3 colour : source_color = vec3(1.0, 0.86, 0.6);
        uniform float brightness = 1.4;
        uniform float pixels = 44.0;
        uniform float twinkle = 1.0;

        void vertex() {
            // Face the eye, keeping the node's scale.
            MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
            MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(
                vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0),
                vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0),
                vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0),
                vec4(0.0, 0.0, 0.0, 1.0));
        }

        // A glint along x, in pixels: about a pixel wide, fading outwards.
        float glint(vec2 p, float width, float fade) {
            return exp(-(p.y * p.y) / (width * width)) * exp(-abs(p.x) * fade);
        }

        // Smooth random flicker over time: a new value about every 1/rate seconds.
        float flicker(float t) {
            float i = floor(t);
            float f = fract(t);
            float a = fract(sin(i * 12.9898) * 43758.5453);
            float b = fract(sin((i + 1.0) * 12.9898) * 43758.5453);
            return mix(a, b, f * f * (3.0 - 2.0 * f));
        }

        void fragment() {
            // In the screen's pixels from the light's middle.
            vec2 p = (UV - 0.5) * pixels;
            float r = length(p);

            // Twinkling: the brightness, the glints and a little of the colour flicker at random, more far off.
            float bright = mix(1.0, 0.35 + 1.0 * flicker(TIME * 9.0), twinkle);
            float sparkle = mix(1.0, 0.2 + 1.3 * flicker(TIME * 13.0 + 41.0), twinkle);
            vec3 tint = mix(vec3(1.0), vec3(1.0, 0.82, 0.7), flicker(TIME * 5.0 + 17.0) * twinkle * 0.6);

            float core = exp(-r * r / 1.1) * 3.0;
            float glow = exp(-r / 2.0) * 0.35;
            vec2 d = vec2(p.x + p.y, p.y - p.x) * 0.7071;
            float glints = (glint(p, 0.55, 0.22) + glint(p.yx, 0.55, 0.26)) * 0.55
                + (glint(d, 0.45, 0.45) + glint(d.yx, 0.45, 0.45)) * 0.18;
            glints *= sparkle * smoothstep(1.0, 2.5, r);
            float edge = 1.0 - smoothstep(pixels * 0.4, pixels * 0.5, r);
            ALBEDO = colour * tint * brightness * (bright * (core + glow) + glints) * edge;
        }
        """;

    /// <summary>The founder's light's shader, compiled once.</summary>
    static Shader _glintShader;

    /// <summary>The colour the founder's light is taken from.</summary>
    static readonly Color HaloColour = new(1, .86f, .6f);

    /// <summary>What scales the founder's light apart from its distance, so it can be dimmed as the night fills in.</summary>
    ShaderMaterial _haloMaterial;

    /// <summary>Each frame: make the founder's light the size that makes it always span the same points on the screen.</summary>
    void UpdateHalo() {
        // Before the first landmarks arrive there is no light to size.
        if (_halo == null || _haloMaterial == null) return;
        // By day the founder's light is out.
        float lit = Mathf.Clamp((_glow - .3f) / .6f, 0, 1);
        // Glow at 0.3 or below gives 0, and 0.9 or above gives 1. At the starting value of 0.25
        // the light stays hidden.
        _halo.Visible = lit > .01f;
        if (!_halo.Visible || GetViewport().GetCamera3D() is not Camera3D camera) return;
        float distance = camera.GlobalPosition.DistanceTo(_halo.GlobalPosition);
        Vector2 size = GetViewport().GetVisibleRect().Size;
        // With Width kept, the field of view is measured across the screen, so the width is the
        // span it covers.
        float span = camera.KeepAspect == Camera3D.KeepAspectEnum.Width ? size.X : size.Y;
        // Height in metres of one screen pixel at the light's distance. At 1000 m, with a 75°
        // field of view and a 1080-pixel span, this is 2·1000·tan 37.5° / 1080 ≈ 1.42 m. The unit
        // quad is then scaled to about 62.5 m, so it spans 44 pixels.
        float metresPerPixel = 2 * distance * Mathf.Tan(Mathf.DegToRad(camera.Fov) / 2) / Mathf.Max(span, 1);
        _halo.Scale = Vector3.One * (GlintPixels * metresPerPixel);
        // Dims with distance: at 12000 m the brightness is about 0.37 of full.
        _haloMaterial.SetShaderParameter("brightness", lit * HaloBrightness * Mathf.Exp(-distance / 12000));
        // Steady up close, twinkling fully from far off.
        _haloMaterial.SetShaderParameter("twinkle", Mathf.Clamp((distance - 150) / 1200, 0, 1));
    }

    /// <summary>The founder's light, as seen from far off, or nothing until built.</summary>
    MeshInstance3D _halo;
}
