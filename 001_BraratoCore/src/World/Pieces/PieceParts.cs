using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>
/// What a piece is built of, settled against the item kinds. An item with panel info is a wattle or glass panel. A board
/// or sheet laid out as a plate 50 cm square is a panel. A beam or rod laid out as a bar, 49 cm to 3 m long and at most
/// 25 cm thick, is a member. A panel's thickness comes off its volume or its pattern; a member's size comes off its
/// pattern or its outline.
/// </summary>
public static class PieceParts
{
    public const string Peg = "pin";
    public const string Rivet = "rivet";
    public const string GlassPrefix = "glass";
    public const int PanelFastenings = 4;
    public const int MemberFastenings = 2;
    private const int KnownMost = 4096;

    /// <summary>Part keys to their parts, one table per registry. Each value is settled once per part rather than every
    /// frame. The table is held against the registry and collected with it, and it is bounded if entries keep coming;
    /// <see cref="Problem"/> lives outside this.</summary>
    private static readonly ConditionalWeakTable<ItemRegistry, ConcurrentDictionary<string, PiecePart?>> Known = new();

    /// <summary>What this key is as a piece part, or null where it is none. Answers are kept per registry, except those
    /// that may still change (an item still being read, or one with no pattern or outline yet).</summary>
    public static PiecePart? Of(ItemRegistry items, string partKey)
    {
        // One table per registry, so the same key in two registries is settled separately; keys
        // compare ordinally, case and all.
        var cache = Known.GetValue(items, static _ => new ConcurrentDictionary<string, PiecePart?>(System.StringComparer.Ordinal));
        // A stored null is a settled "not a part" and returns here too, so a key that is no part
        // is worked out only once.
        if (cache.TryGetValue(partKey, out var known)) return known;

        // The reason is dropped here; Problem works the key again when it needs one.
        var (part, _, remember) = Work(items, partKey);
        if (remember)
        {
            // Clearing only costs re-working the keys later, since every kept answer can be
            // settled again.
            if (cache.Count >= KnownMost) cache.Clear();   // a session has never had this many keys; starts over if it does
            // If another thread stored this key first, its entry stays; both come from the same
            // registry.
            cache.TryAdd(partKey, part);
        }
        return part;
    }

    /// <summary>Why this key is not a panel or a member, or null where it is.</summary>
    public static string? Problem(ItemRegistry items, string partKey) => Of(items, partKey) is null ? Work(items, partKey).Why : null;

    /// <summary>This key as a panel, or null where it is not one.</summary>
    public static PanelPart? Panel(ItemRegistry items, string partKey) => Of(items, partKey) as PanelPart;

    /// <summary>This key as a member, or null where it is not one.</summary>
    public static MemberPart? Member(ItemRegistry items, string partKey) => Of(items, partKey) as MemberPart;

    /// <summary>How many half-metre segments a length takes. It is one up to 0.51 m, two up to 1.01 m, and so on. It is
    /// never fewer than one.
    /// <code>
    /// max(1, ceil(round((L − 0.01) / 0.5, 6)))
    /// </code></summary>
    public static int SegmentsFor(double lengthM) =>
        Math.Max(1, (int)Math.Ceiling(Math.Round((lengthM - 0.01) / 0.5, 6)));

    /// <summary>How far a panel may go over: <c>¼ × t × 100 × √(σ/40)</c>. Here t is its thickness in metres and σ is its
    /// strength in MPa. A negative strength counts as none.</summary>
    public static double Span(double thicknessM, double strengthMpa) => 0.25 * thicknessM * 100 * Math.Sqrt(Math.Max(0, strengthMpa) / 40);

    /// <summary>How far this part's face may go over (see <see cref="Span"/>). It is zero for a key that is no
    /// part.</summary>
    public static double SpanM(ItemRegistry items, string partKey) => Of(items, partKey)?.SpanM ?? 0;

    /// <summary>Whether a key is see-through, judged by its name starting with <see cref="GlassPrefix"/>.</summary>
    public static bool IsSeeThrough(string partKey) => partKey.StartsWith(GlassPrefix, System.StringComparison.Ordinal);

    /// <summary>The fastening a laid piece asks for and how many of them it takes. A panel takes its own count, and at
    /// least <see cref="PanelFastenings"/> on a slope. A member takes <see cref="MemberFastenings"/>. Anything else takes
    /// none.</summary>
    public static (string Fastening, int Count) Fastenings(ItemRegistry items, Piece piece)
    {
        // Of is asked twice here, but the second call is answered from the table. A slope raises
        // the panel's own count to at least four and never lowers it.
        if (Of(items, piece.Part) is PanelPart panel)
            return PieceSlots.KindOf(piece.Slot) == SlotKind.Slope
                ? (panel.Fastening, System.Math.Max(PanelFastenings, panel.Fastenings))
                : (panel.Fastening, panel.Fastenings);
        if (Of(items, piece.Part) is MemberPart member) return (member.Fastening, MemberFastenings);
        // Nothing to fasten still names a peg, so callers always get a kind with a zero count.
        return (Peg, 0);
    }

