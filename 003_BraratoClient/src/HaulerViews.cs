using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Net;
using Godot;
using Vector3 = Godot.Vector3;

namespace Brarato.Client;

/// A barrow's body, where the hauler it pictures is. Cosmetic, like `HaulingSection`: the server carries the cart overland;
/// this paints it where it is, including where it *interpolates* it to, and the wheel is the one that has to be made up rather than
/// predicted. The rider needs no prediction at all, being a child of the body the client is already predicting.
public partial class HaulerViews : Node3D
{
    private const float WheelRadius = 0.25f;

    /// Tray resting on the frame rails, the bottom of the load, the top of the load (proportions of the canvas model).
    private const float TrayFloor = 0.4f, TrayMiddle = 0f, LoadHigh = 0.28f;

    private readonly Dictionary<int, Barrow> _views = [];
    private GameClient _client = null!;
    private PlayerController _player = null!;

    /// The model's axle, the gap between its two wheels.
    private const float AxleLength = 0.25f;

    // The wheel's pivot: its radius over the ground it turns on, and where it sits along the barrow.
    private static readonly Vector3 Axle = new(0, WheelRadius, -0.69f);

    public void Initialize(GameClient client, PlayerController player)
    {
        _client = client; _player = player;
        client.HaulerChanged += id => OnChanged(id);
        client.Collected += OnCollected;
    }

    /// Where to draw a hauler, and how her barrow points: the cart being towed on the hauler's *interpolated* position, which lags
    /// the rider the way every other remote player's capsule does, because both read the same buffer. The wheel stays where it's
    /// dragged, which is why the tow has to lag by the same amount.
    public (System.Numerics.Vector3 At, float YawY) Placement(HaulerMessage hauler)
    {
        // No holder means the cart stands alone, so it is drawn at the server's position and yaw.
        if (hauler.Holder.Length == 0) return (hauler.Position, hauler.Yaw);
        // The local rider is predicted rather than interpolated, so her own cart follows the live
        // body and the player's yaw instead of the lagged buffer.
        if (string.Equals(hauler.Holder, _client.Name, StringComparison.OrdinalIgnoreCase))
            return (Hauling.FollowPosition(_client.World, _client.LocalBody.Position, _player.Yaw), _player.Yaw);

        var rider = _client.RemotePlayers.Values.FirstOrDefault(r =>
            string.Equals(r.Name, hauler.Holder, StringComparison.OrdinalIgnoreCase) && r.HasPosition);
        // A holder with no known position yet falls back to the server's placement rather than
        // jumping to the origin.
        if (rider is null) return (hauler.Position, hauler.Yaw);

        // Sampling the rider six ticks behind the estimated server tick puts the tow on the same
        // delayed timeline as the rider's drawn capsule, so cart and rider stay together.
        var (position, yaw, _) = rider.SampleAt(_client.EstimatedServerTick - 6);
        return (Hauling.FollowPosition(_client.World, position, yaw), yaw);
    }

    public override void _Process(double delta)
    {
        foreach (var (id, barrow) in _views)
        {
            if (!_client.Haulers.TryGetValue(id, out var hauler)) continue;

            var (at, yawY) = Placement(hauler);
            barrow.Root.Position = new(at.X, at.Y, at.Z);
            barrow.Root.Rotation = new(0, yawY, 0);
            barrow.Label.Visible = !string.Equals(hauler.Holder, _client.Name, StringComparison.OrdinalIgnoreCase);

            // The tip rail swings up to pour, over a blend step rather than at once.
            var tipTarget = hauler.Tipping ? -0.6f : 0f;
            // Blending by delta times 8 closes about 13% of the gap per frame at 60 fps; the clamp
            // to 1 makes a long frame snap to the target instead of overshooting it.
            barrow.Tray.Rotation = new(Mathf.Lerp(barrow.Tray.Rotation.X, tipTarget, (float)Math.Min(1, delta * 8)), 0, 0);

            // Travel along its own heading turns the wheel: along -Z the wheel rolls forward; sideways it doesn't,
            // because the dot product keeps only the part of the movement along the heading.
            if (barrow.Wheel is { } wheel)
            {
                // On the first frame there is no previous position, so the move is zero and the
                // wheel does not jump.
                var moved = barrow.Root.Position - (barrow.Last ?? barrow.Root.Position);
                // Yaw 0 faces -Z, so the forward vector is (-sin, 0, -cos); sideways drift
                // projects to zero and leaves the wheel still.
                var distance = moved.Dot(new(-Mathf.Sin(yawY), 0, -Mathf.Cos(yawY)));
                barrow.Last = barrow.Root.Position;
                // Angle is distance over radius: rolling 0.25 m forward turns the wheel by 1
                // radian. Wrapping keeps the angle bounded however far it travels.
                wheel.Rotation = new(Mathf.Wrap(wheel.Rotation.X - distance / WheelRadius, -Mathf.Pi, Mathf.Pi), 0, 0);
            }
        }
    }

