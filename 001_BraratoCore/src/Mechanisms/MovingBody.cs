using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>A moving body: a connected mass of pieces and machinery riding together, with its pose, motion and mass.</summary>
public sealed class MovingBody
{
    /// <summary>Edge of a cell, metres.</summary>
    static readonly float Size = 0.5f;

    public MovingBody(int id, string owner)
    {
        Id = id;
        Owner = owner;
    }

    public int Id { get; }
    public string Owner { get; }
    /// <summary>Origin of the body's own cells, metres.</summary>
    public Vector3 Position { get; set; }
    /// <summary>Metres a second, earth axes.</summary>
    public Vector3 Velocity { get; set; }
    float _heading;

    /// <summary>Radians about +Y, kept in (-π, π].</summary>
    public float Heading { get => _heading; set => _heading = MovingBody.Wrap(value); }

    /// <summary>Rad/s about +Y.</summary>
    public float Spin { get; set; }

    /// <summary>Every block that rides, by its cell about <see cref="Position"/>.</summary>
    public List<BodyPiece> Pieces { get; } = new();

    /// <summary>Machinery that rides: its cell and what it is.</summary>
    public List<(BlockPos Offset, MechanismPart Part)> Parts { get; } = new();

    /// <summary>Heaps of material riding along.</summary>
    public List<BodyHeap> Heaps { get; } = new();

    /// <summary>At rest until something pushes it.</summary>
    public bool Resting { get; set; }
    /// <summary>Settled on the world.</summary>
    public bool Caught { get; set; }
    /// <summary>How long it has been at rest.</summary>
    public double RestedSeconds { get; set; }
    public bool Falling { get; set; }
    /// <summary>Who holds it, while it is held.</summary>
    public string? Holder { get; set; }
    public Vector3 HeldAt { get; set; }
    public float HeldTurn { get; set; }
    public bool Asleep { get; set; }

    public int Count => Pieces.Count + Parts.Count;
    /// <summary>Neither moving nor turning.</summary>
    public bool Still => Velocity.Length() < 0.001 && MathF.Abs(Spin) < 0.001;
    /// <summary>The heading in whole quarter turns, 0 to 3.</summary>
    public int QuarterTurns => ((int)MathF.Round(Heading / (MathF.PI / 2)) % 4 + 4) % 4;

    /// <summary>Where a point in the body's own frame is in the world now.</summary>
    public Vector3 PointAt(Vector3 local) => Position + TurnedBox.Turn(local, Heading);

    /// <summary>Inverse of <see cref="PointAt"/>: where a world point sits in the body's own square.</summary>
    public Vector3 LocalOf(Vector3 world) => TurnedBox.Turn(world - Position, -Heading);

    /// <summary>The middle of the cell a piece occupies, now.</summary>
    public Vector3 MiddleOf(BlockPos offset) => PointAt((new Vector3(offset.X, offset.Y, offset.Z) + new Vector3(0.5f)) * Size);

    /// <summary>Where a point on this body is moving this frame: the turn's lever arm.</summary>
    public Vector3 VelocityAt(Vector3 point)
    {
        var arm = point - Position;
        // This is Spin about +Y crossed with the lever arm, with height ignored. For example, spin
        // 1 rad/s with arm (1, 0, 0) gives an added velocity of (0, 0, -1).
        return Velocity + Spin * new Vector3(arm.Z, 0, -arm.X);
    }

    /// <summary>A cell's box, axis aligned while the body is unturned.</summary>
    public TurnedBox TurnedBoxOf(BlockPos offset)
    {
        // The exact-zero path keeps corners on whole multiples of Size, with no rounding from a
        // turn.
        if (Heading == 0)
        {
            var corner = Position + new Vector3(offset.X, offset.Y, offset.Z) * Size;
            return TurnedBox.Of((corner, corner + new Vector3(Size)));
        }
        return new TurnedBox(MiddleOf(offset), new Vector3(Size / 2), Heading);
    }
    /// <summary>Where a mounted part is now. A wheel whose radius differs from half a cell gets a box as wide as a cell along its axis and as far across as its radius.</summary>
    public TurnedBox TurnedBoxOf(BlockPos offset, MechanismPart part)
    {
        // Anything that is not a wheel on axis 0 or 2, has a non-finite radius, or has a radius
        // within 1e-6 of 0.25 m uses the plain cell.
        if (part.Kind != PartKind.Wheel || part.Axis is not (0 or 2) || !double.IsFinite(part.RadiusM) || Math.Abs(part.RadiusM - Size / 2) < 1e-6) return TurnedBoxOf(offset);
        // A negative radius collapses to a flat box.
        var reach = (float)Math.Max(0, part.RadiusM);
        // With axis 0 and radius 0.4, the half extents are (0.25, 0.4, 0.4): thin along X and
        // round across Y and Z.
        var half = part.Axis == 0 ? new Vector3(Size / 2, reach, reach) : new Vector3(reach, reach, Size / 2);
        return new TurnedBox(MiddleOf(offset), half, Heading);
    }
    public (Vector3, Vector3) BoxOf(BlockPos offset) => TurnedBoxOf(offset).Bounds;

