using System.Numerics;
using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>The doors and gates of piece-walls.  A door hangs on a hinge: a post along one edge of its
/// panels, and turns a quarter about it.  A gate slides along a track: a beam or rod lying along its top or
/// bottom edge, as far as the gate goes.  Every panel of a hung leaf carries its rule, and the leaf is found
/// again from any of its panels.</summary>
public static class Leaves
{
    /// <summary>Panels at most this wide.</summary>
    public const int MostWide = 4;

    /// <summary>Panels at most this high.</summary>
    public const int MostHigh = 6;

    /// <summary>Rows of panels each hinge carries.</summary>
    public const int SpacesAHinge = 4;

    /// <summary>The step, in degrees, at which the space a turning door sweeps is boxed.</summary>
    public const int SwingTestDegrees = 10;

    /// <summary>How long it takes to open or shut a door or gate.</summary>
    public const double SwingWaitSeconds = 3;

    /// <summary>How long opening or shutting a door is.</summary>
    public const float SwingSeconds = 0.4f;

    /// <summary>How long sliding open or shut is.</summary>
    public const float SlideSeconds = 0.6f;

    /// <summary>How far the boxes a leaf sweeps are held in from what they are tested against, in metres.</summary>
    public const float ClearanceM = 0.05f;

    /// <summary>How many slabs across its width a door panel is boxed in at each step of its swing.</summary>
    private const int SwingPieces = 5;

    /// <summary>
    /// Hang and HangOnRunners return these as their refusal.
    /// </summary>
    public const string NotAPanel = "A hinge or runner goes on a panel.";
    public const string AlreadyHung = "Those panels are already hung.";
    public const string WrittenOn = "Rub out what's written on it first.";
    public const string FoundersWork = "That's the Founders' work: it can't be changed.";
    public const string NothingToHangOn = "It needs something to hang on: a post, a frame or a wall.";
    public const string NoTrack = "It needs a track to slide along: a beam or rod along its top or bottom edge, as far as it slides.";
    public const string InTheWayNotice = "Something is in its way.";

    /// <summary>Hinges down the post of a door this many panels high: one at least, then one for every
    /// <see cref="SpacesAHinge"/> rows.</summary>
    public static int HingesFor(int high) => System.Math.Max(1, (high + SpacesAHinge - 1) / SpacesAHinge);

    /// <summary>The lever a rope has on the leaf: full on a gate that slides up, less on other gates, half on
    /// a door.</summary>
    public static double RopeLever(Leaf leaf) =>
        leaf.Slides ? leaf.Way == PieceSlots.FaceOn(1, true) ? 1 : .4 : .5;

    /// <summary>What the leaf's panels weigh together.</summary>
    public static double MassKg(Leaf leaf, ItemRegistry items) =>
        leaf.Panels.Sum(p => PieceParts.MassKg(items, p.Piece));

    /// <summary>Whether the eye is on the inner side of a face panel's plane, the side of its own space.</summary>
    public static bool AwayFrom(BlockPos space, PieceSlot slot, Vector3 eye)
    {
        int face = PieceSlots.FaceOf(slot), axis = PieceSlots.AxisOf(face);
        // A low face's plane lies on the space's own coordinate, and a high face's one space
        // further. Space X = 3 with its high X face gives a plane at 4 × 0.5 = 2.0 m, and an eye
        // at 1.8 m is inside. An eye exactly on the plane is not.
        float plane = (Get(space, axis) + (PieceSlots.IsHigh(face) ? 1 : 0)) * Size;
        int sign = PieceSlots.IsHigh(face) ? -1 : 1;
        return (PieceGeometry.GetAxis(eye, axis) - plane) * sign > 0;
    }

