/*
 * Turns a catalog family and its chosen settings into a blueprint's piece list. Layout reads
 * values through Settings, which falls back to the family's defaults, and passes them to the one
 * layout method picked by the family key. That method lays pieces into a LayoutBuilder keyed by
 * space and slot, so a later piece in the same space and slot replaces the earlier one. Openings
 * are built in two passes: panels are laid first, then Hang or HangOnRunners walks the leaf spaces
 * from Hinged or OnRunners and adds fittings and swing to those panels, throwing if one is
 * missing. The blueprint lists the pieces in a fixed sorted order and names any settings that
 * differ from their defaults.
 */
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// The shape each family is built from, in terms of pieces. A layout is a
/// system rather than a blueprint: the numbers are the settings, and changing
/// one changes the piece list to suit.
/// </summary>
public static class CatalogLayouts
{
    private const string Wattle = "wattle";
    private const int Far = 4;

    /// <summary>
    /// Lay out one family at the settings given; any setting left out keeps its
    /// standard.
    /// </summary>
    public static Blueprint Layout(CatalogFamily family, IReadOnlyDictionary<string, string> settings, string key)
    {
        // Both helpers live only for this call, and the family method below writes every piece
        // into this one builder.
        var s = new Settings(family, settings);
        var layout = new LayoutBuilder();

        // The family key picks exactly one layout method; a key with no case fails here, before
        // any blueprint is made.
        switch (family.Key)
        {
            case "floor": Floor(layout, s); break;
            case "wall": Wall(layout, s); break;
            case "roof": Roof(layout, s); break;
            case "ramp": Ramp(layout, s); break;
            case "stairs": Stairs(layout, s); break;
            case "ladder": Ladder(layout, s); break;
            case "sign": Sign(layout, s); break;
            case "door": Door(layout, s); break;
            case "trapdoor": Trapdoor(layout, s); break;
            case "window": Window(layout, s); break;
            case "lamp_post": LampPost(layout, s); break;
            case "sconce": Sconce(layout, s); break;
            case "lantern": Lantern(layout, s); break;
            case "fence": Fence(layout, s); break;
            case "railing": Railing(layout, s); break;
            case "gate": Gate(layout, s); break;
            default: throw new InvalidOperationException($"The catalog family '{family.Key}' has no layout.");
        }

        // Lists only settings that were given and differ from their default, in the family's own
        // order. A setting given at its default value, or a given key the family doesn't declare,
        // is left out. Each entry is the setting's name and NameOf its value, both lowercased.
        var changed = family.Settings
            .Where(setting => settings.GetValueOrDefault(setting.Key) is { } value && value != setting.Default)
            .Select(setting => $"{setting.Name.ToLowerInvariant()} {setting.NameOf(settings[setting.Key]).ToLowerInvariant()}");

        // The description gains a parenthesised, comma-joined list only when at least one setting
        // differs; otherwise it is the family's text unchanged. Pieces come from the builder's
        // sorted Entries, so their order doesn't depend on the order the family method laid them.
        return new Blueprint
        {
            Key = key,
            Name = family.Name,
            Description = changed is { } parts && string.Join(", ", parts) is { Length: > 0 } detail
                ? $"{family.Description} ({detail})"
                : family.Description,
            Category = family.Category,
            Pieces = layout.Entries,
        };
    }

    /// <summary>
    /// How a hinged leaf stands in an opening: the spaces from
    /// <paramref name="home"/>, on <paramref name="face"/>, hinged on
    /// <paramref name="edge"/>, <paramref name="wide"/> by <paramref name="high"/>.
    /// </summary>
    /// <returns>
    /// Each space of the leaf, the panel slot there, its fittings, and how it
    /// swings (<see cref="PieceSwing"/>).
    /// </returns>
    public static IEnumerable<(BlockPos Place, PieceSlot Slot, PieceFit Fittings, byte Swing)> Hinged(
        BlockPos home, int face, int edge, int wide, int high, bool swingsOut, PieceFit fittings)
    {
        // The pose is seeded from a bare panel on the given face with only the hinge edge set in
        // its swing; its part name, style and counts only serve to build the pose.
        var pose = HingePose.Of(home, new Piece(PieceSlots.Panel(face), "", PieceStyle.Plain, 0, 1, PieceFit.None, PieceSwing.WithEdge(0, edge)));

        for (int row = 0; row < high; row++)
        {
            for (int c = 0; c < wide; c++)
            {
                // Each leaf space is the pose moved up by the row and out from the hinge by the
                // column; Place returns that space, the face whose panel sits there, and the side
                // the swing records.
                var (place, hinge, side) = (pose with { Row = pose.Row + row, Distance = c }).Place();

                // Every leaf space is marked as a panel, but only the first one (bottom row, next
                // to the hinge) carries the frame flag and the latch or lock, so the fittings
                // appear once per leaf. The swing packs the side, the column's distance from the
                // hinge and the outward flag.
                yield return (place, PieceSlots.Panel(hinge),
                    PieceFit.Panel | (row == 0 && c == 0 ? PieceFit.Frame | fittings : 0),
                    PieceSwing.WithOut(PieceSwing.WithDistance(PieceSwing.WithEdge(0, side), c), swingsOut));
            }
        }
    }

