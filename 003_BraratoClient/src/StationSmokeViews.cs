using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>Every station flue the world reports as smoking, drawn as a particle plume
/// whose look follows the kind of smoke.</summary>
public partial class StationSmokeViews : Node3D
{
    /// <summary>
    /// The kind is kept beside each plume so that a change of kind can be spotted and the plume
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<BlockPos, (SmokeKind Kind, CpuParticles3D Plume)> _plumes = new();
    /// <summary>
    /// Used as the particles' gravity, so puffs accelerate steadily sideways and slightly upward as
    /// they age, rather than falling.
    /// </summary>
    private static readonly Vector3 Wind = new(0.14f, 0.06f, 0.055f);
    /// <summary>
    /// One quad shared by every plume, built the first time it is needed.
    /// </summary>
    private QuadMesh? _puff;

    private GameClient _client = null!;
    private StationViews? _stations;
    private const int ChimneyBlocks = 4;

    /// <param name="stations">The station models, so a flue's smoke comes from
    /// where they set it.</param>
    public void Initialize(GameClient client, StationViews? stations = null)
    {
        _client = client;
        _stations = stations;
        client.SmokeChanged += Refresh;
    }

    private void Refresh()
    {
        var wanted = new Dictionary<BlockPos, SmokeKind>();
        foreach (var (station, kind) in _client.Smoke)
        {
            // A None kind counts as not smoking, so it never gets a plume.
            if (kind != SmokeKind.None) wanted[station] = kind;
        }

        // A flue the world no longer smokes, or now smokes differently, is put out.
        foreach (var (station, (kind, plume)) in _plumes.ToList())
        {
            if (!wanted.TryGetValue(station, out var now) || now != kind)
            {
                Stop(plume);
                // Removing here is allowed because the loop walks a ToList copy.
                _plumes.Remove(station);
            }
        }

        foreach (var (station, kind) in wanted)
        {
            // A plume whose kind changed was removed above, so it is rebuilt here with the new
            // look. An unchanged one keeps running.
            if (!_plumes.ContainsKey(station)) _plumes[station] = (kind, Plume(station, kind));
        }
    }

    private CpuParticles3D Plume(BlockPos station, SmokeKind kind)
    {
        // The column stands on its top block, so each block it climbs puts the
        // plume a notch higher. A block that is not built and solid stops the climb.
        var top = station;
        for (int i = 0; i < ChimneyBlocks; i++)
        {
            if (_client.Blocks[_client.World.GetBlock(top.Offset(0, 1, 0))] is not { Built: true, IsSolid: true }) break;
            top = top.Offset(0, 1, 0);
        }
        // Block coordinates are scaled by this size. For block (2, 3, 4) the fallback mouth is at
        // (1.25, 2.025, 2.25), and the emission sphere radius is 0.075.
        var thick = 0.5f;
        var (colour, density) = FlueDrawing.Puff(kind);
        // Kinds not listed here get the thinnest, shortest-lived plume.
        var (amount, lifetime) = kind switch
        {
            SmokeKind.Dark => (28, 7d),
            SmokeKind.Yellow => (24, 6d),
            _ => (12, 5d),
        };

        var curve = new Curve();
        // Eased in over the first stretch, so a puff appears opening rather than full-size.
        curve.AddPoint(new Vector2(0f, 0.25f));
        curve.AddPoint(new Vector2(1f, 1f));

        var plume = new CpuParticles3D
        {
            Mesh = Puff(),
            Amount = amount,
            Lifetime = lifetime,
            Direction = Vector3.Up,
            Spread = 12f,
            InitialVelocityMin = 0.35f,
            InitialVelocityMax = 0.7f,
            Gravity = Wind,
            ScaleAmountMin = 0.8f,
            ScaleAmountMax = 1.2f,
            ScaleAmountCurve = curve,
            ColorRamp = Fading(colour, density),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = thick * 0.15f,
        };
        // The mouth is where the station set it; without one, just above the top block.
        plume.Position = (_stations?.SmokeFrom(station) is { } mouth ? (Vector3)mouth + new Vector3(0f, 0.05f, 0f)
                                                                     : new Vector3((top.X + 0.5f) * thick, (top.Y + 1.05f) * thick, (top.Z + 0.5f) * thick));
        plume.Emitting = true;
        AddChild(plume);
        return plume;
    }

    private void Stop(CpuParticles3D plume)
    {
        plume.Emitting = false;
        // Puffs already out keep drifting after emission stops, so the node is freed only once the
        // last of them has lived out its lifetime, plus half a second.
        GetTree().CreateTimer(plume.Lifetime + 0.5).Timeout += plume.QueueFree;
    }

    private QuadMesh Puff()
    {
        if (_puff is not null) return _puff;
        // The texture is a white radial fade. Each particle's ramp colour supplies the tint,
        // because vertex colour is used as albedo.
        var gradient = new Gradient { Colors = [Colors.White, new(Colors.White, 0f)] };
        var noise = new GradientTexture2D
        {
            Gradient = gradient,
            Width = 64,
            Height = 64,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new(0.5f, 0.5f),
            FillTo = new(0.5f, 0f),
        };
        // Particle billboarding turns every quad toward the camera. Keeping the scale lets the
        // scale curve still grow each puff.
        return _puff = new QuadMesh
        {
            Size = new(2f, 2f),
            Material = new StandardMaterial3D
            {
                AlbedoTexture = noise,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                VertexColorUseAsAlbedo = true,
                Roughness = 1f,
            },
        };
    }

    /// <summary>Transparent at both ends, at full thickness just after the start, so a
    /// puff fades in quickly and thins out slowly.</summary>
    private static Gradient Fading(Color colour, float thick)
    {
        var gradient = new Gradient { Colors = [new(colour, 0f), new(colour, 0f)] };
        // Peak opacity is the kind's density, reached at 12% of a puff's life.
        gradient.AddPoint(0.12f, new(colour, thick));
        return gradient;
    }
}
