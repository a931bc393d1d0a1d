namespace Brarato.Core.Items;

/// <summary>
/// What an item is, in the hand: the ends it works with.
/// </summary>
public sealed class HeldTool
{
    /// <summary>
    /// Head mass a loose stone strikes with when it mines or works wood.
    /// </summary>
    public const double HammerstoneKg = 1.2;

    /// <summary>
    /// How far along a handle the hand grips, from its butt.
    /// </summary>
    private const double HandsCm = 10;

    /// <summary>
    /// Stone is null for tools and bare hands. Kind says whether Ends or Stone is the one that
    /// counts.
    /// </summary>
    private HeldTool(HeldKind kind, IReadOnlyList<ToolSpec> ends,
        MaterialInfo stone, double? castRoughMm = null)
    {
        Kind = kind;
        Ends = ends;
        Stone = stone;
        CastRoughMm = castRoughMm;
    }

    public HeldKind Kind { get; }
    public IReadOnlyList<ToolSpec> Ends { get; }
    public MaterialInfo Stone { get; }

    /// <summary>
    /// The material the working part is made of.
    /// </summary>
    public MaterialInfo HeadMaterial =>
        Kind == HeldKind.Tool ? Ends[0].HeadMaterial : Stone;

    /// <summary>
    /// Millimetres of tolerance added to a working end that
    /// casting leaves rough, or <see langword="null"/> when there
    /// is none.
    /// </summary>
    public double? CastRoughMm { get; }

    /// <summary>
    /// The tip of end <paramref name="end"/> when new, with what
    /// casting left rough added to any end that is not a face.
    /// </summary>
    public double TipAsNewMm(int end) =>
        ToolRules.TipMm(Ends[end], used: 0) +
            (Ends[end].End == EndKind.Face ? 0 : CastRoughMm ?? 0);

    /// <summary>
    /// Whether any end is left rough by casting.
    /// </summary>
    public bool CastRough =>
        CastRoughMm is > 0 && Ends.Any(end => end.End != EndKind.Face);

    /// <summary>
    /// The worst end, as wear.
    /// </summary>
    public double CastDullness => Ends
        .Select((end, i) => end.End is EndKind.Point or EndKind.Edge
            ? 1 - ToolRules.TipMm(end, used: 0) / TipAsNewMm(i) : 0)
        .DefaultIfEmpty(0).Max();

    /// <summary>
    /// Whether the piece comes out of the mould <em>rough</em> rather
    /// than finished: only a part whose ends are all faces is left
    /// as it was cast.
    /// </summary>
    public static bool ComesOutRough(OutlinePattern part,
        double roughMm) =>
        roughMm > 0 && part.WorkingEnds.Any(end => end.Kind != EndKind.Face);

    public static HeldTool OfStone(MaterialInfo stone) =>
        new(HeldKind.Stone, Array.Empty<ToolSpec>(), stone);

    /// <summary>
    /// What <paramref name="part"/> is, in the hand (W07.2).
    /// </summary>
    public static HeldTool? InHand(ItemRegistry items, ItemType part)
    {
        // Any missing piece gives null, so the caller can fall back to another reading of the
        // item.
        if (!Knapping.IsKnapped(items, part) ||
            items.OutlineOf(part.Key) is not { } outline ||
            part.MadeOf is not { } varietyKey ||
            items[varietyKey].Material is not { } stone)
        {
            return null;
        }
        var ends = outline.WorkingEnds.Select(end => Measured(new ToolSpec
        {
            HeadMaterial = stone,
            HeadKg = part.UnitKg,
            End = end.Kind,
            TipMm = TipOf(outline, stone, end),
            AngleDeg = end.AngleDegrees,
            Joint = ToolJoint.Held,
            OneHanded = true,
        }, end)).ToList();
        // A part with no working end is not a knapped tool. Because of this check, a Knapped
        // HeldTool always has at least one end.
        return ends.Count == 0 ? null : new HeldTool(
            HeldKind.Knapped, ends, stone);
    }