    /// <summary>
    /// How a leaf that slides on a runner stands on a face: its panels step a
    /// way along the face (<paramref name="way"/>, into
    /// <see cref="PieceSlots.WaysOf"/>) and up, and the fittings go on the
    /// bottom corner.
    /// </summary>
    public static IEnumerable<(BlockPos Place, PieceSlot Slot, PieceFit Fittings, byte Swing)> OnRunners(
        BlockPos home, int face, int way, int wide, int high, PieceFit fittings)
    {
        // way is an index into WaysOf(face); toward is the direction the leaf's columns step
        // along.
        int toward = PieceSlots.WaysOf(face)[way];
        // Axes are numbered 0, 1 and 2, so 3 minus the face's axis and the stepping axis leaves
        // the third one. For example, a face on axis 2 stepping along axis 0 rises along axis 1.
        int up = PieceSlots.FaceOn(3 - PieceSlots.AxisOf(face) - PieceSlots.AxisOf(toward), true);

        // Panels step c spaces toward and row spaces up from home. Unlike a hinged leaf, every
        // panel records the same distance, wide - 1, and only the first space gets the frame and
        // fittings.
        for (int row = 0; row < high; row++)
            for (int c = 0; c < wide; c++)
                yield return (Leaves.Step(Leaves.Step(home, toward, c), up, row), PieceSlots.Panel(face),
                    PieceFit.Runner | (row == 0 && c == 0 ? PieceFit.Frame | fittings : 0),
                    PieceSwing.WithDistance(PieceSwing.WithEdge(0, way), wide - 1));
    }

    /// <summary>
    /// Which edge of a face a leaf's <paramref name="edge"/> names on it: the
    /// same numbering <see cref="Hinged"/> places a leaf by.
    /// </summary>
    public static int EdgeOn(int face, PieceSlot edge) => PieceSlots.EdgesOf(face).ToList().IndexOf(edge);

    /// <summary>As <see cref="EdgeOn"/>, for a way along a face.</summary>
    private static int WayOn(int face, int toward) => PieceSlots.WaysOf(face).ToList().IndexOf(toward);

    /// <summary>
    /// Latch and lock are separate yes settings, so a leaf can carry neither, either or both.
    /// </summary>
    private static PieceFit FittingsOf(Settings s)
        => (s.Yes("latch") ? PieceFit.Latch : PieceFit.None) | (s.Yes("lock") ? PieceFit.Lock : PieceFit.None);

    private static void LampPost(LayoutBuilder layout, Settings s)
    {
        int height = s.Number("height");

        layout.Run(0, 0, 0, PieceSlot.Post, height, s["material"]);
        // The post fills rows 0 to height - 1, so the fitting goes on the floor slot of the space
        // just above its top.
        layout.Bracket(0, height, 0, PieceSlot.FittingFloor, LightOf(s["light"]));
    }

    /// <summary>
    /// A sconce is one fitting on the low-Z wall slot of the origin space; Lantern below differs
    /// only in hanging from the ceiling slot.
    /// </summary>
    private static void Sconce(LayoutBuilder layout, Settings s)
        => layout.Bracket(0, 0, 0, PieceSlot.FittingLowZ, LightOf(s["light"]));

    private static void Lantern(LayoutBuilder layout, Settings s)
        => layout.Bracket(0, 0, 0, PieceSlot.FittingCeiling, LightOf(s["light"]));

