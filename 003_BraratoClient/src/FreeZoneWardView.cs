using System;
using System.Collections.Generic;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>The warning wall of light hung round the Free Zone close up, where it's taller than a tree.</summary>
public partial class FreeZoneWardView : Node3D
{
    private const float Size = 0.5f;
    private const float Half = 1800f;
    private const float Height = 11f;
    private const float Reach = 120f;
    private const float Step = 2f;
    private const float ClearWithin = 40f;
    private const float SeenFrom = 150f;
    private const float BuildAgainAfter = 8f;
    private const double BuildAgainEvery = 2.0;
    private const int UndergroundBlocks = 16;
    private const double SecondNoticeAfter = 3.0;

    private const string WardShader = """
        shader_type spatial;
        render_mode unshaded, blend_premul_alpha, cull_disabled, depth_draw_never, fog_disabled, shadows_disabled;

        // How much of it shows (fading with the player's distance from the edge, and underground), and how dark it is.
        uniform float strength = 1.0;
        uniform float night = 0.0;

        // The player's feet, for the ripple round them; and the Free Zone's half-width, where the corner stones stand.
        uniform vec3 player = vec3(0.0, -100000.0, 0.0);
        uniform float corner = 1800.0;
        uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;

        varying vec3 world_position;

        // HAZE

        void vertex() {
            world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        }

        float hash(vec2 p) {
            return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
        }

        // Smooth noise along a line.
        float wave(float x, float seed) {
            float i = floor(x);
            float f = fract(x);
            return mix(hash(vec2(i, seed)), hash(vec2(i + 1.0, seed)), f * f * (3.0 - 2.0 * f));
        }

        // How far a point is from a stroke from a to b.
        float stroke(vec2 p, vec2 a, vec2 b) {
            vec2 pa = p - a;
            vec2 ba = b - a;
            return length(pa - ba * clamp(dot(pa, ba) / dot(ba, ba), 0.0, 1.0));
        }

        // A line of runes 60 cm high just above the ground, drifting slowly along: each a few strokes between the six
        // points of a lattice two wide and three high, different in every one.
        const vec2 FROM[11] = vec2[](vec2(0.0, 0.0), vec2(0.0, 1.0), vec2(1.0, 0.0), vec2(1.0, 1.0), vec2(0.0, 0.0), vec2(0.0, 1.0), vec2(0.0, 2.0), vec2(0.0, 0.0), vec2(1.0, 0.0), vec2(0.0, 1.0), vec2(1.0, 1.0));
        const vec2 TO[11] = vec2[](vec2(0.0, 1.0), vec2(0.0, 2.0), vec2(1.0, 1.0), vec2(1.0, 2.0), vec2(1.0, 0.0), vec2(1.0, 1.0), vec2(1.0, 2.0), vec2(1.0, 1.0), vec2(0.0, 1.0), vec2(1.0, 2.0), vec2(0.0, 2.0));

        float runes(float along, float up) {
            float h = (up - 0.15) / 0.6;
            if (h < -0.1 || h > 1.1) {
                return 0.0;
            }

            float u = (along + TIME * 0.2) / 0.5;
            float cell = floor(u);
            vec2 p = vec2((fract(u) - 0.2) / 0.6, h * 2.0);
            float d = 10.0;
            for (int i = 0; i < 11; i++) {
                if (hash(vec2(cell, float(i) + 0.5)) < 0.4) {
                    d = min(d, stroke(p, FROM[i], TO[i]));
                }
            }

            float width = fwidth(p.y) + 0.05;
            float pulse = 0.65 + 0.35 * sin(TIME * 1.3 + cell * 2.1);
            return (1.0 - smoothstep(width, width * 2.2, d)) * pulse;
        }

        void fragment() {
            float along = UV.x;
            float up = UV.y - 1.0;

            // Brightest at its foot, fading upward to less than half as bright, gone by its top; hung in slow folds that
            // sway and drift along it.
            float rise = (0.4 + 0.6 * exp(-max(up, 0.0) / 2.5)) * (1.0 - smoothstep(6.5, 10.0, up)) * smoothstep(-0.8, 0.0, up);
            float sway = along + sin(up * 0.3 + TIME * 0.35 + along * 0.07) * 1.6;
            float streaks = pow(wave(sway * 0.45 + TIME * 0.08, 1.0), 2.0) * 0.7 + pow(wave(sway * 1.3 - TIME * 0.15, 2.0), 3.0) * 0.5;
            float veil = (0.08 + streaks * 0.55) * rise;

            // Brighter round the waystones, every 64 m along a side and at its corners, as if hung from them.
            float to_stone = min(abs(along - round(along / 64.0) * 64.0), abs(corner - abs(along)));
            veil *= 1.0 + 1.3 * exp(-to_stone * to_stone / 8.0);

            // Further off it's thinner on the screen and its foot is often behind the land, so it's drawn stronger there,
            // to be seen from as far as it's meant to be (most of all by day, against a bright sky).
            veil *= 1.0 + (1.6 - night) * smoothstep(15.0, 90.0, length(VERTEX));

            // A thin bright line where it meets the ground, and the runes just above it.
            float foot = exp(-abs(up) / 0.15) * 0.35;
            float marks = runes(along, up) * 0.6;

            // Motes of light drifting up through it.
            vec2 m = vec2(along / 1.3, (up - TIME * 0.45) / 1.7);
            vec2 cell = floor(m);
            float roll = hash(cell + vec2(17.0, 3.0));
            vec2 centre = vec2(0.25 + 0.5 * hash(cell + vec2(5.0, 9.0)), 0.25 + 0.5 * hash(cell + vec2(1.0, 13.0)));
            float mote = length((fract(m) - centre) * vec2(1.3, 1.7));
            float motes = step(0.7, roll) * (1.0 - smoothstep(0.025, 0.07, mote)) * (0.6 + 0.4 * sin(TIME * 2.0 + roll * 40.0))
                * (1.0 - smoothstep(3.0, 8.0, up)) * step(0.0, up);

            // Rings of light spreading round where a player meets it.
            float near = distance(world_position, player + vec3(0.0, 1.0, 0.0));
            float ripple = (1.0 - smoothstep(1.0, 6.0, near)) * (0.5 + 0.5 * sin(near * 7.0 - TIME * 5.0)) * smoothstep(-0.3, 0.3, up);

            // Pale blue, with patches of gold drifting along it, and gold at its foot.
            float gold = smoothstep(0.55, 0.9, wave(along * 0.11 - TIME * 0.03, 3.0)) * 0.8 + (1.0 - smoothstep(0.0, 1.2, up)) * 0.4;
            vec3 colour = mix(vec3(0.22, 0.52, 1.0), vec3(1.0, 0.68, 0.22), clamp(gold, 0.0, 1.0));

            float glow = veil + foot + marks + motes + ripple * 0.45;

            // Its ends fade out, and it's soft where it meets the ground, a stone or a wall, not a hard line. (The
            // OpenGL fallback keeps depth from 0 to 1 where the others keep it from -1 to 1.)
            glow *= 1.0 - smoothstep(85.0, 118.0, abs(UV2.x));
            float depth = texture(depth_texture, SCREEN_UV).x;
        #if CURRENT_RENDERER == RENDERER_COMPATIBILITY
            vec3 ndc = vec3(SCREEN_UV, depth) * 2.0 - 1.0;
        #else
            vec3 ndc = vec3(SCREEN_UV * 2.0 - 1.0, depth);
        #endif
            vec4 scene = INV_PROJECTION_MATRIX * vec4(ndc, 1.0);
            float behind = -scene.z / scene.w + VERTEX.z;
            glow *= clamp(behind / 0.4, 0.0, 1.0);

            // The mist swallows it with distance as it does the land; it's light, so it shines brighter at night.
            glow *= 1.0 - haze(length(VERTEX)).a;
            // Right up against it, it's only a faint shimmer that hardly dims what's behind it, so a player standing at
            // the edge, or passing through, sees the land clearly rather than through a pale wash.
            float close = smoothstep(0.2, 4.0, length(VERTEX));
            glow *= strength;
            ALBEDO = colour * glow * mix(0.75, 0.95, night) * mix(0.2, 1.0, close);
            ALPHA = clamp(glow * mix(0.6, 0.1, night), 0.0, 0.6) * mix(0.05, 1.0, close);
        }
        """;

