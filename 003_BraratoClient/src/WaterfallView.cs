using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Net;
using Godot;
using GNode3D = Godot.Node3D;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// Dresses the falls. Two things greet the eye: a sheet of water on the ledge's face, in
/// the water material, and a spray cone on the pool, mist and droplets. Where the falls are
/// comes from <see cref="WaterFalls" />, so this view decides nothing about where there are
/// falls.
/// </summary>
public partial class WaterfallView : GNode3D
{
    private const double LookEvery = 0.5;

    private ChunkRenderer? _renderer;

    private readonly Dictionary<ChunkPos, FallFace[]> _faces = [];
    private readonly Dictionary<(int, int, int, int, int), GNode3D> _spray = [];
    private readonly Dictionary<(int, int, int, int, int), MeshInstance3D> _sheets = [];
    private GameClient? _client;
    private bool _changed;
    private List<Waterfall> _falls = [];
    private double _now;
    private double _nextLook;

    // The puff meshes, built once and shared by every emitter.
    private QuadMesh? _mist;
    private QuadMesh? _droplets;

    /// <summary>
    /// The falls grouped from the drawn faces.
    /// </summary>
    public IReadOnlyList<Waterfall> Falls => _falls;

    /// <summary>
    /// Hands the view over before it enters the tree, as the other views: the client that
    /// has the head and the world, and the renderer that has the faces and the water
    /// variants.
    /// </summary>
    public void Initialize(GameClient client, ChunkRenderer renderer)
    {
        _client = client;
        _renderer = renderer;
    }

    /// <summary>
    /// Sets the fall faces drawn in a chunk; none drops the chunk.
    /// </summary>
    public void SetChunk(ChunkPos position, IReadOnlyList<FallFace> faces)
    {
        if (faces.Count == 0)
        {
            // Remove is false when the chunk had no faces, and |= keeps an earlier true, so an
            // unchanged set causes no regroup.
            _changed |= _faces.Remove(position);
            return;
        }

        // The faces are copied, so later changes to the caller's list are not seen here.
        _faces[position] = faces.ToArray();
        _changed = true;
    }

    /// <summary>
    /// Drops a chunk's faces.
    /// </summary>
    public void ClearChunk(ChunkPos position) => _changed |= _faces.Remove(position);

    /// <summary>
    /// Drops the faces of every chunk in a column.
    /// </summary>
    public void ClearColumn(int x, int z)
    {
        // The keys are taken first, because removing from the dictionary while walking its keys
        // would throw.
        foreach (ChunkPos position in _faces.Keys.Where(p => p.X == x && p.Z == z).ToList())
        {
            _changed |= _faces.Remove(position);
        }
    }

    public override void _Process(double delta)
    {
        _now += delta;
        // Initialize must have run before the first frame, since _client is used unchecked.
        if (!_client!.IsReady)
        {
            return;
        }

        if (_changed)
        {
            _changed = false;
            int grew = _falls.Count;
            _falls = WaterFalls.Group(_faces.SelectMany(
                p => p.Value.Select(face => (p.Key, face))));
            // Both read the regrouped _falls, so they must come after the regroup.
            UpdateSpray();
            UpdateSheets();

            // Say how much there is, so that a fall that does not show can be looked for.
            _nextLook = 0;
            // grew holds the count before the regroup. The line is printed only when the count
            // changed, and Count > 0 gives MaxBy a fall to return.
            if (_falls.Count != grew && _falls.Count > 0)
            {
                Waterfall highest = _falls.MaxBy(f => f.Height);
                GD.Print(FormattableString.Invariant(
                    $"Waterfalls: {_falls.Count} in the chunks drawn, the tallest {highest.Height:0.#} m and {highest.HalfWidth * 2:0.#} m wide at ({highest.Middle.X:0.#}, {highest.Middle.Y:0.#}, {highest.Middle.Z:0.#})."));
            }
        }

        // The falls nearest the head go to the renderer, twice a second rather than each
        // frame.
        if (_now < _nextLook)
        {
            return;
        }

        // _nextLook is set to zero after each regroup, so new falls reach the renderer in that
        // same frame. _now still grew while the client was not ready.
        _nextLook = _now + LookEvery;
        Vector3 eye = _client.LocalBody.EyePosition;
        // Squared distance gives the same order as distance without a root. At most eight go out,
        // and an empty list when there are none.
        var near = _falls.OrderBy(f => Vector3.DistanceSquared(f.Middle, eye)).Take(8).ToList();
        _renderer!.SetFalls(near);
    }

