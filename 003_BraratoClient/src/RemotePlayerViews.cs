using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;
using G = Godot;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// Renders the other players the server knows about: a figure with a name label above it, put where
/// the server says it is, sampled a few ticks behind our estimate of the server's clock.
/// </summary>
public partial class RemotePlayerViews : Node3D
{
    private sealed class View
    {
        public View(Node3D root, Label3D name, PlayerFigure figure)
        {
            Root = root;
            Name = name;
            // Starting far in the past means a new figure does not count as having just climbed a
            // step, since our clock starts at zero and 0 - (-10) is well over 0.15.
            SteppedAt = -10;
            Figure = figure;
        }

        public Node3D Root { get; }
        public Label3D Name { get; }
        public PlayerFigure Figure { get; }
        public string? Held { get; set; }
        /// <summary>The worn gear the figure was last built in, so it is not rebuilt every time an
        /// appearance arrives.</summary>
        public string? Wearing { get; set; }
        public Vector3? Last { get; set; }
        /// <summary>How fast the figure is moving across the ground, in metres a second, smoothed.</summary>
        public float Speed { get; set; }
        public float Rise { get; set; }
        /// <summary>The rise this frame, unsmoothed, so a step can be told.</summary>
        public float RawRise { get; set; }
        /// <summary>For how long the figure has kept level.</summary>
        public double Level { get; set; }
        /// <summary>When this figure last climbed a step, on our own clock.</summary>
        public double SteppedAt { get; set; }
    }

    private readonly Dictionary<int, View> _views = new();
    private GameClient _client = null!;
    private double _clock;
    /// <summary>Moving bodies that can carry a figure along with them.</summary>
    public BodyViews? Bodies { get; set; }

    public void Initialize(GameClient client)
    {
        _client = client;
        client.PlayerJoined += OnJoined;
        client.PlayerLeft += OnLeft;
        client.AppearanceChanged += ShowGear;
        client.SwingSeen += swing =>
        {
            // A swing plays a strike on the figure.
            if (_views.TryGetValue(swing.PlayerId, out View? hero))
                hero.Figure.Strike(0.12);
        };
        // A mining strike timed from the tick it was dealt, against the same clock the figures are
        // drawn at.
        client.WorkSeen += worked =>
        {
            if (!_views.TryGetValue(worked.PlayerId, out View? hero))
                return;
            // Uses the same six-tick delay as the figures. For example, a strike dealt at tick 103
            // when now is 100 is 3 × 1/60 = 0.05 s ahead, clamped to 0.03–0.35.
            double now = _client.EstimatedServerTick - 6;
            hero.Figure.Strike(System.Math.Clamp((worked.Tick - now) * (1 / 60f), 0.03, 0.35));
        };
        // A figure that was hit flinches, so the blow is clear to the one who landed it.
        client.PlayerHurt += id =>
        {
            if (_views.TryGetValue(id, out View? hero))
                hero.Figure.Flinch();
        };
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // Figures are drawn a few ticks behind our estimate of the server's clock.
        double when = _client.EstimatedServerTick - 6;
        foreach ((int id, View view) in _views)
        {
            RemotePlayer remote;
            if (!_client.RemotePlayers.TryGetValue(id, out remote!) || !remote.HasPosition)
            {
                view.Root.Visible = false;
                // Forgetting the last spot keeps the jump on reappearing from being read as speed
                // or rise.
                view.Last = null;
                continue;
            }
            (Vector3 position, float yaw, _) = remote.SampleAt(when);

            // How far a moving body under the figure carries it.
            Vector3 shift = Bodies?.RideShift(position, when) ?? Vector3.Zero;
            Vector3 feet = position + shift;
            bool stopping = remote.State == LifeState.Stopping;
            bool crouching = remote.Crouching && !stopping;
            view.Root.Visible = remote.State != LifeState.Hidden;
            view.Root.Position = new G.Vector3(feet.X, feet.Y, feet.Z);
            view.Root.Rotation = new G.Vector3(0, yaw, 0);
            // Label heights are 0.8 when stopping, 1.7 when crouching and 2.1 when standing. 2.1
            // matches the height set when the figure is made.
            view.Name.Position = new G.Vector3(0, (stopping ? 0.5f : crouching ? 1.4f : 1.8f) + 0.3f, 0);

            if (view.Last is Vector3 previous)
            {
                Vector3 step = feet - previous;
                var flat = new Vector2(step.X, step.Z);
                // A zero-length frame would divide by zero.
                if (delta > 0)
                {
                    view.RawRise = step.Y / (float)delta;
                    float speed = flat.Length() / (float)delta;
                    // Speed is capped at 12. At 60 frames a second it moves 10% of the way to the
                    // new reading each frame, and Rise moves 25%.
                    view.Speed = Mathf.Lerp(view.Speed, System.Math.Min(speed, 12), (float)System.Math.Min(1, delta * 6));
                    view.Rise = Mathf.Lerp(view.Rise, System.Math.Clamp(view.RawRise, -30, 30), (float)System.Math.Min(1, delta * 15));
                }
            }
            // Stores feet including the ride shift, so being carried shows as movement next frame.
            view.Last = feet;

            // A stopping figure, or one carried by a moving body, counts as grounded; otherwise its
            // own feet are checked.
            bool grounded = stopping || shift != Vector3.Zero || Grounded(view, feet, delta);
            view.Figure.Animate(delta, new PlayerFigure.Motion(stopping ? 0 : view.Speed, view.Rise, grounded, crouching, stopping));
        }
    }