    /// <summary>One cell of a shaped body at a heading: bounds in body-local metres turned with the whole.</summary>
    public TurnedBox TurnedBoxOf(BlockPos offset, Vector3 min, Vector3 max)
    {
        var a = new Vector3(offset.X, offset.Y, offset.Z) * Size + min;
        var b = new Vector3(offset.X, offset.Y, offset.Z) * Size + max;
        return Heading == 0 ? TurnedBox.Of((Position + a, Position + b)) : new(PointAt((a + b) / 2), (b - a) / 2, Heading);
    }
    /// <summary>The boxes of one piece: its drawn shape if it has one, else its whole cell.</summary>
    public IEnumerable<TurnedBox> TurnedBoxesOf(BodyPiece piece)
    {
        if (piece.Shape is not { } shape)
        {
            yield return TurnedBoxOf(piece.Offset);
            yield break;
        }
        foreach (var (min, max) in shape.Boxes) yield return TurnedBoxOf(piece.Offset, min, max);
    }

    /// <summary>Every piece of this turned.</summary>
    public IEnumerable<TurnedBox> TurnedPieceBoxes => Pieces.SelectMany(TurnedBoxesOf);
    /// <summary>The top faces of its pieces: every piece box with nothing of the body's in the cell above.</summary>
    public IEnumerable<Deck> Decks
    {
        get
        {
            // Machinery and heaps also cover a piece, and only the cell above counts, even for a
            // shaped piece.
            var taken = Pieces.Select(p => p.Offset).Concat(Parts.Select(p => p.Offset)).Concat(Heaps.Select(h => h.Offset)).ToHashSet();
            return
                from piece in Pieces
                where !taken.Contains(piece.Offset.Offset(0, 1, 0))
                from box in TurnedBoxesOf(piece)
                select new Deck(box, piece.Block);
        }
    }
    /// <summary>Every piece of this, axis aligned.</summary>
    public IEnumerable<(Vector3 Min, Vector3 Max)> PieceBoxes => TurnedPieceBoxes.Select(b => b.Bounds);
    /// <summary>
    /// Heaps take whole cells here, and wheels take their own boxes.
    /// </summary>
    public IEnumerable<TurnedBox> TurnedBoxes => Pieces.SelectMany(TurnedBoxesOf).Concat(Parts.Select(p => TurnedBoxOf(p.Offset, p.Part))).Concat(Heaps.Select(h => TurnedBoxOf(h.Offset)));
    /// <summary>Every cell of this, axis aligned.</summary>
    public IEnumerable<(Vector3 Min, Vector3 Max)> Boxes => TurnedBoxes.Select(b => b.Bounds);
    /// <summary>Pieces and machinery alike, recomputed only when the pose or contents change.</summary>
    (Vector3, float, int, int, int, int)? _boundsKey; (Vector3 Min, Vector3 Max) _bounds;
    /// <summary>A digest of what shapes the boxes: every cell, shape and wheel.</summary>
    int ContentHash()
    {
        var hash = new HashCode();
        foreach (var piece in Pieces) { hash.Add(piece.Offset); hash.Add(piece.Shape); }
        foreach (var (offset, part) in Parts) { hash.Add(offset); hash.Add(part.Kind); hash.Add(part.Axis); hash.Add(part.RadiusM); }
        foreach (var heap in Heaps) hash.Add(heap.Offset);
        return hash.ToHashCode();
    }
    public (Vector3, Vector3) Bounds
    {
        get
        {
            var key = (Position, _heading, Pieces.Count, Parts.Count, Heaps.Count, ContentHash());
            // The stored box is reused whenever the pose, the three counts and the digest of the
            // contents match the last call.
            if (_boundsKey == key) return _bounds;
            // The starting extremes invert when there are no boxes, so min.X > max.X marks an
            // empty body, which then gets a point box at Position.
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            foreach (var (a, c) in Boxes) { min = Vector3.Min(min, a); max = Vector3.Max(max, c); }
            (_boundsKey, _bounds) = (key, min.X <= max.X ? (min, max) : (Position, Position));
            return _bounds;
        }
    }
    /// <summary>True while the body sits on the half-metre lattice: unturned with its position on the grid, or turned a whole number of quadrants with every cell's corner on the grid.</summary>
    public bool Aligned
    {
        get
        {
            if (Heading == 0) return Near(Position.X) && Near(Position.Y) && Near(Position.Z);
            var turns = Heading / (MathF.PI / 2);
            // The heading must be within 0.01 rad of a quarter turn.
            if (MathF.Abs(turns - MathF.Round(turns)) * (MathF.PI / 2) > 0.01) return false;
            IEnumerable<Vector3> mids = [.. Pieces.Select(p => p.Offset).Concat(Parts.Select(p => p.Offset)).Concat(Heaps.Select(h => h.Offset)).Select(MiddleOf)];
            // A cell's middle less 0.25 m is its low corner, which must lie on the 0.5 m lattice.
            // With no cells, any quarter turn counts as aligned.
            return mids.All(m => Near(m.X - Size / 2) && Near(m.Y - Size / 2) && Near(m.Z - Size / 2));
        }
    }
    /// <summary>The nearest square pose, turned about the middle of its cells and snapped to the lattice, when the body is within the given angle and distance of it; otherwise null.</summary>
    public (Vector3 Position, float Heading)? SquarePose(double radians, double metres)
    {
        var square = MathF.PI / 2;
        // For example, heading 1.5 rad is 0.955 quarters, which rounds to 1, so the pose turns to
        // π/2 and is 0.071 rad off.
        var turned = MathF.Round(Heading / square) * square;
        // Count leaves heaps out, so a body of heaps alone gets null. The negated test also
        // returns null when radians is NaN.
        if (Count == 0 || !(MathF.Abs(Heading - turned) <= radians)) return null;
        List<BlockPos> all = [.. Pieces.Select(p => p.Offset).Concat(Parts.Select(p => p.Offset)).Concat(Heaps.Select(h => h.Offset))];
        // This is the plain mean of cell middles, not weighted by mass.
        var middle = all.Aggregate(Vector3.Zero, (sum, offset) => sum + MiddleOf(offset)) / all.Count;
        // Turning Position about that middle keeps the cells' middle where it is.
        var centre = middle + TurnedBox.Turn(Position - middle, turned - Heading);
        Vector3 rounded = new Vector3(Whole(centre.X), Whole(centre.Y), Whole(centre.Z)) * Size, far = Vector3.Abs(rounded - centre);
        // The vertical tolerance is fixed at 1 cm whatever metres is. Wrap keeps a rounded heading
        // of -π as π.
        return far.X <= metres && far.Z <= metres && far.Y <= .01 ? (rounded, Wrap(turned)) : null;
    }