    private static void Fence(LayoutBuilder layout, Settings s)
    {
        int length = s.Number("length");
        int height = s.Number("height");
        int every = s.Number("posts");
        int rails = s.Number("rails");
        string material = s["material"];

        Posts(layout, length, height, every, material);

        // The top rail runs along the high edge of the top row.
        layout.Run(0, height - 1, 0, PieceSlot.AlongXHighYLowZ, length, material);

        // The second rail uses the same slot at row (height - 1) / 2. At height 3 that is row 1,
        // but at height 1 it is row 0, the same space and slot as the top rail, so it just
        // replaces it.
        if (rails >= 2)
            layout.Run(0, (height - 1) / 2, 0, PieceSlot.AlongXHighYLowZ, length, material);

        // A third rail lies on the low edge of row 0, along the ground.
        if (rails >= 3)
            layout.Run(0, 0, 0, PieceSlot.AlongXLowYLowZ, length, material);

        // The style picks the infill. Picket uses the material's panel in picket style, wattle
        // uses the wattle part itself, and any other style leaves only posts and rails.
        var (between, style) = s["style"] switch
        {
            "picket" => (CatalogParts.Panel(material), PieceStyle.Picket),
            Wattle => (Wattle, PieceStyle.Plain),
            _ => ((string?)null, PieceStyle.Plain),
        };

        // Infill covers every space of the run, length by height, on the low-Z wall slot.
        if (between is not null)
            for (int row = 0; row < height; row++)
                for (int dx = 0; dx < length; dx++)
                    layout.Panel(dx, row, 0, PieceSlot.WallLowZ, between, style);
    }

    private static void Railing(LayoutBuilder layout, Settings s)
    {
        int length = s.Number("length");
        int height = s.Number("height");
        string material = s["material"];

        Posts(layout, length, height, 2, material);
        layout.Run(0, height - 1, 0, PieceSlot.AlongXHighYLowZ, length, material);

        // Rods go at odd x and posts at even x, both on the low-X upright slot, so they never
        // collide. The far-end post uses the high-X slot. One rod is laid per row up to the full
        // height.
        for (int dx = 1; dx < length; dx += 2)
            for (int row = 0; row < height; row++)
                layout.Rod(dx, row, 0, PieceSlot.UprightLowXLowZ, material);
    }

    private static void Gate(LayoutBuilder layout, Settings s)
    {
        int width = s.Number("width");
        int height = s.Number("height");
        string material = s["material"];

        // A double gate is two leaves, each width spaces wide, so the opening spans twice the
        // width.
        int areas = s["kind"] == "double" ? 2 * width : width;
        var style = Style(s["style"]);

        // The panels must be laid before Hang below, which only refits existing panels and throws
        // if one is missing.
        for (int row = 0; row < height; row++)
            for (int dx = 0; dx < areas; dx++)
                layout.Panel(dx, row, 0, PieceSlot.WallLowZ, CatalogParts.Panel(material), style);

        layout.Run(0, 0, 0, PieceSlot.UprightLowXLowZ, height, material);
        layout.Run(areas - 1, 0, 0, PieceSlot.UprightHighXLowZ, height, material);

        // Any value other than right hinges a single gate on the left. A double gate hangs one
        // leaf from each end, each width spaces wide, and gates always swing out.
        bool hingeRight = s["hinge"] == "right";

        if (s["kind"] == "double" || !hingeRight)
            layout.Hang(new BlockPos(0, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightLowXLowZ),
                wide: width, high: height, swingsOut: true, fittings: FittingsOf(s));

        if (s["kind"] == "double" || hingeRight)
            layout.Hang(new BlockPos(areas - 1, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightHighXLowZ),
                wide: width, high: height, swingsOut: true, fittings: FittingsOf(s));
    }

    /// <summary>Upright pieces along a run, every <paramref name="every"/> spaces, and one at the far end.</summary>
    private static void Posts(LayoutBuilder layout, int length, int height, int every, string material)
    {
        // The loop runs one past the last space so the far end always gets a post. Inner posts
        // stand on the low-X edge of their space, and the end post on the high-X edge of the last
        // space. For example, length 5 with every 2 gives low-X posts at 0, 2 and 4 and a high-X
        // post at 4; length 4 gives low-X at 0 and 2 and high-X at 3.
        for (int dx = 0; dx <= length; dx++)
        {
            if (dx % every == 0 || dx == length)
                layout.Run(dx < length ? dx : length - 1, 0, 0,
                    dx < length ? PieceSlot.UprightLowXLowZ : PieceSlot.UprightHighXLowZ, height, material);
        }
    }