    /// <summary>The fastenings it takes to set a laid piece. A member or post takes its <see cref="Fastenings"/> for each
    /// unit of its length. Anything else takes them as they are.</summary>
    public static (string Fastening, int Count) FasteningsToSet(ItemRegistry items, Piece piece)
    {
        var (fastening, count) = Fastenings(items, piece);
        // Two fastenings on a member of Length 3 make six to set.
        return PieceSlots.KindOf(piece.Slot) switch
        {
            SlotKind.Member or SlotKind.Post => (fastening, count * piece.Length),
            _ => (fastening, count),
        };
    }

    /// <summary>Whether an item is a fastener of the given kind, that is, whether its <see cref="FasteningType.Key"/>
    /// matches.</summary>
    public static bool IsFastening(ItemRegistry items, string itemKey, string kind) => items.FasteningOf(itemKey) is ({ Key: var name }, _) && name == kind;

    /// <summary>The part a laid piece is made of and how many of it the piece counts for. A member or post counts one, at
    /// its first unit only. A slope counts two. Anything else counts one.</summary>
    public static (string Part, int Units) PartsOf(Piece piece)
    {
        // Only the unit at Along 0 counts, so summing Units over every unit of a member or post
        // gives one part.
        return PieceSlots.KindOf(piece.Slot) switch
        {
            SlotKind.Member or SlotKind.Post => (piece.Part, piece.Along == 0 ? 1 : 0),
            SlotKind.Slope => (piece.Part, 2),
            _ => (piece.Part, 1),
        };
    }

    /// <summary>A laid piece's mass. A member or post has its part's mass spread over its length. A slope has twice its
    /// part's mass. Anything else has its part's mass, or the item's unit mass where it is no part.</summary>
    public static double MassKg(ItemRegistry items, Piece piece)
    {
        // A key that is neither a part nor an item weighs zero.
        var kg = Of(items, piece.Part)?.MassKg ?? ItemOf(items, piece.Part)?.UnitKg ?? 0.0;//fallback
        // A 12 kg part over Length 3 gives 4 kg a unit. A Length of zero is taken as one, so there
        // is no division by zero.
        return PieceSlots.KindOf(piece.Slot) switch
        {
            SlotKind.Member or SlotKind.Post => kg / System.Math.Max(1, (int)piece.Length),
            SlotKind.Slope => 2 * kg,
            _ => kg,
        };
    }

    /// <summary>The colour a laid piece takes. Glass is a translucent pale blue and wattle is a brown. Anything else takes
    /// the colour of what its item is made of.</summary>
    public static Vector4 Colour(ItemRegistry items, string partKey)
    {
        if (Of(items, partKey) is { Look: PieceLook.Glass }) return new Vector4(0.82f, 0.90f, 0.92f, 0.35f); //alpha 0.35 is what makes it see-through
        if (Of(items, partKey) is { Look: PieceLook.Wattle }) return new Vector4(0.48f, 0.42f, 0.27f, 1.0f);

        // A key with no item falls to the grey default, as does any material not listed.
        return ItemOf(items, partKey)?.MadeOf switch
        {
            "wood" => new Vector4(0.54901963f, 0.41568628f, 0.26666668f, 1.00f),
            "banded_wood" => new Vector4(0.47843137f, 0.27450982f, 0.19607843f, 1.00f),
            "rudane" => new Vector4(0.66f, 0.38f, 0.26f, 1.00f),
            _ => new Vector4(0.550f, 0.560f, 0.580f, 1.00f),
        };
    }

    /// <summary>What a laid piece is called. A panel is a pane, a hurdle, a sheet or a board. A member takes its shape's
    /// name. Either of them is a post when it stands upright, and is sloped on a slope.</summary>
    public static string WordFor(ItemRegistry items, Piece piece)
    {
        // The specific looks must come before the bare PanelPart arm, which takes boards and
        // everything else.
        var word = Of(items, piece.Part) switch
        {
            PanelPart { Look: PieceLook.Glass } => "pane",
            PanelPart { Look: PieceLook.Wattle } => "hurdle",
            PanelPart { Look: PieceLook.Sheet } => "sheet",
            PanelPart => "board",
            MemberPart member => items.ShapeOfKey(member.Key)?.Name ?? "beam",
            _ => "piece",
        };
        // The slot overrides the part's word: any post, or a member on edge axis 1, is just
        // "post".
        return PieceSlots.KindOf(piece.Slot) switch
        {
            SlotKind.Slope => "sloped " + word,
            SlotKind.Post => "post",
            SlotKind.Member when PieceSlots.EdgeAxis(piece.Slot) == 1 => "post",
            _ => word,
        };
    }

    /// <summary>The registry's item for a key, or null where it has none (or the key is too long to be one).</summary>
    private static ItemType? ItemOf(ItemRegistry items, string key) =>
        key.Length > 2048 || !items.Contains(key) ? null : items[key];

