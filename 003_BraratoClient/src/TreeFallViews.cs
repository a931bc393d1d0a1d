using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The felled tree's timber falling and lying, until its wood has gone the way the
/// world takes it. The fall is the trunk the server peeled off, drawn turning about
/// a hinge at the stump's top on the side it falls to:
/// gather speed out of the stump, thud on the ground, tilt back, rest, sink, remove.
/// The dust that goes with it is <see cref="MiningEffects"/>'s.
/// </summary>
public partial class TreeFallViews : Node3D
{
    private const double FallSeconds = 1.9, ReboundSeconds = 0.4, ReboundAngle = 0.07f, LieSeconds = 4, SinkSeconds = 0.6;
    private readonly List<Falling> _falling = [];
    private GameClient _client = null!;
    private ChunkRenderer _renderer = null!;
    private MiningEffects _effects = null!;
    private Action<Vector3, float> _shake = null!;

    public void Initialize(GameClient client, ChunkRenderer renderer, MiningEffects effects, Action<Vector3, float> shake)
    {
        _client = client;
        _renderer = renderer;
        _effects = effects;
        _shake = shake;
        client.TreeFell += OnTreeFell;
    }

    public override void _Process(double delta)
    {
        // Copied, because finished trees are removed inside the loop.
        foreach (var tree in _falling.ToList())
        {
            tree.Age += delta;
            double angle;
            switch (tree.Age)
            {
                case < FallSeconds:
                    // Halfway through in time, the tree is only a quarter of the way over (22.5°).
                    var t = tree.Age / FallSeconds; angle = Math.PI / 2 * t * t;  // letting go: it gains on its way
                    break;
                default:
                    if (!tree.Landed)
                    {
                        // Runs once, on the first frame at or past FallSeconds, even if a long
                        // frame skips past it.
                        tree.Landed = true; Land(tree);
                    }
                    // Over 0.4 s, sin(π·settle) rises to 1 and back to 0, so the trunk lifts up to
                    // 0.07 rad and lies flat again. Settle is capped at 1, so it stays flat.
                    var settle = Math.Min(1.0, (tree.Age - FallSeconds) / ReboundSeconds);
                    angle = Mathf.Pi / 2 - ReboundAngle * Math.Sin(Math.PI * settle);  // shaken back upright a little
                    break;
            }

            tree.Pivot.Basis = new Basis(tree.Axis, (float)angle);
            // Once it has lain a while, the timber sinks into the ground and is gone.
            var lying = tree.Age - FallSeconds - LieSeconds;
            if (lying > 0)
            {
                // Drops 0.6 m over SinkSeconds.
                tree.Pivot.Position = tree.Hinge - new Vector3(0, (float)(lying / SinkSeconds) * 0.6f, 0);
            }

            // Gone 6.5 s after the fall began.
            if (lying > SinkSeconds)
            {
                tree.Pivot.QueueFree();
                _falling.Remove(tree);
            }
        }
    }

    private void OnTreeFell(TreeFellMessage fell)
    {
        var direction = new Vector3(fell.DirectionX, 0, fell.DirectionZ);
        // Top centre of the stump, pushed half a block toward the fall, then halved into metres.
        // E.g. base (10, 4, 6) falling +X: (11, 5, 6.5) × 0.5 = (5.5, 2.5, 3.25).
        var hinge = (new Vector3(fell.Base.X + 0.5f, fell.Base.Y + 1, fell.Base.Z + 0.5f) + direction * 0.5f) * 0.5f;
        var pivot = new Node3D { Position = hinge };
        pivot.AddChild(_renderer.DrawDetached(fell.Blocks, hinge, 1f, true));
        AddChild(pivot);
        // Length counts trunk blocks. Wood and Leaves are 0 where the tree has no such block.
        var trunk = fell.Blocks.Where(b => _client.Blocks[b.Item2].Trunk).ToList();
        // Turning about Up × direction by a positive angle tips the top toward the fall.
        _falling.Add(new Falling(pivot, hinge, Vector3.Up.Cross(direction).Normalized())
        {
            Base = fell.Base,
            Direction = (fell.DirectionX, fell.DirectionZ),
            Length = trunk.Count,
            Wood = trunk.Count > 0 ? trunk[0].Item2 : (ushort)0,
            Leaves = fell.Blocks.Where(b => _client.Blocks[b.Item2].IsFoliage).Select(b => b.Item2).FirstOrDefault()
        });
    }

    private void Land(Falling tree)
    {
        var (dx, dz) = tree.Direction;
        // Dust on every other block along the fall line, up to three past the trunk. E.g. length
        // 5: blocks 1, 3, 5 in wood, 7 in leaves, or in wood when there are none.
        for (var n = 1; n <= tree.Length + 3; n += 2)
        {
            var where = tree.Base.Offset(dx * n, 0, dz * n);
            var dust = n <= tree.Length || tree.Leaves == 0 ? tree.Wood : tree.Leaves;
            if (dust != 0)
            {
                _effects.Thud(where, dust);
            }
        }

        // Shake at mid-trunk; Length / 2 rounds down.
        var ground = tree.Base.Offset(dx * (tree.Length / 2), 0, dz * (tree.Length / 2));
        _shake(new Vector3(ground.X + 0.5f, ground.Y + 0.5f, ground.Z + 0.5f) * 0.5f, 1f);
    }

    private sealed class Falling(Node3D pivot, Vector3 hinge, Vector3 axis)
    {
        public Node3D Pivot { get; } = pivot;
        public Vector3 Hinge { get; } = hinge;
        public Vector3 Axis { get; } = axis;
        public BlockPos Base { get; init; }
        public (int X, int Z) Direction { get; init; }
        public int Length { get; init; }
        public ushort Wood { get; init; }
        public ushort Leaves { get; init; }
        public double Age { get; set; }
        public bool Landed { get; set; }
    }
}