    /// <summary>Refused and explained, or the leaf that hangs on a hinge along this edge of the panel: as
    /// wide and as high as the panels beside it can be hung with it.
    /// <param name="swingsOut">Which way the door turns when it opens.</param></summary>
    public static (Leaf? Leaf, string? Refusal) Hang(
        IBlockReader world, BlockPos space, PieceSlot slot, int edge, bool swingsOut)
    {
        if (PieceSlots.KindOf(slot) != SlotKind.Face || edge is < 0 or > 3 ||
            world.PiecesAt(space)?.At(slot) is not { } panel)
        {
            return (null, NotAPanel);
        }

        string? refusal = Refusal(panel);
        if (refusal is not null) return (null, refusal);

        // The pose is read from a swing that holds only the chosen edge, so whatever swing the
        // panel carried does not steer the scan.
        var shut = HingePose.Of(space, panel with { Swing = PieceSwing.WithEdge(0, edge) });

        // Along from the post, as far as panels that can be hung go and no member stands across the way.
        int wide = 1;
        // Width stops at the first panel that can't be hung or has a member across its edge.
        // Panels beyond a gap are never taken.
        while (wide < MostWide && Fits(shut.At(shut.Toward, shut.Into, wide)) &&
               !MemberAcross(world, shut.At(shut.Toward, shut.Into, wide))) wide++;

        // Up and down, by whole rows that can be hung, until a member lies along the edge between rows.
        int row = shut.Row, high = shut.Row, rowFrom = row;
        while (high - rowFrom + 1 < MostHigh && RowFits(high + 1, high)) high++;
        while (high - rowFrom + 1 < MostHigh && RowFits(rowFrom - 1, rowFrom)) rowFrom--;

        // The hinge pose is the bottom row at the post. The leaf is found again from there.
        var hinge = shut with { Row = rowFrom, Distance = 0 };
        var found = new List<LeafPanel>();
        for (int r = rowFrom; r <= high; r++)
        for (int d = 0; d < wide; d++)
        {
            var pose = shut with { Row = r, Distance = d };
            var (at, _, edgeFace) = pose.Place();
            // Every pose here passed Fits, or is the panel that was chosen, so a panel is there.
            var onPost = PanelAt(world, pose)!.Value.Piece;
            // The swing stores the edge as seen from this panel's own face, its distance from the
            // post, and which way it turns.
            byte swing = PieceSwing.WithOut(PieceSwing.WithDistance(PieceSwing.WithEdge(0, edgeFace), d), swingsOut);
            // Home marks the bottom panel at the post. HingedOf walks down to it.
            var fit = onPost.Fit | PieceFit.Hinge | (r == rowFrom && d == 0 ? PieceFit.Home : PieceFit.None);
            found.Add(new LeafPanel(at, onPost with { Fit = fit, Swing = swing }));
        }

        var chosen = new Leaf(false, found, wide, high - rowFrom + 1, hinge, -1, hinge.Axis);
        var (built, holders) = HoldOf(world, chosen);
        return built || holders.Count > 0
            ? (chosen, null)
            : (null, NothingToHangOn);

        bool Fits(HingePose pose) => PanelAt(world, pose) is { } hung && Refusal(hung.Piece) is null;

        // The width found first is fixed. A row must be hung at every one of those places, and no
        // member may lie on the edge between it and the row before.
        bool RowFits(int next, int from) =>
            Enumerable.Range(0, wide).All(c => Fits(shut with { Row = next, Distance = c })) &&
            !Enumerable.Range(0, wide).Any(c => MemberAlong(world, shut with { Row = from, Distance = c }, next > from));
    }

    /// <summary>Refused and explained, or the leaf that slides on runners this way along the panel's face:
    /// as wide as the panels either side of it can be hung, and as high as whole rows of them can.</summary>
    public static (Leaf? Leaf, string? Refusal) HangOnRunners(
        IBlockReader world, BlockPos space, PieceSlot slot, int way)
    {
        if (PieceSlots.KindOf(slot) != SlotKind.Face || way is < 0 or > 3 ||
            world.PiecesAt(space)?.At(slot) is not { } panel)
        {
            return (null, NotAPanel);
        }

        string? refusal = Refusal(panel);
        if (refusal is not null) return (null, refusal);

        int face = (byte)slot, toward = PieceSlots.WaysOf(face)[way];
        // Axes are 0, 1 and 2 and sum to 3, so this is the third axis. With face axis 0 and toward
        // axis 2, rows run along axis 1.
        int rowAxis = 3 - PieceSlots.AxisOf(face) - PieceSlots.AxisOf(toward);

        // Along, either side of the panel, as far as panels that can be hung go and no member stands between.
        int back = 0, forth = 0;
        // Back is scanned before forth and both share MostWide, so a cap reached going back leaves
        // forth shorter.
        while (back + forth + 1 < MostWide && RunFits(Step(space, toward, -(back + 1))) &&
               !MemberBetween(world, Step(space, toward, -back), slot, PieceSlots.Opposite(toward))) back++;
        while (back + forth + 1 < MostWide && RunFits(Step(space, toward, forth + 1)) &&
               !MemberBetween(world, Step(space, toward, forth), slot, toward)) forth++;
        int wide = back + forth + 1;
        // start is the furthest panel back, where the home panel goes.
        var start = Step(space, toward, -back);

        // Up and down, by whole rows that can be hung, until a member lies between rows.
        int rowBottom = 0, rowTop = 0;
        while (rowTop - rowBottom + 1 < MostHigh && RowFits(rowTop + 1, rowTop)) rowTop++;
        while (rowTop - rowBottom + 1 < MostHigh && RowFits(rowBottom - 1, rowBottom)) rowBottom--;

        var found = new List<LeafPanel>();
        for (int r = rowBottom; r <= rowTop; r++)
        for (int d = 0; d < wide; d++)
        {
            var at = Step(Step(start, toward, d), PieceSlots.FaceOn(rowAxis, true), r);
            var onPost = world.PiecesAt(at)!.At(slot)!.Value;
            // Every panel gets the same swing, with distance set to wide − 1. MovedPanel then
            // steps each one wide spaces, and SlidingOf uses an identical swing byte to tell this
            // leaf's panels apart.
            byte swing = PieceSwing.WithDistance(PieceSwing.WithEdge(0, way), wide - 1);
            var fit = onPost.Fit | PieceFit.Runner | (r == rowBottom && d == 0 ? PieceFit.Home : PieceFit.None);
            found.Add(new LeafPanel(at, onPost with { Fit = fit, Swing = swing }));
        }

        var chosen = new Leaf(true, found, wide, rowTop - rowBottom + 1, null, toward, rowAxis);
        // Hanging needs a track under both where the gate is and where it slides to.
        return TrackOf(world, chosen, true) is not null ? (chosen, null) : (null, NoTrack);

        bool RunFits(BlockPos at) => world.PiecesAt(at)?.At(slot) is { } there && Refusal(there) is null;

        bool RowFits(int next, int from) =>
            Enumerable.Range(0, wide).All(c =>
                RunFits(Step(Step(start, toward, c), PieceSlots.FaceOn(rowAxis, true), next))) &&
            !Enumerable.Range(0, wide).Any(c =>
                MemberBetween(world, Step(Step(start, toward, c), PieceSlots.FaceOn(rowAxis, true), from), slot,
                    PieceSlots.FaceOn(rowAxis, next > from)));
    }