    /// <summary>Settles a key. It returns the part or why there is none, and whether that answer may be kept.</summary>
    private static (PiecePart? Part, string? Why, bool Remember) Work(ItemRegistry items, string partKey)
    {
        // One shared reason covers every outcome that is no narrower failure.
        const string notAPiece = "A board or sheet goes on a face, a beam or rod along an edge or upright.";

        var item = ItemOf(items, partKey);
        // A missing item is kept as "no part", so it is not looked up again while the table holds
        // it.
        if (item == null) return (null, notAPiece, true);
        // Not kept, so the key is settled again once the item has been read.
        if (item.Reading) return (null, notAPiece, false);

        // Panel info wins before any shape is looked at. A missing strength counts as zero, and
        // centimetres become metres.
        if (item.Panel is { } panel)
        {
            var look = panel.SeeThrough ? PieceLook.Glass : PieceLook.Wattle;
            return (new PanelPart(item.Key, item.UnitKg, panel.StrengthMpa ?? 0, look, Peg, panel.ThicknessCm / 100,
                panel.SpanM, panel.SeeThrough, panel.Fastenings), null, true);
        }

        // Only items of kind Part are looked up for a shape.
        var shape = item.Kind == ItemKind.Part ? items.ShapeOfKey(item.Key) : null;
        var design = shape?.Design;
        if (shape == null || design == null) return (null, notAPiece, true);

        var material = items.PartMaterial(item.Key);
        var strength = material?.StrengthMpa ?? 0;
        // Metal takes rivets; any other class, or no material, takes pegs.
        var fastening = material?.Class == "metal" ? Rivet : Peg;
        var family = design.FamilyKind;
        var pattern = items.PatternOf(item.Key);
        // A pattern is preferred; the outline is fetched only when there is none.
        var outline = pattern == null ? items.OutlineOf(item.Key) : null;
        // Neither one is there yet, so this answer is not kept and the key is tried again.
        if (pattern == null && outline == null) return (null, notAPiece, false);

        if (family == PatternFamily.Plate)
        {
            float width, depth;
            double area, thicknessCm;
            if (pattern == null)
            {
                width = outline!.Solid.Size.X;
                depth = outline.Solid.Size.Z;
                area = outline.Solid.TopAreaCm2;
                // An outline with 2500 cm² on top and 5000 cm³ in all is 2 cm thick. A zero top
                // area gives zero thickness.
                thicknessCm = outline.Solid.TopAreaCm2 > 0 ? outline.Solid.VolumeCm3 / outline.Solid.TopAreaCm2 : 0;
            }
            else
            {
                // The pattern is flat, so its second bound's Y is the depth.
                width = pattern.Bounds().Item2.X;
                depth = pattern.Bounds().Item2.Y;
                area = pattern.AreaCm2;
                thicknessCm = pattern["Tk"];
            }

            const float side = 50f;
            const double slack = 1;
            var flat = shape.Key is "board" or "sheet";
            // Each side must be within 1 cm of 50, and the area at least 49 × 49 = 2401 cm². For
            // example, 50.8 × 49.5 passes and 48.9 × 50 fails.
            if (!flat || Math.Abs(width - side) > slack || Math.Abs(depth - side) > slack || area < (side - slack) * (side - slack))
                return (null, "A panel is a board or sheet 50 cm square.", true);

            var look = shape.Key == "sheet" ? PieceLook.Sheet : PieceLook.Boards;
            // A panel built from a pattern has no span of its own, is never see-through and always
            // takes four fastenings.
            return (new PanelPart(item.Key, item.UnitKg, strength, look, fastening, thicknessCm / 100, null, false, PanelFastenings), null, true);
        }

        // Any other family, or a bar of another shape, falls through to the closing "not a piece".
        if (family == PatternFamily.Bar && shape.Key is "beam" or "rod")
        {
            double length, depth, width;
            if (pattern == null)
            {
                // The outline lies with X along the bar, Y as depth and Z as width.
                length = outline!.Solid.Size.X;
                depth = outline.Solid.Size.Y;
                width = outline.Solid.Size.Z;
            }
            else
            {
                length = pattern["L"];
                depth = pattern["D"];
                // Where R is 0.5 or more, D stands for both sides of the section.
                width = pattern["R"] >= 0.5 ? pattern["D"] : pattern["W"];
            }

            // The checks run in this order, so a bar 20 cm long and 30 cm thick is reported too
            // short. Both limits are inclusive: 49 cm and 300 cm pass.
            if (length / 100 < 0.49) return (null, "It's too short: a beam or rod must be at least 49 cm long.", true);
            if (Math.Max(depth, width) / 100 > 0.25) return (null, "It's too thick: a beam or rod can be at most 25 cm thick.", true);
            if (length / 100 > 3) return (null, "It's too long: a beam or rod can be at most 3 m long.", true);

            // A metal member takes the Sheet look, yet it stays a MemberPart for naming.
            var look = material?.Class == "metal" ? PieceLook.Sheet : PieceLook.Grain;
            return (new MemberPart(item.Key, item.UnitKg, strength, look, fastening, length / 100, depth / 100, width / 100), null, true);
        }

        return (null, notAPiece, true);
    }
}