    /// <summary>
    /// What the fastened tool <paramref name="tool"/> is made of
    /// (W05.9).
    /// </summary>
    public static HeldTool? FromParts(ItemRegistry items, ItemType tool)
    {
        if (!tool.Individual || tool.HeadPart is not { } headKey ||
            tool.HandlePart is not { } handleKey ||
            tool.BindingPart is not { } bindingKey ||
            items.FasteningOf(bindingKey) is not { } fastening ||
            items.OutlineOf(headKey) is not { } head ||
            items.OutlineOf(handleKey) is not
            { Shape.Design.FamilyKind: PatternFamily.Bar } handle ||
            items.PartMaterial(headKey) is not { } headMaterial ||
            items.PartMaterial(handleKey) is not { } handleMaterial)
        {
            return null;
        }
        // A pattern gives length and diameter directly. Without one, the diameter is worked out
        // from the handle's solid.
        var (handleLength, handleDiameter) = items.PatternOf(handleKey) is not { } p
            ? (handle.LengthCm, ThicknessCm(handle))
            : (p["L"], p["D"]);
        // A named weapon that strikes with its point thrusts.
        var thrusts = tool.Weapon is { } weapon &&
            items.WeaponByKey(weapon)?.Strike is "point";
        // The length is in centimetres and is passed on as metres. The head's rough tip becomes
        // the cast roughness.
        return Of(head, fastening.Item1.Joint, headMaterial,
            items[headKey].UnitKg, handleMaterial, handleLength / 100,
            handleDiameter, items.RoughTipMm(headKey), thrusts);
    }

    /// <summary>
    /// The diameter of a handle, from its solid, for a handle that
    /// has no pattern to say it.
    /// </summary>
    private static double ThicknessCm(OutlinePattern handle)
    {
        var solid = handle.Solid;
        // The hand grips near the butt, or mid-handle on a short one.
        var hand = Math.Min(solid.XLo + HandsCm, solid.Centre.X);
        var armSpan = solid.XHi - hand;
        var pinch = double.PositiveInfinity;
        // Each slice past the hand is widened by the cube root of how much nearer the tip it is
        // than the hand. With armSpan 50 and a slice 25 from the tip, half 1.5 gives 1.5 × ∛2 ≈
        // 1.89. The thinnest result wins.
        foreach (var (x, half) in solid.Slices)
        {
            // Slices within 0.05 of the tip are skipped, which keeps the divisor away from zero.
            if (x >= hand && x < solid.XHi - 0.05)
            {
                pinch = Math.Min(pinch,
                    half * Math.Cbrt(armSpan / (solid.XHi - x)));
            }
        }
        // With no slice past the hand, the smaller cross-section size of the solid stands in.
        return double.IsFinite(pinch) ? pinch
            : Math.Min(solid.Size.Y, solid.Size.Z);
    }

    /// <summary>
    /// What <paramref name="head"/> is, on the end of
    /// a handle (W05.9).
    /// </summary>
    /// <returns>
    /// <see langword="null"/> if the head has no working end.
    /// </returns>
    public static HeldTool? Of(
        OutlinePattern head, ToolJoint joint,
        MaterialInfo headMaterial, double headKg,
        MaterialInfo handleMaterial, double handleLengthM,
        double handleDiameterCm, double? castRoughMm = null,
        bool thrusts = false)
    {
        var handle = new ToolHandle
        {
            Material = handleMaterial,
            LengthM = handleLengthM,
            DiameterCm = handleDiameterCm,
        };
        // In a socket, the end of the length nearest a pin is the
        // heel the handle goes into, and does not work.
        var pins = head.Holes.Where(h => h.View == OutlineView.Side)
            .Select(h => h.Centre.X).ToList();
        var blade = head.WorkingEnds.ToList();
        // Only a socket with side pins loses an end. If no end faces along the length, MinBy gives
        // null and every end is kept.
        if (joint == ToolJoint.Socket && pins.Count > 0 &&
            blade.Where(IsEndOfLength).MinBy(e =>
                pins.Min(x => Math.Abs(e.At.X - x))) is { } heelEnd)
        {
            blade.Remove(heelEnd);
        }
        var ends = blade
            .Select(end => Measured(new ToolSpec
            {
                HeadMaterial = headMaterial,
                HeadKg = headKg,
                End = end.Kind,
                TipMm = TipOf(head, headMaterial, end),
                AngleDeg = end.AngleDegrees,
                Handle = handle,
                Joint = joint,
                Thrusts = thrusts,
            }, end)).ToList();
        // Because of this check, a Tool always has at least one end, which HeadMaterial and HitOn
        // rely on through Ends[0].
        return ends.Count == 0 ? null : new HeldTool(
            HeldKind.Tool, ends, null, castRoughMm);
    }

    /// <summary>
    /// <paramref name="spec"/>, with the measures of
    /// <paramref name="end"/>'s edge or scoop.
    /// </summary>
    private static ToolSpec Measured(ToolSpec spec, WorkingEnd end) =>
        end.Kind switch
        {
            EndKind.Edge => spec with { EdgeCm = end.EdgeCm },
            EndKind.Scoop => spec with
            {
                ScoopWidthCm = end.WidthCm,
                ScoopLengthCm = end.LengthCm,
                Dish = end.Dish,
                ThicknessCm = end.ThicknessCm,
            },
            _ => spec,
        };