    /// <summary>The leaf a panel hangs in, or null when it is not hung or its leaf cannot be found whole.</summary>
    public static Leaf? Of(IBlockReader world, BlockPos space, PieceSlot slot)
    {
        if (world.PiecesAt(space)?.At(slot) is not { } panel || PieceSlots.KindOf(slot) != SlotKind.Face ||
            !IsHung(panel)) return null;
        // A hung panel without the Hinge flag carries Runner.
        return panel.Fit.HasFlag(PieceFit.Hinge) ? HingedOf(world, space, panel) : SlidingOf(world, space, panel);
    }

    public static bool IsHung(Piece piece) => (piece.Fit & (PieceFit.Hinge | PieceFit.Runner)) != 0;

    /// <summary>
    /// Refusals are tried in this order, so a piece with several flags gets the first one that
    /// applies.
    /// </summary>
    private static string? Refusal(Piece piece) =>
        IsHung(piece) ? AlreadyHung
        : piece.Fit.HasFlag(PieceFit.Sign) ? WrittenOn
        : piece.Fit.HasFlag(PieceFit.Founders) ? FoundersWork
        : null;

    /// <summary>What holds the leaf, and whether a solid block does: for a gate its track, for a door the
    /// members round the post's edge of each row and the unhung panels across from the post.</summary>
    public static (bool Built, IReadOnlyList<(BlockPos, PieceSlot)> Holders) HoldOf(IBlockReader world, Leaf leaf)
    {
        var holders = new List<(BlockPos, PieceSlot)>();
        bool built = false;

        if (leaf.Slides)
        {
            // A gate is held only by its track under where it is, so Built is always false for it.
            foreach (var track in TrackOf(world, leaf, false) ?? []) holders.Add(track);
            return (false, holders);
        }

        // An open leaf's holders are looked for round its shut post. That pose is recovered by
        // moving the home panel back.
        var hinge = leaf.IsOpen
            ? HingePose.Of(MovedPanel(leaf.Home).Space, MovedPanel(leaf.Home).Piece)
            : leaf.Hinge!.Value;
        for (int row = hinge.Row; row < hinge.Row + leaf.High; row++)
        {
            var pose = hinge with { Row = row, Distance = 0 };
            var (at, face, edge) = pose.Place();
            foreach (var (space, slot) in RoundLine(at, PieceSlots.EdgesOf(face)[edge]))
            {
                // A solid block in any of the four spaces round the post edge counts as built.
                // Only members there are taken as holders.
                if (world.Blocks[world.GetBlock(space)].IsSolid) built = true;
                else if (world.PiecesAt(space)?.At(slot) is { } piece && PieceSlots.KindOf(piece.Slot) == SlotKind.Member)
                    holders.Add((space, slot));
            }

            // Across from the post, either side of the wall: an unhung panel there holds the leaf too.
            foreach (var across in new[] { pose.At(PieceSlots.Opposite(pose.Toward), pose.Into, 0),
                                           pose.At(PieceSlots.Opposite(pose.Toward), PieceSlots.Opposite(pose.Into), 0) })
            {
                var (space, acrossFace, _) = across.Place();
                if (world.PiecesAt(space)?.At(PieceSlots.Panel(acrossFace)) is { } neighbour && !IsHung(neighbour))
                    holders.Add((space, neighbour.Slot));
            }
        }

        return (built, holders);
    }