    /// <summary>
    /// Any unlisted light falls back to a torch.
    /// </summary>
    private static LampLight LightOf(string light) => light switch
    {
        "candle" => LampLight.Candle,
        "oil_lamp" => LampLight.OilLamp,
        "glass_lamp" => LampLight.GlassLamp,

        _ => LampLight.Torch,
    };

    private static void Door(LayoutBuilder layout, Settings s)
    {
        string kind = s["kind"];
        int width = s.Number("width");
        int height = s.Number("height");
        string material = s["material"];

        var style = Style(s["style"]);
        bool hingeRight = s["hinge"] == "right";
        var fittings = FittingsOf(s);
        bool frame = s.Yes("frame");
        string panel = CatalogParts.Panel(material);

        if (kind == "sliding")
        {
            // The hinge setting picks which half of a two-leaf-wide opening holds the leaf. Right
            // puts it at spaces 0 to width - 1, anything else at width to 2 * width - 1. For
            // example, width 2 on the left lays panels at x 2 and 3.
            int stand = hingeRight ? 0 : width;

            for (int row = 0; row < height; row++)
                for (int c = stand; c < stand + width; c++)
                    layout.Panel(c, row, 0, PieceSlot.WallLowZ, panel, style);

            BlockPos far;
            int way;

            // far is the outer end of the laid half, and way is the index of the direction
            // OnRunners steps from there. Every space it reaches must already hold a panel, or
            // Refit throws.
            if (!hingeRight)
                (far, way) = (new BlockPos(2 * width - 1, 0, 0), WayOn(4, 0));
            else
                (far, way) = (new BlockPos(0, 0, 0), WayOn(4, 1));

            // The runner spans 2 * width spaces along the high edge of the top row, covering the
            // open half as well as the leaf's.
            layout.Run(0, height - 1, 0, PieceSlot.AlongXHighYLowZ, 2 * width, material);
            layout.HangOnRunners(far, 4, way, width, height, fittings);

            if (frame)
            {
                // With a frame, a sliding door gets a single upright at the outer end of the
                // leaf's half: x 0 for right, 2 * width - 1 otherwise.
                if (hingeRight)
                    layout.Run(0, 0, 0, PieceSlot.UprightLowXLowZ, height, material);
                else
                    layout.Run(2 * width - 1, 0, 0, PieceSlot.UprightHighXLowZ, height, material);
            }
        }
        else
        {
            // Hinged and double doors fill the whole opening with panels before any leaf is hung,
            // because Hang only refits panels already laid.
            int areas = kind == "double" ? 2 * width : width;

            for (int row = 0; row < height; row++)
                for (int c = 0; c < areas; c++)
                    layout.Panel(c, row, 0, PieceSlot.WallLowZ, panel, style);

            if (frame)
            {
                layout.Run(0, 0, 0, PieceSlot.UprightLowXLowZ, height, material);
                layout.Run(areas - 1, 0, 0, PieceSlot.UprightHighXLowZ, height, material);
                // The head lies on the low-Y edge of row height, one row above the panels,
                // spanning the whole opening.
                layout.Run(0, height, 0, PieceSlot.AlongXLowYLowZ, areas, material);
            }

            // Only the exact value out swings outward; anything else swings in.
            bool swingsOut = s["swing"] == "out";

            // As with Gate, a single door hinges on the left unless the setting is right, and a
            // double door hangs one leaf from each end.
            if (kind == "double" || !hingeRight)
                layout.Hang(new BlockPos(0, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightLowXLowZ),
                    wide: width, high: height, swingsOut, fittings);

            if (kind == "double" || hingeRight)
                layout.Hang(new BlockPos(areas - 1, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightHighXLowZ),
                    wide: width, high: height, swingsOut, fittings);
        }
    }