    /// <summary>
    /// Rebuilds every sheet, as when the water material changes.
    /// </summary>
    public void SetWater()
    {
        foreach (MeshInstance3D sheet in _sheets.Values)
        {
            sheet.QueueFree();
        }

        _sheets.Clear();
        UpdateSheets();
    }

    /// <summary>
    /// Builds, redresses, or drops the sheets, by the same key as the mist.
    /// </summary>
    private void UpdateSheets()
    {
        // With no such variant, nothing is wanted, so every sheet is dropped and none is built.
        ShaderMaterial? material = _renderer!.WaterVariant("FALL_SHEET");
        Dictionary<(int, int, int, int, int), Waterfall> wanted = material is null
            ? []
            : _falls.GroupBy(KeyOf).ToDictionary(g => g.Key, g => g.First());

        // A copy is walked so that entries can be removed inside the loop.
        foreach ((var key, MeshInstance3D node) in _sheets.ToList())
        {
            if (!wanted.ContainsKey(key))
            {
                node.QueueFree();
                _sheets.Remove(key);
            }
        }

        BlockType water = _client!.Blocks.ByKey("water");
        // The alpha is forced to 1 whatever the block colour holds.
        var colour = new Color(water.ColorRgba.X, water.ColorRgba.Y, water.ColorRgba.Z, 1f);
        foreach ((var key, Waterfall fall) in wanted)
        {
            // A sheet already under this key is kept as built, whatever the fall's size now is.
            // Only SetWater rebuilds them all.
            if (_sheets.ContainsKey(key))
            {
                continue;
            }

            var node = new MeshInstance3D
            {
                Mesh = SurfaceArrays.From(WaterSheets.Fall(fall), colour, water.Id).ToArrayMesh(),
                MaterialOverride = material,
                Position = new Godot.Vector3(fall.Middle.X, fall.Middle.Y, fall.Middle.Z),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };

            // The way the water flows, for the shader.
            node.SetInstanceShaderParameter("sheet_facing", new Vector2(fall.Facing.X, fall.Facing.Y));
            AddChild(node);
            _sheets[key] = node;
        }
    }

    /// <summary>
    /// The key of a fall: its middle in half blocks and its facing, so that two falls at
    /// the same ledge are one and the same.
    /// </summary>
    private static (int, int, int, int, int) KeyOf(Waterfall fall)
    {
        // Example: a middle X of 10.26 gives 20.52, which rounds to 21. MathF.Round sends halves
        // to even, so 10.25 gives 20.5 and then 20. The facing casts truncate toward zero.
        const float Span = 0.5f;
        return ((int)MathF.Round(fall.Middle.X / Span),
            (int)MathF.Round(fall.Middle.Y / Span),
            (int)MathF.Round(fall.Middle.Z / Span),
            (int)fall.Facing.X, (int)fall.Facing.Y);
    }

    /// <summary>
    /// Puts a cone up at each fall that has none; when a fall is gone its cone is faded to
    /// nothing rather than dropped, so it does not vanish at once.
    /// </summary>
    private void UpdateSpray()
    {
        const float Span = 0.5f;
        var wanted = new Dictionary<(int, int, int, int, int), Waterfall>();
        foreach (Waterfall fall in _falls)
        {
            // This must build the same key as KeyOf, or sheets and spray would not pair up. TryAdd
            // keeps the first fall under a key, as First does there.
            wanted.TryAdd(((int)MathF.Round(fall.Middle.X / Span),
                (int)MathF.Round(fall.Middle.Y / Span),
                (int)MathF.Round(fall.Middle.Z / Span),
                (int)fall.Facing.X, (int)fall.Facing.Y), fall);
        }

        foreach (((int, int, int, int, int) key, GNode3D node) in _spray.ToList())
        {
            if (!wanted.ContainsKey(key))
            {
                Fade(node);
                _spray.Remove(key);
            }
        }

        foreach (((int, int, int, int, int) key, Waterfall fall) in wanted)
        {
            if (!_spray.ContainsKey(key))
            {
                _spray[key] = Spray(fall);
            }
        }
    }