    /// <summary>Whether anything bars the leaf as it turns or slides: a full block or a conflicting piece
    /// where a panel will be, a full block in a space a door sweeps, one of <paramref name="others"/> meeting
    /// what the leaf sweeps or where it ends, or another piece, not its own and not what holds it, meeting
    /// what it sweeps.  <paramref name="items"/> measures the pieces' boxes.</summary>
    public static bool InTheWay(
        IBlockReader world, Leaf leaf, IReadOnlyList<(Vector3, Vector3)> others, ItemRegistry? items = null)
    {
        var moved = leaf.Moved();

        // Where each panel will be must be open, and hold nothing its piece conflicts with.
        var own = leaf.Panels.Select(p => (p.Space, p.Piece.Slot)).ToHashSet();
        var held = leaf.Panels.Select(p => p.Space).ToHashSet();
        foreach (var (at, piece) in moved)
        {
            var block = world.GetBlock(at);
            // A space that holds no pieces must be an open block.
            if (!BlockRegistry.IsPieces(block) && !world.Blocks[block].IsOpen) return true;
            var pieces = world.PiecesAt(at);
            // A slot the leaf's own panels leave does not count against it.
            if (pieces is not null && pieces.Any(p => !own.Contains((at, p.Slot)) &&
                                                      PieceSlots.Conflicts(p.Slot, piece.Slot))) return true;
        }

        // The spaces the leaf takes now and where it ends up are left out of the piece-by-piece test.
        var spaces = held.Concat(moved.Select(p => p.Space)).ToHashSet();

        // A gate passes through where it is and where it goes; a door through the spaces its quarter sweeps,
        // which must hold no full block.
        IEnumerable<BlockPos> passing;
        HashSet<(BlockPos, PieceSlot)> swept;
        if (leaf.Slides)
        {
            passing = moved.Select(p => p.Space).Concat(held).Distinct();
            // A gate rides on its track, under where it is and where it goes, so those members
            // never bar it.
            swept = (TrackOf(world, leaf, true) ?? []).Concat(TrackOf(world, leaf, false) ?? []).ToHashSet();
        }
        else
        {
            // Every space the quarter sweeps must be open or a pieces space.
            var cells = SweptCells(leaf, moved);
            foreach (var cell in cells)
            {
                var here = world.GetBlock(cell);
                if (!BlockRegistry.IsPieces(here) && !world.Blocks[here].IsOpen) return true;
            }

            passing = cells;
            // The door turns on the members round its post, so they are left out.
            swept = HingeMembers(world, leaf).ToHashSet();
        }

        var boxes = SweptBoxes(leaf, moved, items);
        var edges = moved.SelectMany(p => PieceGeometry.Boxes(p.Space, p.Piece, items)).ToList();
        // Each box in others is tested against both the sweep and the panels where they end up.
        foreach (var other in others)
            if (boxes.Any(b => Overlap(b, other)) || edges.Any(b => Overlap(b, other))) return true;

        foreach (var space in passing)
        {
            if (!spaces.Contains(space) && BlockRegistry.IsPieces(world.GetBlock(space)) &&
                world.PiecesAt(space) is { } pieces)
                foreach (var piece in pieces)
                {
                    // The leaf's own pieces and what it rides or turns on are skipped. Every other
                    // piece in a passing space is tested box by box.
                    if (own.Contains((space, piece.Slot)) || swept.Contains((space, piece.Slot))) continue;
                    if (PieceGeometry.Boxes(space, piece, items).Any(box => boxes.Any(b => Overlap(b, box)))) return true;
                }
        }

        return false;
    }

    /// <summary>Whether a push from this world point swings a shut, unlatched hinged leaf open: the point is
    /// on the side of the post's line the leaf turns away from.</summary>
    public static bool PushedOpenFrom(Leaf leaf, Vector3 point)
    {
        // Only a shut, unlatched, hinged leaf can be pushed open.
        if (leaf.Slides || leaf.IsOpen || leaf.Latched || leaf.Hinge is not { } hinge) return false;

        int axis = PieceSlots.AxisOf(hinge.Into);
        // The sign combines which side the leaf opens into with whether it swings out. A point
        // strictly on the negative side pushes it open.
        int sign = (PieceSlots.IsHigh(hinge.Into) ? 1 : -1) * (leaf.SwingsOut ? -1 : 1);
        float plane = Get(hinge.Line, axis) * Size;
        return (PieceGeometry.GetAxis(point, axis) - plane) * sign < 0;
    }