    private static void Trapdoor(LayoutBuilder layout, Settings s)
    {
        int width = s.Number("width");
        int depth = s.Number("depth");
        string material = s["material"];
        var style = Style(s["style"]);
        string panel = CatalogParts.Panel(material);

        // Trapdoor panels lie flat in row 0, running from z 0 back to z -(depth - 1).
        for (int dz = 0; dz < depth; dz++)
            for (int dx = 0; dx < width; dx++)
                layout.Panel(dx, 0, -dz, PieceSlot.Floor, panel, style);

        // nz is the z of the back row; a run along Z has to start there, because Run only steps in
        // the positive direction.
        int nz = -(depth - 1);

        // The hinge edge picks the leaf's home space and edge. Left and right use the back-row
        // corner on their side, back uses the back-left corner, and any other value hinges on the
        // front edge at the origin. Left and right pass width as wide and depth as high; back and
        // front swap them.
        var (hinge, edge, wide, high) = s["hinge_edge"] switch
        {
            "left" => (new BlockPos(0, 0, nz), PieceSlot.AlongZLowXLowY, width, depth),
            "right" => (new BlockPos(width - 1, 0, nz), PieceSlot.AlongZHighXLowY, width, depth),
            "back" => (new BlockPos(0, 0, nz), PieceSlot.AlongXLowYLowZ, depth, width),
            _ => (new BlockPos(0, 0, 0), PieceSlot.AlongXLowYHighZ, depth, width),
        };

        // A hinge edge along Z gets a member depth long, running from the back row forward; an
        // edge along X gets one width long in the hinge's row. For example, depth 3 on the left
        // covers z -2, -1 and 0 at x 0.
        if (PieceSlots.EdgeAxis(edge) == 2)
            layout.Run(hinge.X, 0, nz, edge, depth, material);
        else
            layout.Run(0, 0, hinge.Z, edge, width, material);

        // The edge index is looked up on face 2 through EdgeOn, and a trapdoor never swings
        // outward.
        layout.Hang(hinge, face: 2, edge: EdgeOn(2, edge),
            wide, high, swingsOut: false, FittingsOf(s));
    }

    private static void Window(LayoutBuilder layout, Settings s)
    {
        int width = s.Number("width");
        int height = s.Number("height");
        string material = s["frame_material"];

        // Glass and frame sit one space back, at z -1, on that space's high-Z slots, which leaves
        // the low-Z slot at z 0 for the shutters.
        if (s.Yes("glazed"))
            for (int row = 0; row < height; row++)
                for (int dx = 0; dx < width; dx++)
                    layout.Panel(dx, row, -1, PieceSlot.WallHighZ, "glass_pane");

        layout.Run(0, 0, -1, PieceSlot.AlongXLowYHighZ, width, material);
        layout.Run(0, height - 1, -1, PieceSlot.AlongXHighYHighZ, width, material);
        layout.Run(0, 0, -1, PieceSlot.UprightLowXHighZ, height, material);
        layout.Run(width - 1, 0, -1, PieceSlot.UprightHighXHighZ, height, material);

        // Two shutters need at least two spaces, so two at width 1, or any unlisted value, gives
        // one shutter.
        int shutters = s["shutters"] switch { "none" => 0, "two" when width > 1 => 2, _ => 1 };

        if (shutters > 0)
        {
            // Shutter slats use the frame material only when it is one of the catalog's woods;
            // otherwise they use plain wood.
            string slat = CatalogParts.Panel(CatalogParts.Woods.Contains(material) ? material : "wood");

            for (int row = 0; row < height; row++)
                for (int dx = 0; dx < width; dx++)
                    layout.Panel(dx, row, 0, PieceSlot.WallLowZ, slat, PieceStyle.Louvred);

            // Two shutters split the width with the larger half on the left: width 3 gives 2 and
            // 1, width 4 gives 2 and 2. The right shutter hangs from the last space, on the high-X
            // edge.
            int each = shutters == 2 ? (width + 1) / 2 : width;
            layout.Hang(new BlockPos(0, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightLowXLowZ),
                wide: each, high: height, swingsOut: false, PieceFit.None);

            if (shutters == 2)
                layout.Hang(new BlockPos(width - 1, 0, 0), face: 4, edge: PieceSlots.EdgesOf(4).ToList().IndexOf(PieceSlot.UprightHighXLowZ),
                    wide: width - each, high: height, swingsOut: false, PieceFit.None);
        }
    }

    private static void Floor(LayoutBuilder layout, Settings s)
    {
        int width = s.Number("width");
        int depth = s.Number("depth");
        string material = s["material"];

        // Beams go under every space or every second space; any other value lays no beams.
        int every = s["beams"] switch { "every" => 1, "every_2" => 2, _ => 0 };
        // With beams, the boards sit one row up, leaving row 0 for the beams beneath them.
        int level = every > 0 ? 1 : 0;

        for (int dz = 0; dz < depth; dz++)
            for (int dx = 0; dx < width; dx++)
                layout.Panel(dx, level, -dz, PieceSlot.Floor, CatalogParts.Panel(material));

        if (every == 0)
            return;

        // Beam columns follow the same rule as Posts: inner beams on the low-X edge of their
        // column, the last on the high-X edge of the last column. Each runs depth spaces forward
        // from the back row along the high-Y edge of row 0. For example, width 3 with every 2
        // gives low-X beams at 0 and 2 and a high-X beam at 2.
        for (int column = 0; column <= width; column++)
            if (column % every == 0 || column == width)
                layout.Run(column is var c && c < width ? c : width - 1, 0, -(depth - 1),
                    column >= width ? PieceSlot.AlongZHighXHighY : PieceSlot.AlongZLowXHighY, depth, material);
    }

