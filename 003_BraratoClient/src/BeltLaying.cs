using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Laying a belt: the player right-clicks the wheels it runs past, in the order it should run (the tail's wheel
/// first, then each along), and sees the run as it would be laid. Clicking the first wheel again closes the loop;
/// the turn key lays it back along the same way.
/// </summary>
public sealed class BeltLaying
{
    /// <summary>The width of the previewed strip.</summary>
    const float PreviewWidth = 0.08f;
    /// <summary>Re-drawn on any change, and idly so it notices the world changing under it.</summary>
    const double RedrawSeconds = 0.5;
    const double Epsilon = 1e-6;

    readonly GameClient _client;
    readonly ImmediateMesh _mesh = new();
    readonly MeshInstance3D _strip;
    readonly List<BlockPos> _clicked = new();
    string _item = "";
    bool _changed = true;
    double _sinceDrawn;
    Preview _preview;

    public BeltLaying(GameClient client, Node parent)
    {
        _client = client;
        // TopLevel so the strip is placed in world coordinates, not under the parent's transform.
        _strip = new MeshInstance3D { Mesh = _mesh, TopLevel = true, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _strip.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            NoDepthTest = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        parent.AddChild(_strip);
    }

    /// <summary>The wheels clicked so far, tail first.</summary>
    public IReadOnlyList<BlockPos> Clicked => _clicked;

    /// <summary>
    /// A right-click on a wheel with a belt of <paramref name="item"/> in hand: adds the wheel to the run, or lays the
    /// belt when it is the first wheel again and at least two are clicked.
    /// </summary>
    public void Click(string item, BlockPos wheel)
    {
        if (!IsWheel(wheel)) return;
        // Switching belt kind forgets the half-laid run and forces a redraw.
        if (item != _item)
        {
            // A half-laid belt of another kind is dropped.
            _item = item;
            _changed = true;
            _clicked.Clear();
        }

        // Checked before the duplicate test, so the first wheel clicked again lays the belt
        // instead of being ignored.
        if (_clicked.Count >= 2 && wheel == _clicked[0])
        {
            Lay(false);
            return;
        }

        // A wheel already clicked is ignored, and the run stops growing at 256 wheels.
        if (!_clicked.Contains(wheel) && _clicked.Count < 256)
        {
            _clicked.Add(wheel);
            _changed = true;
        }
    }

    /// <summary>
    /// The turn key: lays the clicked wheels back along the same way, or, with nothing clicked, lays the belt along
    /// the chain of wheels from the aimed one. false when there's nothing to lay.
    /// </summary>
    public bool Back(string item, BlockPos? aimed)
    {
        if (item != _item)
        {
            _item = item;
            _changed = true;
            _clicked.Clear();
        }

        if (_clicked.Count >= 2)
        {
            Lay(true);
            return true;
        }

        // Nothing clicked yet: follow the chain of wheels from the aimed wheel.
        if (_clicked.Count == 0 && aimed.HasValue && _client.Parts.TryGetValue(aimed.Value, out MechanismPartMessage logged) && logged.Kind == PartKind.Wheel)
        {
            // Sent straight to the client without touching the clicks; a lone wheel lays nothing.
            IReadOnlyList<BlockPos> chain = BeltHelpers.ChainFrom(aimed.Value, PartAt, logged.Axis);
            if (chain.Count >= 2)
            {
                _client.LayBelt(item, chain, true);
                return true;
            }
        }

        return false;
    }

    /// <summary>Esc: drops the wheels clicked so far. false when there were none.</summary>
    public bool Forget()
    {
        if (_clicked.Count == 0) return false;
        _clicked.Clear();
        _changed = true;
        return true;
    }

    /// <summary>The running commentary: what's clicked so far, and what the path would take.</summary>
    public string Hint(string item)
    {
        string turn = Controls.KeyName("turn");
        if (_clicked.Count == 0 || item != _item)
            return "Right-click the tail's wheel to start laying the belt.   " + turn + " on a wheel: lay it along the row there, and back";

        string clicked = _clicked.Count == 1 ? "1 wheel" : FormattableString.Invariant($"{_clicked.Count} wheels");
        string progress = _preview is { } p && (p.Path != null || p.Problem != null)
            ? clicked + (p.Problem is { } problem ? ". " + problem : FormattableString.Invariant($", a loop of {p.LoopM:0.0} m: {Lengths(p.Needed)} (you carry {p.Carried})")
                + (p.Sags is { } sags ? ". " + sags : ""))
            : clicked;
        string next = _clicked.Count >= 2
            ? "Right-click the next wheel, or the first again to close the loop.   " + turn + ": back along the same way.   Esc: start again"
            : "Right-click the next wheel along.   Esc: start again";
        return "Laying a belt: " + progress + "\n" + next;
    }

    /// <summary>Called every frame: the work's redone only when the clicks changed or half a second has passed.</summary>
    public void Update(double delta, string held)
    {
        // Items is checked before indexing. The strip shows only while the held item is the one
        // being laid and is a belt.
        bool doing = held is { } h && h == _item && _clicked.Count > 0 && _client.Items.Contains(held) && _client.Items[held].Belt != null;
        _strip.Visible = doing;
        if (!doing) return;

        _sinceDrawn += delta;
        // Redrawn at once after a change, otherwise at most every RedrawSeconds.
        if (!_changed && _sinceDrawn < RedrawSeconds) return;

        _changed = false;
        _sinceDrawn = 0;
        _preview = Work();
        Draw(_preview);
    }

    void Lay(bool back)
    {
        // The clicks are copied before they are cleared.
        _client.LayBelt(_item, _clicked.ToArray(), back);
        _clicked.Clear();
        _changed = true;
    }

    /// <summary>
    /// The clicked wheels, worked out in full: whether they can carry a belt, the path it would take, what lengths
    /// of belt it needs against those carried, and where it would sag.
    /// </summary>
    private Preview Work()
    {
        // Under two wheels there's no path and no problem, so the hint shows only the count.
        if (_clicked.Count < 2) return new(null, null, 0, 0, 0, null);

        // Re-read every time, so a wheel removed since it was clicked turns the preview into a
        // failure on the next idle redraw.
        List<MechanismPartMessage?> wheels = _clicked.Select(c => _client.Parts.TryGetValue(c, out var p) && p.Kind == PartKind.Wheel ? (MechanismPartMessage?)p : null).ToList();
        if (wheels.Any(w => !w.HasValue)) return Fail("A belt runs only on wheels set on their pins.");

        // A belt already running past any of the wheels.
        List<BeltMessage> belts = _clicked.SelectMany(c => _client.Belts.Values.Where(b => b.Passages.Any(p => p.Item1 == c))).DistinctBy(b => b.Id).ToList();
        if (belts.Count > 1) return Fail("That wheel carries another belt.");
        BeltMessage existing = belts.FirstOrDefault();
        if (existing is not null && existing.Item != _item)
            return Fail("A belt is laid again only with lengths of its own kind.");

        int axis = wheels[0]!.Value.Axis;
        // With axis 0 the wheels must share X, otherwise Z. Every wheel must also have the first
        // wheel's axis.
        int plane = axis == 0 ? _clicked[0].X : _clicked[0].Z;
        if (wheels.Any(w => w!.Value.Axis != axis || (axis == 0 ? w!.Value.Position.X : w!.Value.Position.Z) != plane))
            return Fail("A belt only runs on wheels in one upright plane, their axles all the same way.");

        for (int i = 0; i < wheels.Count; i++)
        for (int j = i + 1; j < wheels.Count; j++)
        {
            var (ax, ay) = BeltPath.CentreOf(axis, _clicked[i]);
            var (bx, by) = BeltPath.CentreOf(axis, _clicked[j]);
            double dist = Math.Sqrt(Math.Pow(ax - bx, 2) + Math.Pow(ay - by, 2));
            // Centres must be at least the two radii apart, in metres from cm. Radii of 50 and 30
            // cm need 0.8 m, and Epsilon lets wheels exactly touching pass.
            if (dist < (wheels[i]!.Value.RadiusCm + wheels[j]!.Value.RadiusCm) / 100f - Epsilon)
                return Fail("Those two wheels are too close together.");
        }

        (BeltPath Path, IReadOnlyList<int> Order)? found = PathFor(axis, wheels, true) ?? PathFor(axis, wheels, false);
        if (found is not { Path: { } path, Order: { } order })
            return Fail("A belt can't run round those wheels in that order.");
        // The path is still passed on so the overlong run is drawn red.
        if (path.LengthM > 500) return Fail(FormattableString.Invariant($"A belt is no more than {500d:0} m round."), path);
        if (BeltHelpers.FirstInTheGround(path, _client.World.IsSolid) is { } dug)
            return Fail("The belt would run into the ground " + BeltHelpers.Where(path, order, dug) + ".", path);

        ItemType type = _client.Items[_item];
        // Whole lengths, rounded up. A 6.0 m loop of 2 m lengths takes 3; the 1e-9 keeps a
        // quotient like 3.0000000001 from floating error asking for a fourth.
        int needed = (int)Math.Ceiling(path.LengthM / type.Belt!.LengthM - 1e-9);
        // Carried lengths are the held weight over one length's weight, rounded down. 4.5 kg of
        // 1.5 kg lengths gives 3; Epsilon keeps 2.9999999 from dropping to 2.
        int carried = (int)Math.Floor(_client.Inventory.Where(e => e.Item1 == _item).Sum(e => e.Item2) / type.UnitKg + Epsilon);
        // Relaying a belt only takes lengths beyond those it already has: needing 5 over an
        // existing 3 takes 2. This can go negative for a shorter loop, which never fails the check
        // below.
        int have = needed - (existing?.Lengths ?? 0);

        // Only the first carrying span over 2 m is reported. order maps its path indices back to
        // the clicked wheels for the ordinals.
        BeltSpan sagging = path.CarryingSpans.FirstOrDefault(span => span.LengthM > 2);
        string sags = sagging != null
            ? FormattableString.Invariant($"It will sag between the {BeltHelpers.Ordinal(order[sagging.From])} and {BeltHelpers.Ordinal(order[sagging.To])} wheels")
            : null;
        return have > carried
            ? new Preview(path, FormattableString.Invariant($"That takes {Lengths(have)}{(existing == null ? "" : " more")} of belt; you carry {carried}."), path.LengthM, needed, carried, sags)
            : new Preview(path, null, path.LengthM, needed, carried, sags);
    }

    /// <summary>
    /// The belt's path round the clicked wheels taken in one order or the other, with that order; null when a belt
    /// can't run round them so.
    /// </summary>
    private (BeltPath Path, IReadOnlyList<int> Order)? PathFor(int axis, List<MechanismPartMessage?> wheels, bool back)
    {
        IReadOnlyList<int> order = BeltHelpers.Order(_clicked.Count, back);
        List<(BlockPos Position, double Radius)> clicks = new(order.Select(i => (_clicked[i], wheels[i]!.Value.RadiusCm / 100d)));
        BeltPath path = BeltPath.Build(axis, clicks);
        return path == null ? null : (path, order);
    }

    private void Draw(Preview preview)
    {
        _mesh.ClearSurfaces();
        // Falls back to axis 0 when the first wheel is gone, so drawing still works.
        int axis = _client.Parts.TryGetValue(_clicked[0], out var wheel) ? wheel.Axis : 0;
        // Half the width to each side, along the axle, so the strip lies flat across the belt.
        Vector3 across = (axis == 0 ? Vector3.Right : Vector3.Back) * (PreviewWidth / 2);
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);

        if (preview.Path is { } path)
        {
            // Drawn in short pieces, each red where it runs into the ground or the whole belt is too long.
            bool tooLong = path.LengthM > 500;
            // 0.1 m pieces, the last cut short: 0.25 m gives 0–0.1, 0.1–0.2, 0.2–0.25. Each
            // piece's colour comes from its start point alone.
            for (double s = 0; s < path.LengthM; s += 0.1)
            {
                double end = Math.Min(path.LengthM, s + 0.1);
                System.Numerics.Vector3 point = path.PointAt(s);
                bool blocked = tooLong || _client.World.IsSolid(BlockPos.FromMeters(point.X, point.Y, point.Z));
                Piece(ToGodot(path.PointAt(s)), ToGodot(path.PointAt(end)), across, blocked ? Blocked : Clear);
            }
        }
        else
        {
            // No path: straight pieces between the clicked wheels, or a mark on the only one.
            for (int i = 1; i < _clicked.Count; i++) Piece(Centre(_clicked[i - 1]), Centre(_clicked[i]), across, Blocked);
            if (_clicked.Count == 1) Piece(Centre(_clicked[0]) - Vector3.Up * 0.2f, Centre(_clicked[0]) + Vector3.Up * 0.2f, across, Clear);
        }
        _mesh.SurfaceEnd();
    }

    void Piece(Vector3 from, Vector3 to, Vector3 across, Color colour)
    {
        // Two triangles per piece. Culling is off, so their winding doesn't matter.
        foreach (Vector3 corner in new[] { from - across, from + across, to + across, from - across, to + across, to - across })
        {
            _mesh.SurfaceSetColor(colour);
            _mesh.SurfaceAddVertex(corner);
        }
    }

    bool IsWheel(BlockPos position) => _client.Parts.TryGetValue(position, out var p) && p.Kind == PartKind.Wheel;

    MechanismPart PartAt(BlockPos position) => _client.Parts.TryGetValue(position, out var part) ? part.ToPart() : null;

    static string Lengths(int count) => count == 1 ? "1 length" : FormattableString.Invariant($"{count} lengths");
    static Vector3 Centre(BlockPos position) => new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;
    static Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    static readonly Color Clear = new(0.95f, 0.88f, 0.7f, 0.75f);
    static readonly Color Blocked = new(1.0f, 0.28f, 0.22f, 0.8f);

    // A preview that only reports what's wrong, with the path where there is one.
    static Preview Fail(string problem, BeltPath path = null) => new(path, problem, path?.LengthM ?? 0, 0, 0, null);

    sealed record Preview(BeltPath Path, string Problem, double LoopM, int Needed, int Carried, string Sags);
}