    private readonly FreeZoneWard _ward = new();
    private readonly MeshInstance3D[] _ribbons = new MeshInstance3D[4];
    private readonly Vector3[] _builtAt = new Vector3[4];
    private readonly double[] _builtWhen = new double[4];
    private readonly long[] _builtOnLand = new long[4];
    private long _land;

    private GameClient _client = null!;
    private Action<string> _notify = null!;
    private ShaderMaterial _material = null!;
    private int?[] _tops = Array.Empty<int?>();
    private float _glow = 0.25f;
    private float _underground;
    private (string Words, double At)? _then;

    public void Initialize(GameClient client, Action<string> notify)
    {
        _client = client;
        _notify = notify;
        client.ChunkArrived += _ => _land++;
        client.BlockChanged += (_, _) => _land++;
    }

    /// <summary>How dark it is outside somewhere built up, 0 by day or out in the wild and 1 at full dark.</summary>
    public void SetNightGlow(float glow) => _glow = glow;

    public override void _Ready()
    {
        _material = new ShaderMaterial { Shader = new Shader { Code = Haze.Into(WardShader) } };
        _material.SetShaderParameter("corner", Half);
        for (int i = 0; i < 4; i++)
        {
            _ribbons[i] = new MeshInstance3D
            {
                Name = $"Ward{i}",
                MaterialOverride = _material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            AddChild(_ribbons[i]);
            _builtWhen[i] = double.NegativeInfinity;
        }
    }

    public override void _Process(double delta)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        Camera3D? camera = _client.IsReady ? GetViewport().GetCamera3D() : null;
        if (camera is null)
        {
            foreach (MeshInstance3D ribbon in _ribbons)
            {
                ribbon.Visible = false;
            }
            return;
        }

        Warn(now);

        Vector3 eye = camera.GlobalPosition;
        float inside = MathF.Abs(WorldLayout.MetresInsideFreeZone(eye.X, eye.Z));
        if (inside >= SeenFrom)
        {
            foreach (MeshInstance3D ribbon in _ribbons)
            {
                ribbon.Visible = false;
            }
            return;
        }

        BlockPos at = BlockPos.FromMeters(eye.X, eye.Y, eye.Z);
        int depth = _client.World.HighestNaturalSolid(at.X, at.Z) is { } top ? top - at.Y : 0;
        _underground = Mathf.MoveToward(_underground, depth > UndergroundBlocks ? 1f : 0f, (float)delta * 2f);

        float distance = 0.3f * Mathf.SmoothStep(ClearWithin, Reach, inside) + 0.7f * Mathf.SmoothStep(110f, SeenFrom, inside);
        float strength = (1f - distance) * (1f - _underground);
        var player = _client.LocalBody.Position;
        _material.SetShaderParameter("strength", strength);
        _material.SetShaderParameter("night", Mathf.Clamp((_glow - 0.25f) / 0.75f, 0f, 1f));
        _material.SetShaderParameter("player", new Vector3(player.X, player.Y, player.Z));

        for (int side = 0; side < 4; side++)
        {
            (float along, float across) = Nearest(side, eye);
            bool shown = strength > 0.001f && MathF.Sqrt(along * along + across * across) < SeenFrom;
            _ribbons[side].Visible = shown;
            if (!shown)
            {
                continue;
            }

            // Re-read the land as you move along it or a block changes under it.
            if (eye.DistanceTo(_builtAt[side]) > BuildAgainAfter || now - _builtWhen[side] > BuildAgainEvery && _land != _builtOnLand[side])
            {
                Build(side, eye);
                _builtAt[side] = eye;
                _builtWhen[side] = now;
                _builtOnLand[side] = _land;
            }
        }
    }