    private static void Wall(LayoutBuilder layout, Settings s)
    {
        int length = s.Number("length");
        int height = s.Number("height");
        string material = s["material"];
        var style = Style(s["style"]);

        for (int row = 0; row < height; row++)
            for (int dx = 0; dx < length; dx++)
                layout.Panel(dx, row, 0, PieceSlot.WallLowZ, CatalogParts.Panel(material), style);

        // End posts are optional and stand on the outer edges of the first and last spaces.
        if (s.Yes("posts"))
        {
            layout.Run(0, 0, 0, PieceSlot.UprightLowXLowZ, height, material);
            layout.Run(length - 1, 0, 0, PieceSlot.UprightHighXLowZ, height, material);
        }
    }

    private static void Roof(LayoutBuilder layout, Settings s)
    {
        int span = s.Number("span");
        int length = s.Number("length");
        string material = s["material"];
        // Each slope climbs one row per space for half the span, so an odd span leaves the middle
        // line of spaces with no slope panel.
        int run = span / 2;

        for (int dx = 0; dx < length; dx++)
        {
            for (int dz = 0; dz < run; dz++)
            {
                // Both slopes rise toward the middle: the low-Z side from z 0 backward, the high-Z
                // side from z -(span - 1) forward. For example, span 6 puts the low side at z 0,
                // -1, -2 and the high side at z -5, -4, -3, in rows 0 to 2.
                layout.Panel(dx, dz, -dz, PieceSlot.SlopeLowZ, CatalogParts.Panel(material));
                layout.Panel(dx, dz, -(span - 1 - dz), PieceSlot.SlopeHighZ, CatalogParts.Panel(material));
            }
        }

        if (s["gables"] == "boarded")
        {
            // Gable boards fill the triangle under the slopes at both ends, row by row, narrowing
            // by one space on each side per row. For example, span 6 covers z -1 to -4 in row 0
            // and z -2 to -3 in row 1; the top slope row gets none.
            for (int dz = 0; dz < run - 1; dz++)
                for (int z = -(dz + 1); z >= -(span - 2 - dz); z--)
                {
                    layout.Panel(0, dz, z, PieceSlot.WallLowX, CatalogParts.Panel(material));
                    layout.Panel(length - 1, dz, z, PieceSlot.WallHighX, CatalogParts.Panel(material));
                }
        }

        // Spans of 8 or more, where run is at least 4, add a ridge and two end posts.
        if (run >= 4)
        {
            int right = run - 1;
            int left = -right;

            // The ridge is two members along X in the top slope row: one on the low-Z edge of z
            // left, one on the high-Z edge of the space behind it. For example, span 8 gives right
            // 3 and left -3, so the members sit in row 3 at z -3 and -4, where the two top slope
            // panels lie.
            layout.Run(0, right, left, PieceSlot.AlongXLowYLowZ, length, material);
            layout.Run(0, right, left - 1, PieceSlot.AlongXLowYHighZ, length, material);

            // The end posts stand just outside the roof, at x -1 and x length, rising run spaces
            // from row 0 to the ridge row.
            layout.Run(-1, 0, left, PieceSlot.UprightHighXLowZ, right + 1, material);
            layout.Run(length, 0, left, PieceSlot.UprightLowXLowZ, right + 1, material);
        }
    }

    private static void Ramp(LayoutBuilder layout, Settings s)
    {
        int rise = s.Number("rise");
        int width = s.Number("width");
        string material = s["material"];

        // Each ramp space gets one slope panel. From the second space back, a post fills the space
        // beneath it from the ground, dz spaces tall.
        for (int dx = 0; dx < width; dx++)
            for (int dz = 0; dz < rise; dz++)
            {
                layout.Panel(dx, dz, -dz, PieceSlot.SlopeLowZ, CatalogParts.Panel(material));

                if (dz > 0)
                    layout.Run(dx, 0, -dz, PieceSlot.Post, dz, material);
            }
    }