    /// <summary>
    /// A cone at a fall's foot: white mist on the pool, a thinner mist clinging to the
    /// cliff and droplets flung above the pool. The emitter stands on the pool, turned
    /// square to the ledge.
    /// </summary>
    private GNode3D Spray(Waterfall fall)
    {
        // Away from the ledge along the flow: the cone is where the water lands, not at
        // the crest.
        var away = new Godot.Vector3(fall.Facing.X, 0f, fall.Facing.Y);
        // Up crossed with away lies flat and square to the flow. Away (1,0,0) gives side (0,0,-1).
        Godot.Vector3 side = Godot.Vector3.Up.Cross(away);
        Godot.Vector3 foot = new Godot.Vector3(fall.Middle.X, fall.Middle.Y, fall.Middle.Z)
            + away * 0.8f;
        // A 10 m fall gives 0.5. A 4 m fall gives 0.2, held at .35, and a 40 m fall gives 2, held
        // at 1.4.
        var gain = Math.Clamp(fall.Height / 20f, .35f, 1.4f);
        float width = fall.HalfWidth * 2;

        // Counts grow with full width and gain. The mist on a 4 m wide, 10 m fall has (90 + 104) *
        // 0.5 = 97 particles. Each Preprocess equals its Lifetime, so a new cone shows already
        // full.
        var emitter = new GNode3D { Position = foot };

        // The basis turns the emitters square to the ledge; the curve grows each particle
        // over its life.
        var Rauf = new Basis(side, Godot.Vector3.Up, away);
        // One curve and one basis are shared by all three emitters of the cone.
        var Kurve = new Curve();
        Kurve.AddPoint(new Vector2(0, 0.35f));
        Kurve.AddPoint(new Vector2(0.5f, 0.85f));
        Kurve.AddPoint(new Vector2(1, 1.1f));

        // White mist on the pool.
        var mist = new CpuParticles3D
        {
            Mesh = Mist(),
            Amount = (int)Math.Clamp((90 + 26 * width) * gain, 60, 520),
            Lifetime = 8,
            Preprocess = 8,
            Direction = new Godot.Vector3(0, 1, .8f),
            Spread = 55,
            InitialVelocityMin = .9f * gain,
            InitialVelocityMax = 3f * gain,
            Gravity = new Godot.Vector3(0.1f, 0.25f, 0.12f),
            DampingMin = .25f,
            DampingMax = .5f,
            ScaleAmountMin = .9f * (.6f + .4f * gain),
            ScaleAmountMax = 1.7f * (.6f + .4f * gain),
            ScaleAmountCurve = Kurve,
            AngleMin = 0,
            AngleMax = 360,
            ColorRamp = Fading(new Color(.96f, .97f, .98f), .36f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Godot.Vector3(fall.HalfWidth + .8f, .6f, 1.5f),
            Basis = Rauf,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,

            // Drawn back to front, so nearer mist lies over farther mist.
            DrawOrder = CpuParticles3D.DrawOrderEnum.ViewDepth,
            Emitting = true,
        };
        emitter.AddChild(mist);

        // A thinner mist clinging to the cliff behind, drifting up it.
        var cling = new CpuParticles3D
        {
            Mesh = Mist(),
            Position = Godot.Vector3.Up * (fall.Height * 0.15f) + away * 0.3f,
            Amount = (int)Math.Clamp((40 + 12 * width) * gain, 30, 240),
            Lifetime = 7,
            Preprocess = 7,
            Direction = new Godot.Vector3(0, 1, 0.25f),
            Spread = 30,
            InitialVelocityMin = 0.3f * gain,
            InitialVelocityMax = 1.1f * gain,
            Gravity = new Godot.Vector3(0.05f, 0.15f, 0.05f),
            DampingMin = 0.2f,
            DampingMax = 0.4f,
            ScaleAmountMin = 0.7f,
            ScaleAmountMax = 1.3f,
            ScaleAmountCurve = Kurve,
            AngleMin = 0,
            AngleMax = 360,
            ColorRamp = Fading(new Color(.96f, .97f, .98f), .2f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Godot.Vector3(fall.HalfWidth + .4f, fall.Height * .15f, 0.6f),
            Basis = Rauf,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            DrawOrder = CpuParticles3D.DrawOrderEnum.ViewDepth,
            Emitting = true,
        };
        emitter.AddChild(cling);

        // Droplets flung above the pool, falling back to it.
        var drops = new CpuParticles3D
        {
            Mesh = Droplets(),
            Amount = (int)Math.Clamp((40 + 16 * width) * gain, 30, 260),
            Lifetime = 1.4,
            Preprocess = 1.4,
            Direction = new Godot.Vector3(0, 1, 0.75f),
            Spread = 40,
            InitialVelocityMin = 2.5f * gain,
            InitialVelocityMax = 6.5f * gain,
            Gravity = new Godot.Vector3(0, -7.5f, 0),
            ScaleAmountMin = .6f,
            ScaleAmountMax = 1.4f,
            AngleMin = 0,
            AngleMax = 360,
            ColorRamp = Fading(new Color(.96f, .97f, .98f), .45f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Godot.Vector3(fall.HalfWidth, .2f, .5f),
            Basis = Rauf,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            DrawOrder = CpuParticles3D.DrawOrderEnum.ViewDepth,
            Emitting = true,
        };
        emitter.AddChild(drops);
        AddChild(emitter);
        return emitter;
    }

    /// <summary>
    /// Stops a cone's emitters, so nothing new comes out, and frees the cone a few seconds
    /// later.
    /// </summary>
    private void Fade(GNode3D node)
    {
        foreach (CpuParticles3D emitter in node.GetChildren().OfType<CpuParticles3D>())
        {
            emitter.Emitting = false;
        }

        // The timer belongs to the scene tree, so it fires though the cone is no longer in _spray.
        GetTree().CreateTimer(5).Timeout += node.QueueFree;
    }

    /// <summary>
    /// Built on first use, then shared by every cone.
    /// </summary>
    private QuadMesh Mist() => _mist ??= Puff(4.5f, 128, .45f, .7f);

    private QuadMesh Droplets() => _droplets ??= Puff(.7f, 64, .8f, .2f);

    /// <summary>
    /// One puff on a particle billboard: a soft round of white broken up by noise, lit
    /// from behind.
    /// </summary>
    private static QuadMesh Puff(float metres, int texels, float grain, float backlight)
    {
        // The fixed seed gives every puff the same pattern. Frequency is scaled by 128 / texels so
        // the lumps cover the same share of the puff at any size: 64 texels give 0.12.
        var noise = new FastNoiseLite
        {
            Seed = 4127,
            Frequency = .06f * (128f / texels),
            FractalOctaves = 4,
            NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex,
        };

        var image = Image.CreateEmpty(texels, texels, false, Image.Format.Rgba8);
        for (var row = 0; row < texels; row++)
        {
            for (var column = 0; column < texels; column++)
            {
                // Texel centres are mapped to -1..1; column 0 of 128 becomes -0.992.
                var x = (column + .5f) / texels * 2 - 1;
                var z = (row + .5f) / texels * 2 - 1;
                // 1 at the centre, 0 on and beyond the inscribed circle, so the corners are clear.
                var round = Math.Clamp(1 - MathF.Sqrt(x * x + z * z), 0, 1);
                // Noise in -1..1 is moved to 0..1.
                var lump = noise.GetNoise2D(column, row) * .5f + .5f;
                // Grain 0 leaves the plain round falloff. With grain .8, a lump of 0 keeps 0.2 of
                // the opacity, and a lump of 1 gives 1.48, held at 1.
                var opacity = MathF.Pow(round, 1.6f)
                    * Math.Clamp(1 - grain + grain * lump * 1.6f, 0, 1);
                image.SetPixel(column, row, new Color(1, 1, 1, opacity));
            }
        }

        // Mipmaps keep small, distant puffs from shimmering.
        image.GenerateMipmaps();
        return new QuadMesh
        {
            Size = new Vector2(metres, metres),
            Material = new StandardMaterial3D
            {
                AlbedoTexture = ImageTexture.CreateFromImage(image),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,

                // Tinted by the particles' colour ramp, lit from behind.
                VertexColorUseAsAlbedo = true,
                Roughness = 1,
                BacklightEnabled = true,
                Backlight = new Color(backlight, backlight, backlight),

                // Fades where it meets geometry, so no hard edge shows.
                ProximityFadeEnabled = true,
                ProximityFadeDistance = 1.2f,

                // Receives shadows, and draws after other transparent surfaces.
                DisableReceiveShadows = false,
                RenderPriority = 1,
            },
        };
    }

    /// <summary>
    /// The colour over a particle's life: clear at birth and at death.
    /// </summary>
    private static Gradient Fading(Color colour, float thick)
    {
        var gradient = new Gradient();
        // These are indices of the two points a new Gradient starts with, at offsets 0 and 1.
        gradient.SetColor(0, new Color(colour, 0));
        gradient.SetColor(1, new Color(colour, 0));

        // Thick soon after birth, thinner by the middle of its life.
        gradient.AddPoint(.15f, new Color(colour, thick));
        gradient.AddPoint(.55f, new Color(colour, thick * .6f));
        return gradient;
    }
}