    private void Warn(double now)
    {
        var at = _client.LocalBody.Position;
        WardNotice notice = _ward.Update(at.X, at.Z, now);
        if (notice != WardNotice.None)
        {
            IReadOnlyList<string> words = FreeZoneWard.Words(notice);
            _notify(words[0]);
            _then = words.Count > 1 ? (words[1], now + SecondNoticeAfter) : null;
        }
        else if (_then is (var words, var atTime) && now >= atTime)
        {
            _notify(words);
            _then = null;
        }
    }

    /// <summary>How far along a side and how far across from it the point is, along the nearer segment.</summary>
    private static (float Along, float Across) Nearest(int side, Vector3 at)
    {
        bool xSide = side >= 2;
        float along = xSide ? at.X : at.Z;
        float across = xSide ? at.Z : at.X;
        float edge = side is 0 or 2 ? Half : -Half;
        return (MathF.Max(0f, MathF.Abs(along) - Half), across - edge);
    }

    private void Build(int side, Vector3 eye)
    {
        float along = Math.Clamp(side < 2 ? eye.Z : eye.X, -Half, Half);
        float from = MathF.Max(-Half, MathF.Floor((along - Reach) / Step) * Step);
        float to = MathF.Min(Half, MathF.Ceiling((along + Reach) / Step) * Step);
        int across = (int)MathF.Round((to - from) / Step) + 1;

        // Just up the face of the wall (at the inner surface of the layer, where ward_glow is 1), the tiny amount it can
        // be proud of it without poking through the other way; a tenth of a centimetre is too fine for the depth
        // buffer there, so the ends of the first and last wards show at the corners.
        float wall = (side is 0 or 2 ? Half : -Half) + 0.013f;
        int first = side is 0 or 2 ? 3600 - 1 : -3600 - 1;
        var vertices = new Vector3[across * 2];
        var uv = new Vector2[across * 2];
        var uv2 = new Vector2[across * 2];
        var normals = new Vector3[across * 2];
        Vector3 outward = side < 2 ? Vector3.Right : Vector3.Back;
        var triangles = new int[(across - 1) * 6];
        float down = eye.Y - 3f;

        int start = ReadTops(first, from - 2f, to + 2f, alongZ: side < 2);
        for (int i = 0; i < across; i++)
        {
            float distance = from + i * Step;
            float? ground = LowestGround(start, distance);
            float foot = (ground ?? down + 1f) - 1f;
            down = foot;

            (float x, float z) = side < 2 ? (wall, distance) : (distance, wall);
            vertices[i * 2] = new Vector3(x, foot, z);
            vertices[i * 2 + 1] = new Vector3(x, foot + Height, z);
            uv[i * 2] = new Vector2(distance, 0f);
            uv[i * 2 + 1] = new Vector2(distance, Height);
            uv2[i * 2] = uv2[i * 2 + 1] = new Vector2(distance - along, 0f);
            normals[i * 2] = normals[i * 2 + 1] = outward;

            if (i > 0)
            {
                (triangles[(i - 1) * 6], triangles[(i - 1) * 6 + 1], triangles[(i - 1) * 6 + 2],
                    triangles[(i - 1) * 6 + 3], triangles[(i - 1) * 6 + 4], triangles[(i - 1) * 6 + 5]) =
                    ((i - 1) * 2, i * 2, (i - 1) * 2 + 1, (i - 1) * 2 + 1, i * 2, i * 2 + 1);
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        arrays[(int)Mesh.ArrayType.TexUV2] = uv2;
        arrays[(int)Mesh.ArrayType.Index] = triangles;

        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
        _ribbons[side].Mesh = mesh;
    }

    /// <summary>The top of the land at each 50 cm stretch of one side of the wall, to make its shape by.</summary>
    private int ReadTops(int across, float from, float to, bool alongZ)
    {
        int at = (int)MathF.Floor(from / Size);
        int count = (int)MathF.Floor(to / Size) - at + 1;
        if (_tops.Length < count)
        {
            _tops = new int?[count];
        }

        // Two blocks the other way over, since land between them is where a player would stand.
        for (int i = 0; i < count; i++)
        {
            int? highest = null;
            for (int across2 = across; across2 <= across + 1; across2++)
            {
                int x = alongZ ? across2 : at + i;
                int z = alongZ ? at + i : across2;
                if (_client.World.HighestNaturalSolid(x, z) is { } top)
                {
                    // Under water, from the sea's floor rather than the glassy surface.
                    while (_client.Blocks[_client.World.GetBlock(new BlockPos(x, top + 1, z))].IsLiquid)
                    {
                        top++;
                    }
                    highest = highest is { } other ? Math.Min(other, top) : top;
                }
            }
            _tops[i] = highest;
        }
        return at;
    }

    private float? LowestGround(int first, float along)
    {
        int? lowest = null;
        int at = (int)MathF.Floor((along - 2f) / Size) - first;
        for (int i = Math.Max(0, at); i <= Math.Min((int)MathF.Floor((along + 2f) / Size) - first, _tops.Length - 1); i++)
        {
            if (_tops[i] is { } top)
            {
                lowest = lowest is { } other ? Math.Min(other, top) : top;
            }
        }
        return lowest is { } y ? (y + 1) * Size : null;
    }
}