    /// <summary>The boxes the leaf sweeps as it moves: for a gate each panel's box stretched from where it is
    /// to where it goes, for a door each panel's quarter turn boxed in steps of
    /// <see cref="SwingTestDegrees"/>, in slabs across its width.</summary>
    public static IReadOnlyList<(Vector3 Min, Vector3 Max)> SweptBoxes(
        Leaf leaf, IReadOnlyList<LeafPanel> moved, ItemRegistry? items = null)
    {
        var boxes = new List<(Vector3, Vector3)>();
        // moved must match leaf.Panels one for one and in the same order, because panels are
        // paired by index.
        for (int i = 0; i < leaf.Panels.Count; i++)
        {
            var shut = leaf.Panels[i];
            var open = moved[i];
            if (leaf.Slides)
            {
                var (omin, omax) = PieceGeometry.Boxes(shut.Space, shut.Piece, items)[0];
                var (nmin, nmax) = PieceGeometry.Boxes(open.Space, open.Piece, items)[0];
                boxes.Add(In(Vector3.Min(omin, nmin), Vector3.Max(omax, nmax),
                    PieceSlots.AxisOf(PieceSlots.FaceOf(shut.Piece.Slot))));
                continue;
            }

            var pose = HingePose.Of(shut.Space, shut.Piece);
            var point = HingePose.Of(open.Space, open.Piece);
            var along = Unit(pose.Toward);
            var across = Unit(point.Toward);
            var line = new Vector3(pose.Line.X, pose.Line.Y, pose.Line.Z) * Size;
            float bottom = pose.Row * Size + ClearanceM, top = (pose.Row + 1) * Size - ClearanceM;
            float short0 = pose.Distance * Size + ClearanceM, short1 = (pose.Distance + 1) * Size - ClearanceM;

            // The far corners reach past the chord of each step, far enough to take in the arc between.
            float stretch = 1 / MathF.Cos(SwingTestDegrees / 2f * 3.1415927f / 180f);

            // Nine steps run from 0–10° up to 80–90°, so each door panel gives 9 × 5 = 45 boxes.
            for (int degrees = SwingTestDegrees; degrees <= 90; degrees += SwingTestDegrees)
            {
                float fromAngle = (degrees - SwingTestDegrees) * 3.1415927f / 180f;
                float toAngle = degrees * 3.1415927f / 180f;
                var first = MathF.Cos(fromAngle) * along + MathF.Sin(fromAngle) * across;
                var last = MathF.Cos(toAngle) * along + MathF.Sin(toAngle) * across;
                for (int slab = 0; slab < SwingPieces; slab++)
                {
                    // Each slab is a fifth of the panel's width, held in by the clearance. At
                    // distance 1 the panel spans 0.55 to 0.95 m from the line, so each slab is
                    // 0.08 m.
                    float near = short0 + (short1 - short0) * slab / SwingPieces;
                    float far = short0 + (short1 - short0) * (slab + 1) / SwingPieces;
                    var corners = new[] { line + first * near, line + first * far * stretch,
                                          line + last * near, line + last * far * stretch };
                    var lo = corners.Aggregate(Vector3.Min);
                    var hi = corners.Aggregate(Vector3.Max);
                    // Height is set straight from the row, not from the corners. Row 2 spans 1.05
                    // to 1.45 m.
                    PieceGeometry.SetAxis(ref lo, pose.Axis, bottom);
                    PieceGeometry.SetAxis(ref hi, pose.Axis, top);
                    boxes.Add((lo, hi));
                }
            }
        }

        return boxes;
    }

    /// <summary>Takes the panels <paramref name="from"/> out of their spaces and writes the panels
    /// <paramref name="to"/> into theirs; a space left with nothing is cleared.  The spaces touched are
    /// returned in the order they were first touched.</summary>
    public static List<BlockPos> Put(VoxelWorld world, IEnumerable<LeafPanel> from, IEnumerable<LeafPanel> to)
    {
        var spaces = new Dictionary<BlockPos, SpacePieces>();
        var order = new List<BlockPos>();

        // Each space is read from the world once, so every change to it adds up in one
        // SpacePieces.
        SpacePieces At(BlockPos at)
        {
            if (spaces.TryGetValue(at, out var found)) return found;
            spaces[at] = found = world.PiecesAt(at) ?? SpacePieces.Empty;
            order.Add(at);
            return found;
        }

        // All removals are made before any write. A panel moving into a slot that another panel of
        // the leaf is leaving is then written, not wiped.
        foreach (var (at, piece) in from) spaces[at] = At(at).Without(piece.Slot);
        foreach (var (at, piece) in to) spaces[at] = At(at).Without(piece.Slot).With(piece);
        // A space left with no pieces is written as null, which clears it.
        foreach (var at in order) world.SetPieces(at, spaces[at].Count > 0 ? spaces[at] : null);
        return order;
    }

    /// <summary>Where a panel is once its leaf has opened or shut: a runner's panel steps along its way, out
    /// or back, and a hinged panel turns a quarter on the post; either way its open flag flips.</summary>
    public static LeafPanel MovedPanel(LeafPanel panel)
    {
        var (space, piece) = panel;
        bool open = PieceSwing.Open(piece.Swing);
        if ((piece.Fit & PieceFit.Runner) != 0)
        {
            int way = PieceSlots.WaysOf(PieceSlots.FaceOf(piece.Slot))[PieceSwing.Edge(piece.Swing)];
            int out_ = PieceSwing.Distance(piece.Swing) + 1;
            // A runner moves Distance + 1 spaces: forward when shut, back when open. A gate 3 wide
            // has Distance 2 and moves 3 spaces.
            var at = Step(space, way, open ? -out_ : out_);
            return new LeafPanel(at, piece with { Swing = PieceSwing.WithOpen(piece.Swing, !open) });
        }

        var pose = HingePose.Of(space, piece);
        bool outward = PieceSwing.Out(piece.Swing);
        // Turning inward swaps toward and into whether the leaf is opening or shutting, so the
        // same swap undoes itself. Turning outward flips one of the two, and which one depends on
        // the open flag.
        var (toward, into) = !outward
            ? (pose.Into, pose.Toward)
            : open
                ? (pose.Into, PieceSlots.Opposite(pose.Toward))
                : (PieceSlots.Opposite(pose.Into), pose.Toward);
        // The panel keeps its distance from the post, so the panel d spaces along lands d spaces
        // along the new way.
        var (home, face, edge) = pose.At(toward, into, pose.Distance).Place();
        byte swing = PieceSwing.WithOpen(PieceSwing.WithOut(PieceSwing.WithDistance(PieceSwing.WithEdge(0, edge), pose.Distance), outward), !open);
        return new LeafPanel(home, piece with { Slot = PieceSlots.Panel(face), Swing = swing });
    }