    /// <summary>The world cell a body cell's middle lies in.</summary>
    public BlockPos SpaceOf(BlockPos offset) { var pos = MiddleOf(offset); return new((int)MathF.Floor(pos.X / Size), (int)MathF.Floor(pos.Y / Size), (int)MathF.Floor(pos.Z / Size)); }

    /// <summary>Total mass of everything it carries.</summary>
    public double MassKg(BlockRegistry blocks) => Pieces.Sum(p => PieceKg(blocks, p)) + Parts.Sum(p => Finite(p.Part.TotalKg)) + Heaps.Sum(h => Finite(h.Kg));
    /// <summary>Mass-weighted average position of everything it carries.</summary>
    public Vector3 CentreOfMass(BlockRegistry blocks)
    {
        var sum = Vector3.Zero; double total = 0;
        foreach (var (at, kg) in Masses(blocks)) { sum += at * (float)kg; total += kg; }
        // A body with no mass falls back to Position.
        return total > 0 ? sum / (float)total : Position;
    }
    /// <summary>Of this body and anyone sitting on it, riders counted where they stand.</summary>
    public Vector3 CentreOfMass(BlockRegistry blocks, IReadOnlyList<(Vector3 At, double Kg)> riders)
    {
        var sum = Vector3.Zero; double total = 0;
        // NaN, infinite or negative rider masses count as zero.
        foreach (var (at, kg) in Masses(blocks).Concat(riders.Select(r => (r.At, Finite(Math.Max(0, r.Kg)))))) { sum += at * (float)kg; total += kg; }
        var centre = total > 0 ? sum / (float)total : Position;
        return centre;
    }