    private void OnChanged(int id)
    {
        if (!_client.Haulers.TryGetValue(id, out var hauler))
        {
            if (_views.Remove(id, out var gone)) gone.Root.QueueFree();
            return;
        }

        // A different wheel is really a different model (the metal stock and the plastic ones aren't the timber one in a new
        // colour), so rebuild rather than repaint.
        if (_views.TryGetValue(id, out var built) && built.WheelOf != hauler.Wheel)
        {
            // QueueFree defers deletion to the end of the frame; the entry is dropped now so a
            // fresh barrow is built below.
            built.Root.QueueFree(); _views.Remove(id);
        }
        if (!_views.TryGetValue(id, out var barrow))
        {
            barrow = Build(_client, hauler.Wheel); AddChild(barrow.Root); _views[id] = barrow;
        }

        // The load in the tray, scaled to how full the hauler is, coloured by the material that went in last, and hidden
        // when it is empty.
        var fraction = hauler.CapacityKg > 0 ? Math.Clamp(hauler.LoadKg / hauler.CapacityKg, 0f, 1f) : 0f;
        barrow.Load.Visible = fraction > 0.001f;
        // The height never drops below 5%, so a nearly empty load still has a visible,
        // non-degenerate box; 12 kg of 40 kg scales it to 0.3.
        barrow.Load.Scale = new(1, Math.Max(0.05f, fraction), 1);
        // Standing on the tray floor, relative to the frame that pivots about the axle.
        barrow.Load.Position = barrow.Wheel is null
            ? new(0, 0.12f + fraction * 0.15f, 0)


            : new Vector3(0, TrayFloor + Math.Max(0.05f, fraction) * LoadHigh / 2, 0) - Axle;
        // With nothing inside, the previous colour is kept.
        if (hauler.Contents.Count > 0) barrow.LoadMaterial.AlbedoColor = ItemIcon.ColorOf(_client, hauler.Contents[^1].Kind);

        var device = _client.Catalog.Device(hauler.Device)?.Name ?? "Hauler";
        barrow.Label.Text =
            $"{hauler.Owner}'s {device.ToLowerInvariant()}\n{Core.Items.MassText.OfWhole(hauler.LoadKg, hauler.CapacityKg)}"
            + (hauler.Collect ? "" : "\n(not collecting)");
    }

    /// One chunk arriving: a small box flying from where it was collected to the barrow and then freed, which is what the
    /// `Collected` message is *for*. It is a single flat-coloured mesh.
    private void OnCollected(CollectedMessage collected)
    {
        if (!_client.Haulers.TryGetValue(collected.Hauler, out var hauler)) return;
        const float cell = 0.5f;
        // Cell coordinates go to the cell's centre and then to world units: cell (2, 0, 4) becomes
        // (1.25, 0.25, 2.25).
        var from = new Vector3(collected.From.X + 0.5f, collected.From.Y + 0.5f, collected.From.Z + 0.5f) * cell;
        // The target is taken once, so the chunk flies to where the barrow was when it was
        // collected.
        var to = Placement(hauler).At;

        var chunk = new MeshInstance3D { Mesh = new BoxMesh { Size = Vector3.One * 0.12f } };
        chunk.MaterialOverride = new StandardMaterial3D { AlbedoColor = new(0.6f, 0.55f, 0.5f) };
        chunk.Position = from;
        AddChild(chunk);

        var tween = CreateTween();
        tween.TweenProperty(chunk, "position", new Vector3(to.X, to.Y + 0.5f, to.Z), 0.35);
        // The callback runs after the movement finishes, so each chunk frees itself on arrival.
        tween.TweenCallback(Callable.From(chunk.QueueFree));
    }