    /// <summary>Every space a hinged leaf passes through while it turns from its pose to the reverse of it.</summary>
    private static List<BlockPos> SweptCells(Leaf leaf, IReadOnlyList<LeafPanel> moved)
    {
        var closed = HingePose.Of(leaf.Home.Space, leaf.Home.Piece);
        var reversed = HingePose.Of(moved[0].Space, moved[0].Piece);
        var cells = new List<BlockPos>();
        for (int row = closed.Row; row < closed.Row + leaf.High; row++)
        for (int c = 0; c < leaf.Wide; c++)
        for (int r = 0; r < leaf.Wide; r++)
        {
            // Only cells inside a quarter disc of radius Wide are kept. With Wide 4, only c = r =
            // 3 is dropped (9 + 9 ≥ 16).
            if (c * c + r * r >= leaf.Wide * leaf.Wide) continue;
            var at = With(default, closed.Axis, row);
            at = With(at, PieceSlots.AxisOf(closed.Toward), PostCoord(closed.Line, closed.Toward, c));
            at = With(at, PieceSlots.AxisOf(reversed.Toward), PostCoord(closed.Line, reversed.Toward, r));
            cells.Add(at);
        }

        return cells;
    }

    /// <summary>The members round the post's edge of each row of a hinged leaf.</summary>
    private static List<(BlockPos, PieceSlot)> HingeMembers(IBlockReader world, Leaf leaf)
    {
        var members = new List<(BlockPos, PieceSlot)>();
        var closed = HingePose.Of(leaf.Home.Space, leaf.Home.Piece);
        for (int row = closed.Row; row < closed.Row + leaf.High; row++)
        {
            var pose = closed with { Row = row, Distance = 0 };
            var (at, face, edge) = pose.Place();
            foreach (var (space, slot) in RoundLine(at, PieceSlots.EdgesOf(face)[edge]))
                if (world.PiecesAt(space)?.At(slot) is { } piece && PieceSlots.KindOf(piece.Slot) == SlotKind.Member)
                    members.Add((space, slot));
        }

        return members;
    }

    /// <summary>The members a gate slides along: along its bottom edge, or failing that its top edge,
    /// whichever has a member at every space of the gate, and with <paramref name="ahead"/> also at every
    /// space it slides to; null when neither does.</summary>
    private static List<(BlockPos, PieceSlot)>? TrackOf(IBlockReader world, Leaf leaf, bool ahead)
    {
        var panel = leaf.Home;
        var slot = panel.Piece.Slot;
        int face = PieceSlots.FaceOf(slot);
        bool open = leaf.IsOpen;
        var positions = Enumerable.Range(0, leaf.Wide).Select(c => Step(panel.Space, leaf.Way, c)).ToList();
        // An open gate slides back and a shut one forward, in both cases by its own width.
        if (ahead) positions.AddRange(Enumerable.Range(0, leaf.Wide)
            .Select(c => Step(panel.Space, leaf.Way, open ? c - leaf.Wide : c + leaf.Wide)));
        // The bottom edge is tried first, so a gate with both tracks rides the bottom one.
        foreach (bool high in new[] { false, true })
        {
            int out_ = PieceSlots.FaceOn(leaf.RowAxis, high);
            var edge = PieceSlots.EdgeOf(face, out_)!.Value;
            var rails = new List<(BlockPos, PieceSlot)>();
            bool continuous = true;
            foreach (var position in positions)
            {
                // The top edge is looked for on the highest row, High − 1 steps up.
                var at = high ? Step(position, out_, leaf.High - 1) : position;
                var line = RoundLine(at, edge)
                    .Where(m => world.PiecesAt(m.Item1)?.At(m.Item2) is { } piece &&
                                PieceSlots.KindOf(piece.Slot) == SlotKind.Member).ToList();
                // One position with no member round its edge rules out that whole edge.
                if (line.Count == 0) { continuous = false; break; }
                rails.AddRange(line);
            }

            if (continuous) return rails;
        }

        return null;
    }