    private static void Stairs(LayoutBuilder layout, Settings s)
    {
        int rise = s.Number("rise");
        int width = s.Number("width");
        string material = s["material"];

        // Each step sets a tread one row higher and one space further back, with a riser on the
        // high-Z wall of the row below it.
        for (int dz = 0; dz < rise; dz++)
            for (int dx = 0; dx < width; dx++)
            {
                layout.Panel(dx, dz, -dz, PieceSlot.Floor, CatalogParts.Panel(material));

                if (dz > 0)
                    layout.Panel(dx, dz - 1, -dz, PieceSlot.WallHighZ, CatalogParts.Panel(material));

                // Only steps four or more rows up get posts, and only at the two outer columns;
                // each post reaches from the ground to the tread's row.
                if (dz >= 4 && (dx == 0 || dx == width - 1))
                    layout.Run(dx, 0, -dz, PieceSlot.Post, dz, material);
            }
    }

    private static void Ladder(LayoutBuilder layout, Settings s)
    {
        int height = s.Number("height");
        string material = s["material"];

        // The two rails stand on both side edges of one space, and a rung crosses the top edge of
        // each row.
        layout.Run(0, 0, 0, PieceSlot.UprightLowXLowZ, height, material);
        layout.Run(0, 0, 0, PieceSlot.UprightHighXLowZ, height, material);

        for (int row = 0; row < height; row++)
            layout.Rod(0, row, 0, PieceSlot.AlongXHighYLowZ, material);
    }

    private static void Sign(LayoutBuilder layout, Settings s)
    {
        // Sign parts are always wood, whatever the family's settings.
        string panel = CatalogParts.Panel("wood");

        // Only the exact value wall mounts the board flat. Any other value stands it on a post,
        // with the board in the post's top space.
        if (s["on"] == "wall")
        {
            layout.Panel(0, 0, 0, PieceSlot.WallLowZ, panel);
        }
        else
        {
            int post = s.Number("post_height");

            layout.Run(0, 0, 0, PieceSlot.Post, post, "wood");
            layout.Panel(0, post - 1, 0, PieceSlot.WallLowZ, panel);
        }
    }

    /// <summary>
    /// Any unlisted style falls back to plain.
    /// </summary>
    private static PieceStyle Style(string style) => style switch
    {
        "ledged" => PieceStyle.Ledged,
        "panelled" => PieceStyle.Panelled,
        "strapped" => PieceStyle.Strapped,
        "picket" => PieceStyle.Picket,
        "louvred" => PieceStyle.Louvred,

        _ => PieceStyle.Plain,
    };

    /// <summary>
    /// A catalog's settings over its standards: a setting that isn't given
    /// reads as the family's standard.
    /// </summary>
    private sealed class Settings(CatalogFamily family, IReadOnlyDictionary<string, string> values)
    {
        /// <summary>
        /// A key with no given value reads the family's default through Setting.
        /// </summary>
        public string this[string key] => values.TryGetValue(key, out var v) ? v : family.Setting(key).Default;

        /// <summary>
        /// The value is parsed with the invariant culture, so it must be a plain integer; int.Parse
        /// throws on anything else, including an empty value.
        /// </summary>
        public int Number(string key) => int.Parse(this[key], System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The match is case-sensitive: only exactly yes counts as true.
        /// </summary>
        public bool Yes(string key) => this[key] == "yes";
    }

    /// <summary>
    /// The pieces being built, by the space and slot they go in; a later piece
    /// in the same space and slot takes the earlier one's place.
    /// </summary>
    private sealed class LayoutBuilder
    {
        /// <summary>
        /// Entries are keyed by space and slot together, so two pieces in one space on different
        /// slots both stay.
        /// </summary>
        private readonly Dictionary<(BlockPos Space, PieceSlot Slot), BlueprintPiece> _entries = [];

        /// <summary>
        /// Pieces are sorted by height, then z, then x, then slot, so the list comes out in the
        /// same order whatever order they were laid in.
        /// </summary>
        public IReadOnlyList<BlueprintPiece> Entries
            => [.. _entries.Values.OrderBy(e => e.Y).ThenBy(e => e.Z).ThenBy(e => e.X).ThenBy(e => e.Slot)];

