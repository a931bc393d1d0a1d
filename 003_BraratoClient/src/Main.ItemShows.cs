/*
 * Lays demo scenes of item and mechanism models out in the world around the player and aims the
 * camera at them. ShowItems picks a layout by set number; for some sets it first calls OpenPlace,
 * which searches rings around the feet for flat, dry, open ground. It then either hands off to
 * LayGrid, LayNear or another layout, or builds a fixed table of mechanism parts placed by offsets
 * along the forward and right directions. LayNear, LayGrid and set 12 move the camera through
 * _player.CameraAt, Face and FovOverride so the models fill the view. The small helpers at the end
 * answer block queries (ground height, free space, liquid) for those searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Lays demo set <paramref name="set"/> of item and mechanism models out ahead of the
    /// player, or hands off to the grid, near, copy and barrow layouts for the sets that use them.
    /// </summary>
    private void ShowItems(int set)
    {
        // The player's held-item view is hidden for the whole demo.
        _player.HeldView.Visible = false;
        // Any configured field of view is applied first; set 12, LayNear and LayGrid overwrite
        // FovOverride later.
        if (_settings.Fov is float fov) _player.FovOverride = fov;
        // The body's position is copied component by component into a Godot vector.
        var feet = new Vector3(_client.LocalBody.Position.X, _client.LocalBody.Position.Y, _client.LocalBody.Position.Z);
        float yaw = _player.Yaw;
        var forward = new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw));
        var right = new Vector3(MathF.Cos(yaw), 0, -MathF.Sin(yaw));
        // A grid is only for set 5 with a list in Held; a single name in set 5 goes to LayNear
        // instead.
        bool grid = set == 5 && (_settings.Held?.Contains(',') == true || _settings.Held?.Contains(';') == true);
        if (grid || set is 11 or 12 or 13)
        {
            // Stand on open ground with room ahead before laying anything out.
            var (feetAt, lookAlong) = OpenPlace(feet, forward, set == 12 ? 4.2f : 3.2f, set == 5 ? 4.2f : 5f);
            feet = feetAt;
            forward = lookAlong;
            // This recomputes right as forward crossed with up, the same relation the yaw formulas
            // above give.
            right = forward.Cross(Vector3.Up);
            // The camera moves to eye height over the new spot, 1.65 m unless an eye height is
            // overridden.
            _player.CameraAt = feet + new Vector3(0, _player.EyeOverride ?? 1.65f, 0);
        }
        if (grid)
        { LayGrid(_settings.Held!, feet, forward, right); return; }
        // Set 8 is the close-up form of LayNear.
        if ((set == 5 || set == 8) && _settings.Held is { } held)
        {
            LayNear(held, set == 8, feet, forward, right);
            return;
        }
        if (set == 10) { BarrowAtWall(feet); return; }
        if (set == 11) { LayReach(feet, forward, right); return; }
        if (set == 13) { BarrowFront(feet, forward); return; }
        if (set is 6 or 7) { ShowCopies(set == 7, feet, forward, right); return; }

        (Brarato.Net.MechanismPartMessage Part, float Ahead, float Right, float Up)[] rows = set switch
        {
            2 => [ // water wheels at three sizes
                (Part(Brarato.Core.Mechanisms.PartKind.WaterWheel, "water_wheel_2m", 100f, 50f, false, false), 9f, 2.4f, 1f),
                (Part(Brarato.Core.Mechanisms.PartKind.WaterWheel, "water_wheel_3m", 150f, 50f, false, false), 10f, -0.4f, 1.5f),
                (Part(Brarato.Core.Mechanisms.PartKind.WaterWheel, "water_wheel_4m", 200f, 50f, false, false), 11f, -3.8f, 2f)],
            0 or 4 or 5 or 9 => [],
            3 => [
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WheelKey(150, 20, true), 75f, 20f, false, false),
                    5f, -2.5f, 0.75f),
                (Part(Brarato.Core.Mechanisms.PartKind.Drum, "drum_1_5m", 75f, 50f, false, false),
                    7f, 0.5f, 0.75f),
                (Part(Brarato.Core.Mechanisms.PartKind.Drum, "drum_3m", 150f, 50f, false, false),
                    12f, -1.5f, 1.5f)
            ],
            12 => [
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, "wheel_wood", 25f, 5.1f, false, false), 3f, -1.45f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WheelKey(35, 5.1, true), 17.5f, 5.1f, false, false), 3f, -0.9f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WheelKey(20, 20, true), 10f, 20f, false, false), 3f, -0.4f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WoodWheelKey(50, 5.1, "rudane"), 25f, 5.1f, false, false), 3f, 0.15f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WoodWheelKey(30, 5.1, "hald"), 15f, 5.1f, false, false), 3f, 0.7f, 0f),
                (PartShape(Brarato.Core.Mechanisms.PartKind.WoodWheel, WoodWheelKey(50, 5.1, "banded_wood"), 25f, 5.1f, false, false), 3f, 1.25f, 0f),
            ],
            _ => [
                (Part(Brarato.Core.Mechanisms.PartKind.Crank, "crank", 0f, 0f, false, false), 3f, -4.9f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Pawl, "pawl", 0f, 0f, false, false), 3f, -3.8f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Pawl, "pawl", 0f, 0f, false, true), 3f, -2.7f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Clutch, "clutch", 20f, 50f, true, false), 3f, -1.6f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Clutch, "clutch", 20f, 50f, false, false), 3f, -0.5f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Hopper, "hopper", 0f, 0f, false, false), 3f, 0.6f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WeightBox, "weight_box", 0f, 0f, false, false), 3f, 1.7f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, "wheel_wood", 25f, 5.1f, false, false), 5f, -3.5f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.WoodWheel, WheelKey(30, 50, false), 15f, 50f, false, false),
                    5f, -1.5f, 0f),
                (Part(Brarato.Core.Mechanisms.PartKind.Drum, "drum", 20f, 50f, false, false), 5f, 0.5f, 0f),
            ],
        };
        var built = new List<Node3D>();
        foreach (var (kind, ahead, right_, up) in rows)
        {
            // For example, water_wheel_4m sits 11 m ahead, 3.8 m left, and at feet.Y + 0.25 + 2 =
            // feet.Y + 2.25.
            var at = feet + forward * ahead + right * right_;
            float y = feet.Y + 0.25f + up;
            // The part's position is stored as a block position converted from metres.
            var part = kind with { Position = Brarato.Core.World.BlockPos.FromMeters(at.X, y, at.Z) };
            // Only the root node returned by BuildPart is kept; the callback passed in answers
            // null for every lookup.
            var root = _mechanisms.BuildPart(part, _ => null).Item1;
            // Every part gets the same turn, yaw minus three quarters of a half turn.
            root.Rotation = new Vector3(0, yaw - 0.75f * MathF.PI, 0); // faces back at the player
            AddChild(root);
            built.Add(root);
        }
        // The barrow is appended after any table parts, so in set 9 (empty table) it is index 0 of
        // built when it loads.
        if (set == 9)
        {
            var barrow = ItemArt.Instantiate("barrow", true);
            if (barrow is not null)
            {
                // Subtracting the lowest bound puts the barrow's bottom 2 mm above the feet.
                var bounds = ItemArt.BoundsOf(barrow); // lifted on to the ground
                barrow.Position = feet + forward * 3.0f + right * -1.5f
                    + new Vector3(0, 0.002f - bounds.Position.Y, 0);
                barrow.Rotation = new Vector3(0, yaw - 0.75f * MathF.PI, 0);
                AddChild(barrow);
                built.Add(barrow);
            }
        }
        if (set == 12)
        {
            // The camera comes up close over the wheels and looks down on them.
            var focus = feet + forward * 3f + new Vector3(0, 0.3f, 0);
            // The eye is 2.6 m behind the focus and 1 m above it, so the view pitches down by
            // atan2(0.7, 2.6), about 15 degrees.
            var eye = focus - forward * 2.6f + new Vector3(0, 1.0f, 0);
            _player.CameraAt = eye;
            var to = focus - eye;
            // This inverts the forward formula: yaw = atan2(-x, -z), and pitch is the rise over
            // the horizontal length.
            _player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, new Vector2(to.X, to.Z).Length()));
            _player.FovOverride = 26f;
        }
        // In sets 1, 2, 3 and 9, Held is a comma list of indices into built. Text that doesn't
        // parse and indices out of range are dropped; for example, "0,2" in set 2 frames the 2 m
        // and 4 m water wheels.
        if (_settings.Held is string heldKit && set is 1 or 2 or 3 or 9)
        {
            // The parts named by index in the list are framed together.
            var hanging = heldKit.Split(',').Select(t => int.TryParse(t, out var n) ? n : -1)
                .Where(i => i >= 0 && i < built.Count).Select(i => built[i]).ToList();
            if (hanging.Count > 0)
            {
                FrameParts(hanging, feet);
            }
        }
        // The torches are not added to built, so they can't be framed by index.
        if (set == 4)
        {
            // Torches: one on a wall, one tilted along the row, a smaller one as if in the hand.
            var wall = new TorchModel(8, 0.8f, withLight: true)
            { Position = feet + forward * 2.5f + right * -1.4f };
            var level = new TorchModel(8, 0.8f, withLight: true)
            { Position = feet + forward * 2.5f + right * -0.5f + new Vector3(0, 0.4f, 0) };
            // The middle torch is rolled 0.6 rad, about 34 degrees, about the forward axis.
            level.Rotate(forward, -0.6f);
            var handTorch = new TorchModel(8, 0.8f, withLight: false)
            { Position = feet + forward * 2.5f + right * 0.4f + new Vector3(0, 0.3f, 0),
              Scale = Vector3.One * 0.75f };
            foreach (var torch in new TorchModel[] { wall, level, handTorch }) AddChild(torch);
        }
        if (set == 5)
        {
            // A row of hand tools laid on the ground ahead, each by its own length.
            string[] posed = ["sword", "pick", "axe", "mace", "shovel", "stone_pick", "hand_auger", "rock_hammer", "spectrometer"];
            // This tool row only appears when set 5 arrives here with no Held value. Each tool
            // sits 0.36 m further out than the last, starting 1.7 m ahead.
            for (int i = 0; i < posed.Length; i++)
            {
                // A tool with no model is skipped; its slot stays empty and the rest keep their
                // places.
                var hand = ItemArt.Hand(posed[i]);
                if (hand is null) continue;
                float handLength = posed[i] switch
                {
                    "shovel" => 1.15f,
                    "hand_auger" => 0.93f,
                    "rock_hammer" => 0.32f,
                    "spectrometer" => 0.31f,
                    _ => 0.86f,
                };
                // The model's Y axis lies along right (see the basis below), so moving left by
                // half the length centres a model that runs from its origin along Y; the mace is
                // lifted a little higher.
                var heldAt = feet + forward * (1.7f + 0.36f * i) - right * (handLength / 2)
                    + new Vector3(0, posed[i] == "mace" ? 0.06f : 0.035f, 0);
                // The basis maps the model's X to back toward the player, Y to the right, and Z to
                // up.
                hand.Transform = new Transform3D(new Basis(-forward, right, Vector3.Up), heldAt);
                foreach (var mesh in hand.FindChildren("*", nameof(MeshInstance3D), true, false)
                    .OfType<MeshInstance3D>()) mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
                AddChild(hand);
            }
        }
        // The count covers only the table parts, not the barrow, torches or tools.
        GD.Print($"Demo: the item models' set {set} laid out ahead ({rows.Length} parts).");
    }

    /// <summary>
    /// `--held=NAME': lays the item on the first open spot around the player from which an
    /// eye can see it, turned across the sun, and points the camera at it so that it fills
    /// the view.
    /// </summary>
    private void LayNear(string name, bool closeUp, Vector3 feet, Vector3 forward, Vector3 right)
    {
        // An unknown name is reported and nothing is placed; the camera is left as it was.
        var item = ItemArt.Hand(name);
        if (item is null)
        {
            GD.PrintErr($"--held={name}: no item model by that name.");
            return;
        }
        // Text after '@' is ignored for the face-up check.
        var packName = name.Split('@')[0];
        var bounds = ItemArt.BoundsOf(item);
        var sun = _sky.SunWay;
        // The sun counts as up when its direction's vertical part exceeds 0.05, about 3 degrees.
        // Otherwise the search below starts at 99 m, past its 12 m limit, so no place is tried.
        bool open = sun.Y > 0.05f;
        var toSun = new Vector3(sun.X, 0, sun.Z).Normalized();
        var tilt = Mathf.DegToRad(35f + _settings.TurnDegrees);
        // The horizontal sun direction is turned by 35 degrees plus the configured turn, toward
        // the sun direction crossed with up. This is the direction the eye looks along toward the
        // item.
        var camera = open ? (toSun * MathF.Cos(tilt) + toSun.Cross(Vector3.Up) * MathF.Sin(tilt)).Normalized()
            : forward;
        var waying = open ? camera.Cross(Vector3.Up) : right;
        // A close-up turns the item's long axis partly toward the eye, 0.83 across and 0.55 back.
        var square = closeUp ? (waying * 0.83f - camera * 0.55f).Normalized() : waying;
        // The spectrometer lies face up, everything else on its back.
        var lay = packName == "spectrometer" ? Vector3.Down : Vector3.Up;
        // The item's Y axis lies along square and its Z axis along lay (up, or down for the
        // spectrometer).
        var basis = new Basis(square.Cross(lay), square, lay);
        // The aim point is 4 cm below the top of the Y extent for a close-up, otherwise the bounds
        // centre with Z set to zero.
        var middle = closeUp ? new Vector3(0, bounds.End.Y - 0.04f, 0)
            : bounds.GetCenter() with { Z = 0 };
        var lift = (lay == Vector3.Up ? -bounds.Position.Z : bounds.End.Z) + 0.002f;
        // Three points along the laid item (bottom, middle and top of its Y extent) must be free
        // of solid blocks.
        float[] heights = [bounds.Position.Y, middle.Y, bounds.End.Y];
        var spot = feet + forward * 0.8f;
        Vector3? eyeAt = null;
        // Rings run from 1.5 m to 12 m in 0.75 m steps, 15 rings of 24 directions 15 degrees
        // apart. Both loops stop at the first accepted spot, so the nearest ring wins.
        for (float near = open ? 1.5f : 99; near <= 12 && eyeAt is null; near += 0.75f)
        for (int n = 0; n < 24 && eyeAt is null; n++)
        {
            var step = feet + new Vector3(MathF.Cos(n * MathF.Tau / 24), 0, MathF.Sin(n * MathF.Tau / 24)) * near;
            var origin = OriginAt(step);
            var probes = heights.Select(h => origin + basis * new Vector3(0, h, 0)).ToList();
            // The eye is 0.58 m over the spot and one metre back along the look direction.
            var place = step + new Vector3(0, 0.58f, 0) - camera;
            // A spot is taken when the probes are free, the eye is in air, and ClearBetween holds
            // from the eye to 0.1 m over the feet's height at the spot.
            if (probes.All(FreeSpace) && !Occupied(place) && ClearBetween(place, step with { Y = feet.Y + 0.1f }))
            {
                eyeAt = place;
                spot = step;
            }
        }
        // With no spot found, the item lands on the ground 0.8 m ahead of the feet.
        item.Transform = new Transform3D(basis, OriginAt(spot));
        foreach (var mesh in item.FindChildren("*", nameof(MeshInstance3D), true, false)
            .OfType<MeshInstance3D>()) mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
        AddChild(item);
        // The camera override becomes null when no spot was found; the aim is then taken from the
        // default eye over the feet.
        var from = eyeAt ?? feet + new Vector3(0, _player.EyeOverride ?? 1.65f, 0);
        _player.CameraAt = eyeAt;
        var to = item.Transform * middle - from;
        var distance = to.Length();
        _player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, new Vector2(to.X, to.Z).Length()));
        var viewport = GetViewport().GetVisibleRect().Size;
        var halfCover = closeUp ? 0.48f : bounds.Size.Y / 0.8f;
        var halfAcross = closeUp ? 0 : (bounds.Size.X * 0.5f + bounds.Size.Z * 0.87f) / 0.75f;
        // The larger of two angles wins: the height term divided by the aspect ratio, or the width
        // term. For example, a close-up at 1 m on a 16:9 view gives 2·atan(0.48/3.56), about 15.4
        // degrees.
        _player.FovOverride = Mathf.RadToDeg(Math.Max(2 * MathF.Atan(halfCover / (2 * distance * (viewport.X / viewport.Y))),
            2 * MathF.Atan(halfAcross / (2 * distance))));
        // Invariant formatting keeps the decimal point fixed whatever the locale.
        GD.Print(FormattableString.Invariant(
            $"Demo: {name} laid {spot.DistanceTo(feet):0.0} m from the " +
            $"feet{(eyeAt is null ? " (no open place found: straight ahead)" : " in the open")}, " +
            $"{distance:0.00} m from the eye, the view {_player.FovOverride:0.0} deg high; " +
            $"the sun {Mathf.RadToDeg(MathF.Asin(sun.Y)):0} deg up."));
    }

    /// <summary>
    /// Where the demo stands: the nearest spot around the feet with open ground
    /// <paramref name="deep"/> metres ahead and <paramref name="wide"/> metres across,
    /// trying eight ways from one turned off the sun, and the way to look from it.
    /// </summary>
    private (Vector3 Feet, Vector3 Looking) OpenPlace(Vector3 feet, Vector3 forward, float deep, float wide)
    {
        var sun = _sky.SunWay;
        var toSun = new Vector3(sun.X, 0, sun.Z);
        // The first direction is the horizontal sun direction turned by minus (35 degrees plus the
        // turn setting), or the player's forward when the sun is low or almost overhead.
        var first = sun.Y > 0.05f && toSun.LengthSquared() > 1e-4f
            ? toSun.Normalized().Rotated(Vector3.Up, Mathf.DegToRad(-(35f + _settings.TurnDegrees))) : forward;
        // There are eight look directions 45 degrees apart, starting from first.
        var ways = Enumerable.Range(0, 8).Select(i => first.Rotated(Vector3.Up, i * MathF.Tau / 8)).ToList();
        // Rings go from 0 to 30 m in 1 m steps. Radius 0 tries only the feet; every other ring
        // tries 16 points 22.5 degrees apart. Every look direction is tried at each point before
        // moving on.
        for (float winding = 0; winding <= 30; winding++)
            for (var turn = 0; turn < (winding == 0 ? 1 : 16); turn++)
            {
                var place = feet + new Vector3(MathF.Cos(turn * MathF.Tau / 16), 0, MathF.Sin(turn * MathF.Tau / 16)) * winding;
                foreach (var way in ways)
                {
                    var across = way.Cross(Vector3.Up);
                    // The place itself must be open ground with nothing solid at head height, 1.7
                    // m up.
                    var stands = OpenGround(place) && !StandsAt(place + new Vector3(0, 1.7f, 0));
                    // The strip ahead is sampled on a 0.25 m grid from 0.5 m to deep + 0.5 m out
                    // and ±wide/2 across; deep 3.2 and wide 5 give 13 by 21 checks.
                    for (var along = 0.5f; stands && along <= deep + 0.5f; along += 0.25f)
                        for (var side = -wide / 2; stands && side <= wide / 2; side += 0.25f)
                            stands = OpenGround(place + way * along + across * side);
                    if (!stands) continue;
                    GD.Print(FormattableString.Invariant(
                        $"Demo: open ground {winding:0} m from the player, " +
                        $"looking {Mathf.RadToDeg(MathF.Atan2(-way.X, -way.Z)):0} deg."));
                    return (place, way);
                }
            }
        // After all 31 rings fail, the layout falls back to the player's own spot and facing.
        GD.PrintErr("Demo: no open ground near: laid out where the player stands.");
        return (feet, forward);
    }

    /// <summary>
    /// `--held=a,b;c,d': lays the named items out in a grid ahead, one row per `;' group,
    /// each lying flat, and frames the whole grid from above at a fixed angle.
    /// </summary>
    private void LayGrid(string list, Vector3 feet, Vector3 forward, Vector3 right)
    {
        // Empty entries are dropped, so "a,,b;;c" gives the rows [a, b] and [c].
        var rows = list.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
        // Names with '+' or registered item names are built from the item data; others come from
        // ItemArt.Hand. A null model is reported but still takes up its column.
        var built = rows.Select(r => r.Select(name => (Name: name,
            Model: name.Contains('+') || _client.Items.Contains(name) ? ItemModels.Build(_client, name) : ItemArt.Hand(name)))
            .ToList()).ToList();
        int columns = rows.Max(r => r.Length);
        // Items lie with their Y axis along right, so a column's width is its largest Y extent
        // plus a 12 cm gap, or 0.3 m when no model in it loaded.
        var widths = Enumerable.Range(0, columns).Select(c => built
            .Where(r => c < r.Count && r[c].Model is not null)
            .Select(r => ItemArt.BoundsOf(r[c].Model!).Size.Y).DefaultIfEmpty(0.3f).Max() + 0.12f).ToList();
        float total = widths.Sum();
        var report = new List<string>();
        float start = 1.5f;
        float depth = 0f;
        for (int s = 0; s < built.Count; s++)
        {
            // A row's depth is its largest X extent plus 0.1 m, or 0.2 m when the row drew
            // nothing.
            float rowDepth = built[s].Where(i => i.Model is not null)
                .Select(i => ItemArt.BoundsOf(i.Model!).Size.X).DefaultIfEmpty(0.1f).Max() + 0.1f;
            // Starting at minus half the total width centres the grid on the line straight ahead
            // of the feet.
            float across = -total / 2;
            for (int v = 0; v < built[s].Count; v++)
            {
                var (name, model) = built[s][v];
                if (model is null)
                {
                    report.Add(name + ": NOTHING DRAWN");
                    across += widths[v];
                    continue;
                }
                var bounds = ItemArt.BoundsOf(model);
                var basis = new Basis(-forward, right, Vector3.Up);
                var centre = new Vector3(bounds.GetCenter().X, bounds.GetCenter().Y, 0);
                var at = feet + forward * (start + depth + rowDepth / 2) + right * (across + widths[v] / 2);
                // The basis-turned bounds centre (X and Y) is moved onto the cell centre.
                var origin = at - basis * centre;
                // The item's Z axis points up, so this sets the lowest Z bound 2 mm above the
                // feet.
                origin.Y = feet.Y - bounds.Position.Z + 0.002f;
                model.Transform = new Transform3D(basis, origin);
                foreach (var mesh in model.FindChildren("*", nameof(MeshInstance3D), true, false)
                    .OfType<MeshInstance3D>()) mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
                AddChild(model);
                var art = model.HasMeta("art") ? model.GetMeta("art").AsString() : "made up";
                var reach = Brarato.Core.Items.HeldReach.ReachM(_client.Items, name);
                report.Add(FormattableString.Invariant(
                    $"{name} ({art}, {bounds.Size.Y:0.00} m{(reach is double metres ? $", reaches {metres:0.000} m past the hand" : "")})"));
                across += widths[v];
            }
            depth += rowDepth;
        }
        var viewport = GetViewport().GetVisibleRect().Size;
        float pitch = Mathf.DegToRad(60f);
        float fovHigh = Mathf.DegToRad(24f);
        float tanHigh = MathF.Tan(fovHigh / 2);
        float tanWide = MathF.Tan(fovHigh / 2) * viewport.X / viewport.Y;
        var centreOfGrid = feet + forward * (start + depth / 2);
        // The camera pitches 60 degrees down with a 24 degree vertical view. The distance fits the
        // width across and the depth foreshortened by sin(pitch); for example, width 1.2 m and
        // depth 0.8 m on 16:9 give max(1.72, 1.86) = 1.86 m.
        float distance = Math.Max((total + 0.1f) / (2 * tanWide), (depth * MathF.Sin(pitch) + 0.1f) / (2 * tanHigh));
        var eye = centreOfGrid - forward * distance * MathF.Cos(pitch) + Vector3.Up * distance * MathF.Sin(pitch);
        _player.CameraAt = eye;
        var to = centreOfGrid - eye;
        _player.Face(MathF.Atan2(-to.X, -to.Z), MathF.Atan2(to.Y, new Vector2(to.X, to.Z).Length()));
        _player.FovOverride = Mathf.RadToDeg(fovHigh);
        GD.Print(FormattableString.Invariant(
            $"Demo: laid in {rows.Count} rows: {string.Join("; ", report)}; the view {_player.FovOverride:0.0} deg high, {distance:0.00} m off."));
    }

    /// <summary>The key of a wheel of the wheel outline, so many centimetres across and wide, in wood
    /// (banded with iron where asked).</summary>
    private string WheelKey(double acrossCm, double widthCm, bool banded) =>
        WoodWheelKey(acrossCm, widthCm, banded ? "banded_wood" : "wood");

    /// <summary>The key of a wheel of the wheel outline in the named wood; without the outline, the plain
    /// wheel of that wood.</summary>
    private string WoodWheelKey(double acrossCm, double widthCm, string wood) =>
        _client.Items.ShapeByKey("wheel") is { } shape
            ? Brarato.Core.Items.ItemRegistry.PartKey(Brarato.Core.Items.OutlinePattern.Wheel(shape, acrossCm, widthCm), wood)
            : "wheel_" + wood;

    /// <summary>
    /// Converts a point in metres to the block position that contains it.
    /// </summary>
    private Brarato.Core.World.BlockPos BlockAt(Vector3 at) => Brarato.Core.World.BlockPos.FromMeters(at.X, at.Y, at.Z);

    /// <summary>Whether nothing at the point would stop a body standing there.</summary>
    private bool FreeSpace(Vector3 at) => !StandsAt(at);

    /// <summary>Whether anything but air is at the point: a block, water, a fixture or foliage.</summary>
    private bool Occupied(Vector3 at) => _client.Blocks[_client.World.GetBlock(BlockAt(at))].Kind != Brarato.Core.World.BlockKind.Air;

    /// <summary>The point on the ground under (or over) a place: the top of the highest solid block of its column.</summary>
    private Vector3 OriginAt(Vector3 at)
    {
        var block = BlockAt(at);
        // Blocks are half a metre high, so a highest solid block at 9 puts the ground at 5.0 m. A
        // column with no solid block leaves the point unchanged.
        return _client.World.HighestSolid(block.X, block.Z) is int top ? new Vector3(at.X, (top + 1) * 0.5f, at.Z) : at;
    }

    /// <summary>Whether a place is open ground to stand on: solid under it, open where the feet are, dry.</summary>
    private bool OpenGround(Vector3 at) =>
        StandsAt(at + new Vector3(0, -0.25f, 0)) && FreeSpace(at + new Vector3(0, 0.25f, 0))
        && !_client.Blocks[_client.World.GetBlock(BlockAt(at + new Vector3(0, 0.25f, 0)))].IsLiquid;

    /// <summary>Whether a wall two blocks high stands at the point: solid there and the block above it.</summary>
    private bool Wall(Vector3 at) => StandsAt(at + new Vector3(0, 0.25f, 0)) && StandsAt(at + new Vector3(0, 0.75f, 0));
}