    /// <summary>True when a figure stands on ground, or on something near enough to count.</summary>
    private bool Grounded(View view, Vector3 feet, double delta)
    {
        var world = _client.World;
        // Probes 0.08 below the feet, so standing exactly on a block top still reads its block.
        bool Solid(float dx, float dz) => world.IsSolid(BlockPos.FromMeters(feet.X + dx, feet.Y - 0.08f, feet.Z + dz));

        // One reading under each of the four corners and one in the middle.
        const float Edge = 0.205f;
        if (Solid(0, 0) || Solid(Edge, Edge) || Solid(-Edge, Edge) || Solid(Edge, -Edge) || Solid(-Edge, -Edge)) return true;

        // Level for long enough, or just after a step up, counts as grounded.
        view.Level = Mathf.Abs(view.RawRise) < 0.3f ? view.Level + delta : 0;
        // Rising faster than 6 m/s is taken as climbing a step.
        if (view.RawRise > 6) view.SteppedAt = _clock;
        if (view.Level > 0.15 || _clock - view.SteppedAt < 0.15) return true;

        // In liquid, or beside a piece near enough to stand on while barely rising, counts too.
        BlockPos above = BlockPos.FromMeters(feet.X, feet.Y + 0.4f, feet.Z);
        if (_client.Blocks.IsLiquid(world.GetBlock(above))) return true;
        // Searches a box 1.6 wide, from 0.6 below the feet to 1.8 above.
        var reach = BlockPos.FromMeters(feet.X - 0.8f, feet.Y - 0.6f, feet.Z - 0.8f);
        var farthest = BlockPos.FromMeters(feet.X + 0.8f, feet.Y + 1.8f, feet.Z + 0.8f);
        return System.Math.Abs(view.RawRise) <= 1.8f && world.MayHavePieces(reach, farthest);
    }

    private void OnJoined(RemotePlayer remote)
    {
        var root = new Node3D { Name = $"Player_{remote.Id}", Visible = false };
        var figure = new PlayerFigure();
        var label = new Label3D
        {
            Text = remote.Name,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Position = new G.Vector3(0, 2.1f, 0),
            Font = Look.Bold,
            FontSize = Look.Px(48),
            Modulate = Look.Bright,
            PixelSize = 0.005f,
            OutlineSize = 12,
        };
        root.AddChild(figure.Root);
        root.AddChild(label);
        AddChild(root);
        _views[remote.Id] = new View(root, label, figure);
        // Applies any appearance that arrived before the figure existed.
        ShowGear(remote.Id);
    }

    /// <summary>Removes the figure of a player who has left.</summary>
    private void OnLeft(int id)
    {
        if (_views.Remove(id, out View? hero))
            hero.Root.QueueFree();
    }

    /// <summary>Gives a player's figure what it is holding and what it is wearing, so other people are
    /// seen armed and armoured. Run whenever an appearance arrives; only what changed is rebuilt.</summary>
    private void ShowGear(int id)
    {
        if (!_views.TryGetValue(id, out View? hero)) return;
        AppearanceMessage? body = _client.Appearances.GetValueOrDefault(id);
        // An empty string stands for nothing held. Held starts null, so the first call always
        // builds the hand.
        string held = body?.Held ?? "";
        if (held != hero.Held)
        {
            hero.Held = held;
            hero.Figure.Hold(ItemModels.Build(_client, held), PlayerFigure.GripFor(_client, held));
        }
        var worn = new Dictionary<string, string>();
        // Reads only slots present in both the message and the slot list. Empty entries are
        // skipped.
        for (int slot = 0; body is not null && slot < body.Worn.Count && slot < CombatRules.Slots.Count; slot++)
            if (body.Worn[slot].Length > 0) worn[CombatRules.Slots[slot]] = body.Worn[slot];
        // Sorting by slot makes the key independent of order, e.g. "a=x|b=y". Wearing starts null,
        // so the first call always dresses the figure.
        string key = string.Join('|', worn.OrderBy(w => w.Key).Select(w => w.Key + "=" + w.Value));
        if (key != hero.Wearing) { hero.Wearing = key; hero.Figure.Wear(_client, worn); }
    }
}