    /// <summary>The hinged leaf a panel is part of, found from its panel at home.</summary>
    private static Leaf? HingedOf(IBlockReader world, BlockPos space, Piece piece)
    {
        var pose = HingePose.Of(space, piece);
        bool open = PieceSwing.Open(piece.Swing);
        bool swingsOut = PieceSwing.Out(piece.Swing);
        static LeafPanel? Panel(IBlockReader w, HingePose p, bool open, bool swingsOut) =>
            PanelAt(w, p) is { Piece.Fit: var fit } panel && (fit & PieceFit.Hinge) != 0 &&
            HingePose.Of(panel.Space, panel.Piece) == p &&
            PieceSwing.Open(panel.Piece.Swing) == open && PieceSwing.Out(panel.Piece.Swing) == swingsOut
                ? panel
                : null;

        // Down the post to the panel at home; a gap on the way means the leaf is not whole.
        int? home = null;
        // The walk down is at most MostHigh rows. A missing or mismatched panel at the post means
        // the leaf isn't whole.
        for (int row = pose.Row; row > pose.Row - MostHigh; row--)
        {
            if (Panel(world, pose with { Row = row, Distance = 0 }, open, swingsOut) is not
                { Piece.Fit: var fit })
                return null;
            if ((fit & PieceFit.Home) != 0) { home = row; break; }
        }

        if (home is null) return null;

        // Up from home, until another leaf's home or no panel at the post, each row as far along as it goes.
        var found = new List<LeafPanel>();
        int high = 0;
        int rows = 0;
        for (int row = home.Value; row < home.Value + MostHigh; row++)
        {
            // Going up stops at a row with no panel at the post, or at another leaf's home.
            if (Panel(world, pose with { Row = row, Distance = 0 }, open, swingsOut) is not { Piece.Fit: var f } ||
                (row > home && (f & PieceFit.Home) != 0))
                break;

            int panels = 0;
            while (panels < MostWide && Panel(world, pose with { Row = row, Distance = panels }, open, swingsOut) is { } panel)
            {
                found.Add(panel);
                panels++;
            }

            // The widest row sets the leaf's width.
            high = Math.Max(high, panels);
            rows++;
        }

        var leaf = new Leaf(false, found, high, rows, pose with { Row = home.Value, Distance = 0 }, -1, pose.Axis);
        // The starting panel must be among those found, or no leaf is returned.
        return leaf.Holds(space, piece.Slot) ? leaf : null;
    }

    /// <summary>The sliding leaf a panel is part of, found from its panel at home.</summary>
    private static Leaf? SlidingOf(IBlockReader world, BlockPos space, Piece piece)
    {
        var slot = piece.Slot;
        int face = PieceSlots.FaceOf(slot);
        int way = PieceSlots.WaysOf(face)[PieceSwing.Edge(piece.Swing)];
        int rowAxis = 3 - PieceSlots.AxisOf(face) - PieceSlots.AxisOf(way);
        int twin = PieceSlots.FaceOn(rowAxis, true);
        // Distance + 1 is the gate's width, because HangOnRunners stores wide − 1 there.
        int moved = PieceSwing.Distance(piece.Swing) + 1;
        Piece? Runner(BlockPos at) =>
            world.PiecesAt(at)?.At(slot) is { } panel && (panel.Fit & PieceFit.Runner) != 0 &&
            panel.Swing == piece.Swing ? panel : null;

        // Down the rows and back along the way to the panel at home, while the rows below are this leaf's.
        BlockPos? home = null;
        // Each row down is searched back along the way, as far as the gate is wide, for the home
        // panel.
        for (int step = 0; step > -MostHigh && home is null; step--)
        {
            for (int towards = 0; towards < moved; towards++)
            {
                var at = Step(Step(space, twin, step), way, -towards);
                if (Runner(at) is { Fit: var fit } && (fit & PieceFit.Home) != 0)
                {
                    home = at;
                    break;
                }
            }

            // The search stops when the row below holds no runner panel of this leaf.
            if (home is null && Runner(Step(space, twin, step - 1)) is null) break;
        }

        if (home is null) return null;

        // Up from home, until another leaf's home or no panel, each row as far along as the leaf is wide.
        var found = new List<LeafPanel>();
        int high = 0;
        for (int step = 0; step < MostHigh; step++)
        {
            var at = Step(home.Value, twin, step);
            // Going up stops at the first row without a runner, or at another leaf's home.
            if (Runner(at) is not { Fit: var fit } || (step > 0 && (fit & PieceFit.Home) != 0))
                break;

            int panels = 0;
            while (panels < moved && Runner(Step(at, way, panels)) is { } panel)
            {
                found.Add(new LeafPanel(Step(at, way, panels), panel));
                panels++;
            }

            high++;
        }

        var leaf = new Leaf(true, found, moved, high, null, way, rowAxis);
        return leaf.Holds(space, slot) ? leaf : null;
    }

    /// <summary>The panel at this pose, or null.</summary>
    private static LeafPanel? PanelAt(IBlockReader world, HingePose pose)
    {
        var (at, edge, face) = pose.Place();
        return world.PiecesAt(at)?.At(PieceSlots.Panel(edge)) is { } panel ? new LeafPanel(at, panel) : null;
    }

    /// <summary>Whether a member stands round the edge of this pose's panel.</summary>
    private static bool MemberAcross(IBlockReader world, HingePose pose)
    {
        var (at, face, edge) = pose.Place();
        return RoundLine(at, PieceSlots.EdgesOf(face)[edge])
            .Any(m => world.PiecesAt(m.Item1)?.At(m.Item2) is { } piece &&
                      PieceSlots.KindOf(piece.Slot) == SlotKind.Member);
    }