        /// <summary>
        /// A panel at a space and the slot it sits in. Nothing is rotated: a slot
        /// is absolute, so the wall with the doorway in it is built _as_ the wall
        /// with the doorway in it, without stating a turn.
        /// </summary>
        public void Panel(int x, int y, int z, PieceSlot slot, string part, PieceStyle style = PieceStyle.Plain)
            => Put(new BlockPos(x, y, z), new Piece(slot, part, style));

        /// <summary>
        /// A member reaching from its space along its slot's edge, laid as beams
        /// two spaces long, with a rod for an odd last space.
        /// </summary>
        public void Run(int x, int y, int z, PieceSlot slot, int length, string material)
        {
            // A run always steps in the positive direction of its slot's edge axis, so callers
            // start it at its lowest coordinate.
            var (nx, ny, nz) = Step(PieceSlots.EdgeAxis(slot));

            // Spaces are paired into beams, and each space records its index in the beam and the
            // beam's length. An odd last space gets a rod with a count of 1. For example, length 5
            // gives beams over 0–1 and 2–3 and a rod at 4. A length of 0 or less lays nothing.
            for (int from = 0; from < length; from += 2)
            {
                int here = Math.Min(2, length - from);
                string part = here == 2 ? CatalogParts.Beam(material) : CatalogParts.Rod(material);

                for (int i = 0; i < here; i++)
                {
                    int along = from + i;
                    Put(new BlockPos(x + nx * along, y + ny * along, z + nz * along),
                        new Piece(slot, part, PieceStyle.Plain, (byte)i, (byte)here));
                }
            }
        }

        public void Rod(int x, int y, int z, PieceSlot slot, string material)
            => Put(new BlockPos(x, y, z), new Piece(slot, CatalogParts.Rod(material)));

        /// <summary>
        /// A lamp's fitting, in the slot it hangs from, with its
        /// <see cref="PieceLight"/>.
        /// </summary>
        public void Bracket(int x, int y, int z, PieceSlot slot, LampLight light)
            => Put(new BlockPos(x, y, z), new Piece(slot, "lamp_fitting", PieceStyle.Plain,
                0, 1, PieceFit.None, 0, PieceLight.Of(light)));

        /// <summary>
        /// How a hinged leaf stands in an opening, as <see cref="CatalogLayouts.Hinged"/>
        /// says: the laid panels of the leaf get their fittings and swing.
        /// </summary>
        public void Hang(BlockPos home, int face, int edge, int wide, int high, bool swingsOut, PieceFit fittings)
        {
            // The leaf's panels must be laid before this call, or Refit throws on the first
            // missing one.
            foreach (var (place, slot, fit, swing) in CatalogLayouts.Hinged(home, face, edge, wide, high, swingsOut, fittings))
                Refit(place, slot, fit, swing);
        }

        /// <summary>
        /// How a sliding leaf stands on its runner, as <see cref="CatalogLayouts.OnRunners"/>
        /// says: the laid panels of the leaf get their fittings and swing.
        /// </summary>
        public void HangOnRunners(BlockPos home, int face, int way, int wide, int high, PieceFit fittings)
        {
            foreach (var (place, slot, fit, swing) in CatalogLayouts.OnRunners(home, face, way, wide, high, fittings))
                Refit(place, slot, fit, swing);
        }

        /// <summary>
        /// Replaces any piece already in this space and slot.
        /// </summary>
        private void Put(BlockPos space, Piece piece)
            => _entries[(space, piece.Slot)] = BlueprintPiece.Of(piece, space.X, space.Y, space.Z);

        /// <summary>
        /// Adds a leaf's part of an opening to the panel already laid there: a
        /// hinge and its panel are one piece.
        /// </summary>
        private void Refit(BlockPos space, PieceSlot slot, PieceFit fit, byte swing)
        {
            // A leaf can only refit a panel that exists; a leaf reaching past the laid panels
            // fails here rather than adding a new piece.
            if (!_entries.TryGetValue((space, slot), out var part))
                throw new InvalidOperationException($"A leaf's panel at {space} {slot} wasn't laid first.");

            // Fittings are OR-ed into the ones the panel already has, but the swing is
            // overwritten.
            _entries[(space, slot)] = part with { Fit = part.Fit | fit, Swing = swing };
        }

        /// <summary>
        /// Axis 0 steps along x and 1 along y; any other value steps along z.
        /// </summary>
        private static (int X, int Y, int Z) Step(int axis) => axis switch { 0 => (1, 0, 0), 1 => (0, 1, 0), _ => (0, 0, 1) };
    }
}