    /// <summary>
    /// How fine the part's edge is. A knapped part's point or edge
    /// is as fine as its material allows.
    /// </summary>
    private static double TipOf(OutlinePattern part,
        MaterialInfo material, WorkingEnd end) =>
        Knapping.IsKnapped(part.Shape) &&
            end.Kind is EndKind.Point or EndKind.Edge
                ? ToolRules.FinestEdgeMm(material)
                : end.TipMm;

    /// <summary>
    /// What end <paramref name="end"/> does at <paramref name="work"/>:
    /// a stone strikes as a hammerstone, hands as hands.
    /// <paramref name="tipMm"/> overrides the end's tip.
    /// </summary>
    public ToolSpec SpecFor(WorkKind work, int end = 0, double? tipMm = null) =>
        Kind switch
        {
            HeldKind.Stone => work == WorkKind.Rock
                ? new ToolSpec
                {
                    HeadMaterial = Stone,
                    HeadKg = HammerstoneKg,
                    End = EndKind.Point,
                    TipMm = 6,
                    AngleDeg = 120,
                    Joint = ToolJoint.Held,
                    OneHanded = true,
                }
                : work == WorkKind.Wood
                    ? new ToolSpec
                    {
                        HeadMaterial = Stone,
                        HeadKg = HammerstoneKg,
                        End = EndKind.Edge,
                        TipMm = 2,
                        AngleDeg = 90,
                        EdgeCm = 4,
                        Joint = ToolJoint.Held,
                        OneHanded = true,
                    }
                    : work == WorkKind.Loose ? ToolSpec.BareHandsScooping
                    : ToolSpec.BareHands,
            HeldKind.Knapped or HeldKind.Tool => tipMm is not null
                ? Ends[end] with { TipMm = tipMm.Value }
                : Ends[end],
            _ => work == WorkKind.Loose ? ToolSpec.BareHandsScooping
                : ToolSpec.BareHands,
        };

    /// <summary>
    /// The hit dealt striking <paramref name="block"/> with
    /// <paramref name="work"/> (W05.7/W05.9/W07.2/W07.6).
    /// Whichever end meets it best, and which end that was
    /// (it is the one that wears).
    /// <paramref name="tipsMm"/> are the tips the ends have left,
    /// in order, for when they are not all full.
    /// </summary>
    public Strike HitOn(Brarato.Core.World.BlockType block,
        WorkKind work, IReadOnlyList<double>? tipsMm = null, double used = 0)
    {
        // Hands, or a stone.
        if (Kind is not (HeldKind.Tool or HeldKind.Knapped))
        {
            // Bare hands and a stone report end 0. Use only counts when the spec is held in the
            // hand.
            var spec = SpecFor(work);
            return new Strike(
                ToolRules.HitOf(spec, work, block,
                    used: spec.Joint == ToolJoint.Held ? used : 0),
                0, spec.Handle is not null);
        }

        // The end that moves the most kilograms wins. The 1e-9 margin means a tie keeps the
        // earlier end.
        Strike? best = null;
        for (var i = 0; i < Ends.Count; i++)
        {
            // If tipsMm is shorter than Ends, the remaining ends strike with their tips as new.
            var spec = SpecFor(work, i,
                tipsMm is not null && i < tipsMm.Count ? tipsMm[i] : null);
            // Use only counts for a knapped part. A hafted tool strikes as if unused.
            var hit = ToolRules.HitOf(spec, work, block, used:
                Kind == HeldKind.Knapped ? used : 0);
            if (best is null || hit.Kg > best.Hit.Kg + 1e-9)
            {
                best = new Strike(hit, i, spec.Handle is not null);
            }
        }
        // Never null here, since a tool or knapped part always has an end.
        return best!;
    }

    /// <summary>
    /// Whether <paramref name="end"/> faces along the length of the
    /// head, with <c>Facing.Y</c> and <c>Facing.Z</c> both 0.
    /// </summary>
    private static bool IsEndOfLength(WorkingEnd end) =>
        end.Facing is { Y: 0 } && end.Facing is { Z: 0 };

    /// <summary>
    /// Bare hands.
    /// </summary>
    public static HeldTool Hands { get; } =
        new(HeldKind.Hands, Array.Empty<ToolSpec>(), null);
}