    /// <summary>Whether a member lies along the top or bottom edge of this pose's panel.</summary>
    private static bool MemberAlong(IBlockReader world, HingePose pose, bool up)
    {
        var (at, face, _) = pose.Place();
        var edge = PieceSlots.EdgeOf(face, PieceSlots.FaceOn(pose.Axis, up))!.Value;
        return RoundLine(at, edge).Any(m => world.PiecesAt(m.Item1)?.At(m.Item2) is { } piece &&
                                            PieceSlots.KindOf(piece.Slot) == SlotKind.Member);
    }

    /// <summary>Whether a member lies along the edge of a panel on this side.</summary>
    private static bool MemberBetween(IBlockReader world, BlockPos at, PieceSlot slot, int side)
    {
        var edge = PieceSlots.EdgeOf(PieceSlots.FaceOf(slot), side)!.Value;
        return RoundLine(at, edge).Any(m => world.PiecesAt(m.Item1)?.At(m.Item2) is { } piece &&
                                            PieceSlots.KindOf(piece.Slot) == SlotKind.Member);
    }

    /// <summary>The four spaces that share an edge, the space itself first, each with the edge as it is seen
    /// from there.</summary>
    public static IEnumerable<(BlockPos Space, PieceSlot Edge)> RoundLine(BlockPos space, PieceSlot edge)
    {
        // The four spaces are: the space itself, the one across face a, the one across b, and the
        // one across both. Each step across a face flips that face in the edge as seen from the
        // new space.
        var (a, b) = PieceSlots.FacesOf(edge);
        foreach (var (acrossA, acrossB) in new[]
            { (false, false), (true, false), (false, true), (true, true) })
        {
            var (ax, ay, az) = acrossA ? PieceSlots.Directions[a] : (0, 0, 0);
            var (bx, by, bz) = acrossB ? PieceSlots.Directions[b] : (0, 0, 0);
            var seen = PieceSlots.EdgeOf(
                acrossA ? PieceSlots.Opposite(a) : a, acrossB ? PieceSlots.Opposite(b) : b)!.Value;
            yield return (space.Offset(ax + bx, ay + by, az + bz), seen);
        }
    }

    /// <summary>
    /// Boxes must pass into each other by more than 1 mm on every axis. Boxes that only touch, like
    /// a.Max.X = 1.0 against b.Min.X = 1.0, do not overlap.
    /// </summary>
    private static bool Overlap((Vector3 Min, Vector3 Max) a, (Vector3 Min, Vector3 Max) b) =>
        a.Min.X < b.Max.X - 1e-3f && a.Max.X > b.Min.X + 1e-3f &&
        a.Min.Y < b.Max.Y - 1e-3f && a.Max.Y > b.Min.Y + 1e-3f &&
        a.Min.Z < b.Max.Z - 1e-3f && a.Max.Z > b.Min.Z + 1e-3f;

    /// <summary>A box held in by the clearance on every axis but the thick one.</summary>
    private static (Vector3 min, Vector3 max) In(Vector3 min, Vector3 max, int thick)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            // The thick axis is not held in, so the panel still takes up its full thickness.
            if (axis == thick) continue;
            PieceGeometry.SetAxis(ref min, axis, PieceGeometry.GetAxis(min, axis) + ClearanceM);
            PieceGeometry.SetAxis(ref max, axis, PieceGeometry.GetAxis(max, axis) - ClearanceM);
        }

        return (min, max);
    }

    /// <summary>The unit vector of one of the six faces.</summary>
    private static Vector3 Unit(int face)
    {
        var (x, y, z) = PieceSlots.Directions[face];
        return new Vector3(x, y, z);
    }

    /// <summary>The space this many whole spaces along a face away from a space.</summary>
    public static BlockPos Step(BlockPos space, int face, int steps)
    {
        var (x, y, z) = PieceSlots.Directions[face];
        return space.Offset(x * steps, y * steps, z * steps);
    }

    /// <summary>Which way along its axis a face points.</summary>
    public static int Sign(int face) => PieceSlots.IsHigh(face) ? 1 : -1;

    public static int Get(BlockPos at, int axis) => axis switch { 0 => at.X, 1 => at.Y, _ => at.Z };

    public static BlockPos With(BlockPos at, int axis, int value)
    {
        switch (axis) { case 0: return at with { X = value }; case 1: return at with { Y = value }; default: return at with { Z = value }; }
    }

    // Metres to a space.
    private static readonly float Size = 0.5f;

    /// <summary>The coordinate, along a way's axis, of the space this many steps from a post's line.</summary>
    internal static int PostCoord(BlockPos line, int toward, int steps) =>
        PieceSlots.IsHigh(toward) ? Get(line, PieceSlots.AxisOf(toward)) + steps
                                  : Get(line, PieceSlots.AxisOf(toward)) - steps - 1;
}