    /// The barrow model, with its wheel swapped for a metal one when the wheel is a metal other than wood; null when the
    /// model is missing.
    public static Node3D? BarrowModel(GameClient client, string wheel)
    {
        var barrow = ItemArt.Instantiate("barrow", true);
        if (barrow is null) return null;
        if (wheel.Length > 0 && wheel != "wood" && ItemIcon.IsMetal(client, wheel)) MetalWheelOn(barrow, wheel);
        return barrow;
    }

    private static void MetalWheelOn(Node3D barrow, string metal)
    {
        if (ItemArt.Part(barrow, "Wheel") is not { } old) return;
        if (ItemArt.Instantiate("metal_wheel", true) is not { } wheel) return;
        if (ItemArt.Part(wheel, "Wheel") is not { } centre) return;

        // The old wheel is emptied only after all three parts are found, so missing art leaves the
        // original wheel intact. The children are already detached, so they can be freed at once.
        foreach (var child in old.GetChildren(false)) { old.RemoveChild(child); child.Free(); }

        // The metal wheel, dressed in the given metal, moved into the barrow's wheel node and turned a quarter about the
        // axis so it stands the way the old one did.
        ItemLooks.Dress(wheel, "metal_wheel", new(metal, "", ""));
        // A node can have only one parent, so the centre is detached from its own model before
        // joining the barrow.
        centre.GetParent().RemoveChild(centre);
        var ninety = new Basis(Vector3.Back, -Mathf.Pi / 2);
        centre.Transform = new(ninety, Vector3.Zero);
        centre.Name = "MetalWheel";
        old.AddChild(centre);
        // Only the centre is kept; the rest of the metal wheel model is discarded.
        wheel.Free();

        // And a pin through it taken from the plank wheel, with the same turn and squashed to half its length.
        if (ItemArt.Instantiate("plank_wheel", true) is not { } plank) return;
        if (ItemArt.Part(plank, "Pin") is { } pin)
        {
            pin.GetParent().RemoveChild(pin);
            // The scale is applied before the turn, so the pin is halved along its own length
            // before it is laid across.
            pin.Transform = new(ninety * Basis.FromScale(new(1, 0.5f, 1)), Vector3.Zero);
            pin.Name = "Axle";
            old.AddChild(pin);
        }
        plank.Free();
    }

    private static Barrow Build(GameClient client, string wheelOf)
    {
        var root = new Node3D();

        // The canvas barrow, hung on a frame that pivots about the axle.
        if (BarrowModel(client, wheelOf) is { } barrow)
        {
            var pivot = new Node3D { Position = Axle };
            root.AddChild(pivot);
            // Offsetting the model by -Axle leaves it where it would stand without the frame,
            // while a rotation of the frame now pivots about the axle.
            barrow.Position = -pivot.Position;
            pivot.AddChild(barrow);

            // The load in the tray, painted timber until its material is known; the tilt is applied to the frame rather
            // than read off the mesh.
            var trayLook = new StandardMaterial3D { AlbedoColor = new(0.4f, 0.3f, 0.2f), Roughness = 1 };
            var loadMesh = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new(0.54f, LoadHigh, 0.74f) },
                MaterialOverride = trayLook, Visible = false,
            };
            // The load is parented to the frame so that it tips with the tray.
            pivot.AddChild(loadMesh);