    /// <summary>Mass times squared distance from the centre of mass in the horizontal plane, body and riders together.</summary>
    public double TurningInertia(BlockRegistry blocks, IReadOnlyList<(Vector3 At, double Kg)> riders)
    {
        var centre = CentreOfMass(blocks, riders);
        // Each cell's own turning about its middle, as a uniform cube: side squared over six.
        var own = Size * Size / 6d;
        // Only horizontal distance counts for turning about +Y. With Size 0.5, each kilogram of a
        // cell adds 0.0417 m² on top of this.
        double I(Vector3 at) => Math.Pow(at.X - centre.X, 2) + Math.Pow(at.Z - centre.Z, 2);
        // Riders are point masses with no term of their own.
        var total = Masses(blocks).Sum(m => m.Kg * (I(m.At) + own)) + riders.Sum(r => Finite(Math.Max(0, r.Kg)) * I(r.At));
        return double.IsFinite(total) ? total : 0;
    }

    /// <summary>A piece's mass now: its block less what has been mined off, plus its shape's own mass.</summary>
    public static double PieceKg(BlockRegistry blocks, BodyPiece piece) => Math.Max(0, blocks[piece.Block].MassKg - Finite(piece.MinedKg)) + Finite(piece.Shape?.Kg ?? 0);
    /// <summary>Which piece or machinery a beam hits first: its cell, whether it is machinery, and how far along.</summary>
    public (BlockPos, bool, float)? Aimed(Vector3 from, Vector3 way, float reach)
    {
        (BlockPos, bool, float)? best = default; var nearest = reach;
        // The reach shrinks to the best hit so far, and the strict < keeps the earlier box on a
        // tie, so pieces win ties over machinery. Heaps are never hit.
        foreach (var piece in Pieces) foreach (var box in TurnedBoxesOf(piece))
        if (box.Along(from, way, nearest) is { } p && p < nearest) { best = (piece.Offset, false, p); nearest = p; }
        foreach (var (at, part) in Parts)
        if (TurnedBoxOf(at, part).Along(from, way, nearest) is { } p && p < nearest) { best = (at, true, p); nearest = p; }
        return best;
    }
    /// <summary>A point carried from one pose of a body to another.</summary>
    public static Vector3 Carried(Vector3 point, Vector3 fromOrigin, float fromHeading, Vector3 toOrigin, float toHeading) => toOrigin + TurnedBox.Turn(TurnedBox.Turn(point - fromOrigin, -fromHeading), toHeading);

    /// <summary>Heading folded into (-π, π]. NaN and the infinities have no angle, so they fold to 0.</summary>
    public static float Wrap(float radians)
    {
        if (!float.IsFinite(radians)) return 0;
        // The remainder can still land on -π, which the next line moves to π. For example, 4.712
        // folds to -π/2.
        var wrapped = (float)Math.IEEERemainder(radians, 2 * Math.PI);
        return wrapped <= -MathF.PI ? wrapped + 2 * MathF.PI : wrapped > MathF.PI ? wrapped - 2 * MathF.PI : wrapped;
    }

    IEnumerable<(Vector3 At, double Kg)> Masses(BlockRegistry blocks)
    {
        foreach (var piece in Pieces)
        {
            // A shaped piece's mass sits at the middle of its shape's overall bounds, turned with
            // the body.
            var at = piece.Shape is { } shape ? TurnedBoxOf(piece.Offset, shape.Bounds.Item1, shape.Bounds.Item2).Centre : CellMiddle(piece.Offset);
            yield return (at, PieceKg(blocks, piece));
        }
        // A wheel's mass sits at its cell middle, whatever its radius.
        foreach (var (offset, part) in Parts) yield return (CellMiddle(offset), Finite(part.TotalKg));
        foreach (var heap in Heaps) yield return (CellMiddle(heap.Offset), Finite(heap.Kg));
    }
    /// <summary>
    /// Only NaN and the infinities become zero. Negative values pass through.
    /// </summary>
    static double Finite(double value) => double.IsFinite(value) ? value : 0;
    /// <summary>The nearest whole number of cells in a length.</summary>
    static int Whole(float metres) => (int)MathF.Round(metres / Size);
    /// <summary>Whether a length lies on the cell lattice, to a centimetre.</summary>
    static bool Near(float metres) => MathF.Abs(metres - Whole(metres) * Size) <= 0.01;
    /// <summary>A cell's middle in world metres.</summary>
    Vector3 CellMiddle(BlockPos offset) { var (lo, hi) = BoxOf(offset); return (lo + hi) / 2; }
}