            var plate = Label();
            root.AddChild(plate);
            return new Barrow(root, pivot, loadMesh, trayLook, plate) { Wheel = ItemArt.Part(barrow, "Wheel"), WheelOf = wheelOf };
        }

        var wood = MadeUpLooks.Wood(MadeUpLooks.Timber.Light, false, false);
        var metal = MadeUpLooks.Of(client, wheelOf.Length > 0 && wheelOf != "wood" ? wheelOf : "hald", false, MadeUpLooks.Timber.Light, false);

        // Height of the frame over the ground.
        const float rigidHandleLift = 0.37f;

        // Everything else swings about a frame the tray sits on, so the load tilts with the container instead of folding
        // into it.
        var frame = new Node3D { Position = new(0, rigidHandleLift, -0.5f) };
        root.AddChild(frame);

        var container = new Node3D { Position = new(0, 0.15f, 0.45f) };
        frame.AddChild(container);
        container.AddChild(Box(new(0.6f, 0.05f, 0.8f), new(0, -0.12f, 0), wood));      // floor
        container.AddChild(Box(new(0.05f, 0.25f, 0.8f), new(-0.3f, 0, 0), wood));      // sides
        container.AddChild(Box(new(0.05f, 0.25f, 0.8f), new(0.3f, 0, 0), wood));
        container.AddChild(Box(new(0.6f, 0.25f, 0.05f), new(0, 0, -0.4f), wood));      // back
        container.AddChild(Box(new(0.6f, 0.25f, 0.05f), new(0, 0, 0.4f), wood));
        var tray = new StandardMaterial3D { AlbedoColor = new(0.4f, 0.3f, 0.2f), Roughness = 1 };
        var load = new MeshInstance3D { Mesh = new BoxMesh { Size = new(0.52f, 0.3f, 0.72f) },
            MaterialOverride = tray, Visible = false };
        container.AddChild(load);

        // Barrow shafts: two sloped beams and two legs.
        root.AddChild(Box(new(0.04f, 0.04f, 0.7f), new(-0.25f, 0.55f, 0.55f), wood));
        root.AddChild(Box(new(0.04f, 0.04f, 0.7f), new(0.25f, 0.55f, 0.55f), wood));
        root.AddChild(Box(new(0.04f, 0.45f, 0.04f), new(-0.22f, 0.225f, 0.3f), wood));
        root.AddChild(Box(new(0.04f, 0.45f, 0.04f), new(0.22f, 0.225f, 0.3f), wood));

        // A plain cylinder wheel in the wheel's material.
        var wheel = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.2f, BottomRadius = 0.2f, Height = 0.06f },
            MaterialOverride = metal,
            Position = new(0, 0.2f, -0.5f), Rotation = new(0, 0, Mathf.Pi / 2),
        };
        root.AddChild(wheel);

        var label = Label();
        root.AddChild(label);
        // Wheel is left unset here, so _Process does not turn this barrow's wheel.
        return new Barrow(root, frame, load, tray, label) { WheelOf = wheelOf };
    }

    private static Label3D Label() => new()
    {
        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Position = new(0, 1, 0),
        Font = Look.Bold, FontSize = Look.Px(36), Modulate = Look.Bright, PixelSize = 0.004f, OutlineSize = 10,
    };

    /// A box drawn from its centre, since box meshes are themselves centred.
    private static MeshInstance3D Box(Vector3 size, Vector3 position, Material material) => new()
    {
        Mesh = new BoxMesh { Size = size }, Position = position, MaterialOverride = material,
    };

    /// <summary>
    /// Tray holds the pivot frame that tips, not the tray mesh. Last is the previous drawn
    /// position, used only to roll the wheel.
    /// </summary>
    private sealed record Barrow(Node3D Root, Node3D Tray, MeshInstance3D Load, StandardMaterial3D LoadMaterial, Label3D Label)
    {
        public Node3D? Wheel { get; init; }
        public string WheelOf { get; init; } = "";
        public Vector3? Last { get; set; }
    }
}
