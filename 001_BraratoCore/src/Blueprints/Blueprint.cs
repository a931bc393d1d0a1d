using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brarato.Core.Items;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints;

/// <summary>Which register a piece type belongs to.</summary>
public enum PieceKind
{
    /// <summary>Built at a bench, from exact materials.</summary>
    Made,
    /// <summary>Assembled from a body and spare materials.</summary>
    Body,
    /// <summary>
    /// Brought, Won and Engine pieces are not designable; only Made and Body are.
    /// </summary>
    Brought,
    Won,
    Engine,
    /// <summary>
    /// How a piece is laid; BlockPieceOf only accepts Block pieces.
    /// </summary>
    Block,
    Station,
    Device,
    Piece,
    Support,
    Thermal,
    Structure = Block,
}

/// <summary>
/// One thing a piece needs: kilograms of any of some item kinds, counted parts of one shape and
/// material, or counted fastenings.
/// </summary>
public sealed record PieceNeed
{
    /// <summary>The kinds that would do (when the need names kinds rather than a part this kind is made of).</summary>
    public IReadOnlyList<string>? AnyOf { get; init; }

    /// <summary>The kilograms it takes — or, when <see cref="AnyOf"/> is set, the kilograms worth asked in any of them.</summary>
    public double Kg { get; init; }

    /// <summary>The part kind, when the need is for what an object is made of rather than for the object.</summary>
    public string? Part { get; init; }

    /// <summary>The count it takes, when it is counted and whole rather than weighed.</summary>
    public int Count { get; init; }

    /// <summary>The material's class, when the part's own material is not fixed.</summary>
    public string? Class { get; init; }

    /// <summary>The material the part is made of, when the need asks for one material.</summary>
    public string? Material { get; init; }

    /// <summary>The fastening kind, when the need is for that many of them rather than for a part of an object.</summary>
    public string? Fastening { get; init; }

    /// <summary>The member segments a part must have, when the need asks for a number of them.</summary>
    public int Segments { get; init; }

    /// <summary>True when the part must carry a panel.</summary>
    public bool Panel { get; init; }

    /// <summary>True when the need is for a part of a named shape.</summary>
    public bool IsPart => Part != null;

    /// <summary>True when the need is asked in a count of whole things rather than in weight.</summary>
    public bool IsCounted => IsPart || Fastening != null || AnyOf != null && Count > 0;

    /// <summary>The need asked in its own units: whole pieces for counted needs, kilograms for weighed ones.</summary>
    public double Amount => IsCounted ? Count : Kg;

    /// <summary>True when this item may provide this need.</summary>
    public bool Accepts(ItemType item, ItemRegistry items)
    {
        // Fastening is checked first, so a need naming a fastening is judged by that alone,
        // whatever Part or AnyOf say.
        if (Fastening is { } kind)
            return PieceParts.IsFastening(items, item.Key, kind);
        // A need that is neither fastening nor part goes by item key alone; with AnyOf null
        // nothing is accepted.
        if (!IsPart)
            return AnyOf?.Contains(item.Key) == true;
        // Class is judged by the class of the material the item is made of, so an item with no
        // MadeOf never meets a need that names a class. Material, by contrast, is matched against
        // MadeOf directly.
        if (item.Shape != Part || Class != null && (item.MadeOf == null || items[item.MadeOf].Material?.Class != Class)
            || Material != null && item.MadeOf != Material)
            return false;
        // A Segments of 0 or a Panel of false sets no demand; otherwise the part must have a
        // panel, or exactly that many segments.
        return (!Panel || PieceParts.Panel(items, item.Key) != null)
            && (Segments == 0 || PieceParts.Member(items, item.Key)?.Segments == Segments);
    }

    /// <summary>How many whole items a count of kilograms asks for, when this item is what the need is counted in; the kilograms themselves otherwise.</summary>
    public double Covers(ItemType item, double kg) => IsCounted && item.UnitKg > 0 ? kg / item.UnitKg : kg;

    /// <summary>The kilograms a count of whole items stands for, when this item is what the need is counted in; the amount itself otherwise.</summary>
    public double KgOf(ItemType item, double amount) => IsCounted && item.UnitKg > 0 ? amount * item.UnitKg : amount;

    /// <summary>How many whole pieces a count of kilograms asks for, when those pieces are themselves a counted kind of item; the kilograms otherwise.</summary>
    public static double AmountOf(ItemType item, double kg) => item.Kind == ItemKind.Part && item.UnitKg > 0 ? kg / item.UnitKg : kg;

    /// <summary>The kilograms a count of whole pieces stands for, when those pieces are themselves a counted kind of item; the amount itself otherwise.</summary>
    public static double KgFor(ItemType item, double amount) => item.Kind == ItemKind.Part && item.UnitKg > 0 ? amount * item.UnitKg : amount;

    /// <summary>The need in words, counted in the game's own items.</summary>
    public string Describe(ItemRegistry items)
    {
        if (Fastening is { } kind)
        {
            // Any fastening kind other than "rivet" is worded as a peg.
            var unit = kind == "rivet" ? "rivet" : "peg";
            // The plural is formed by adding "s"; 1 gives "1 rivet", 3 gives "3 rivets".
            return Count == 1 ? $"1 {unit}" : $"{Count} {unit}s";
        }
        // This branch comes before the general part branch, so a part with a fixed material is
        // named after the registry's own item for that part and material.
        if (IsPart && Material is { } made)
        {
            var key = ItemRegistry.PartKey(Part!, made);
            // If the registry has no such item, the words are built from the material and part
            // keys.
            var name = items.Contains(key) ? items[key].Name.ToLowerInvariant() : $"{made} {Part}";
            return Count == 1 ? $"1 {name}" : $"{Count} {name}s";
        }
        if (IsPart)
        {
            // A part without one material: counted in the pieces themselves.
            var shape = items.ShapeByKey(Part!)?.Name ?? Part!;
            // The shape's shown name is used when the registry knows it, and the raw part key
            // otherwise.
            var one = Count == 1 ? shape : $"{shape}s";
            return Class == null ? $"{Count} {one}" : $"{Count} {Class} {one}";
        }
        // This line is reached only when there is no fastening and no part, so the need names
        // kinds.
        var kinds = string.Join(" or ", AnyOf!.Select(i => items.Contains(i) ? items[i].Name.ToLowerInvariant() : i));
        // A counted kinds-need reads "3 × name"; a weighed one uses invariant culture and at most
        // one decimal, so 2.0 reads "2 kg" and 1.5 reads "1.5 kg".
        return IsCounted
            ? Count == 1 ? $"1 {kinds}" : $"{Count} × {kinds}"
            : FormattableString.Invariant($"{Kg:0.#} kg of {kinds}");
    }
}

/// <summary>A kind of piece, as a blueprint names it: what it is made of, per item.</summary>
public sealed record PieceType
{
    /// <summary>The key a blueprint names it by.</summary>
    public required string Key { get; init; }
    /// <summary>The name shown for it.</summary>
    public required string Name { get; init; }
    /// <summary>Whether a bench stamps it out of exact materials, or a workshop assembles it from a body and spare parts.</summary>
    public required PieceKind Kind { get; init; }
    /// <summary>The hull block it is made to sit on, when there is one.</summary>
    public string? Block { get; init; }
    /// <summary>The bench a maker builds it at.</summary>
    public string? Station { get; init; }
    /// <summary>What it is and where it goes.</summary>
    public string Description { get; init; } = "";
    public required IReadOnlyList<PieceNeed> Needs { get; init; }

    /// <summary>True when it is something a maker builds at a bench or assembles at a workshop, and so may be designed onto a hull to be built.</summary>
    public bool Designable => Kind is PieceKind.Made or PieceKind.Body;
}

/// <summary>
/// One piece a blueprint calls for, at a block of the hull. <see cref="Slot"/>, when set, makes the
/// entry a placed piece within that block, shaped by its part, style and fit.
/// </summary>
public sealed partial record BlueprintPiece(string Piece, int X, int Y, int Z)
{
    /// <summary>
    /// A null Slot means the entry fills the whole block, and AsPiece throws for it.
    /// </summary>
    public PieceSlot? Slot { get; init; }

    /// <summary>Whether the entry places a piece within its block rather than filling the block.</summary>
    public bool IsPieceEntry => Slot.HasValue;
    public string? Part { get; init; }
    public PieceStyle Style { get; init; }
    /// <summary>
    /// The shaping values here are passed to Piece unchanged by AsPiece, and are copied back from a
    /// Piece by Of.
    /// </summary>
    public byte Along { get; init; }
    /// <summary>Blocks the piece spans; 1 unless set.</summary>
    public byte Length { get; init; } = 1;
    public PieceFit Fit { get; init; }
    public byte Swing { get; init; }
    public byte Light { get; init; }

    /// <summary>The placed piece this entry places, under the given part, turned the given number of times.</summary>
    public Piece AsPiece(string part, int turns = 0) =>
        new Piece(Slot ?? throw new InvalidOperationException($"The entry '{Piece}' fills a whole space."),
            part, Style, Along, Length, Fit, Swing, Light).Turned(turns);

    /// <summary>The entry a design places, with the lore's choices applied to its fit and its lights.</summary>
    public BlueprintPiece AsDesigned() => !IsPieceEntry ? this : this with
    {
        Fit = Fit & ~(PieceFit.FillY | PieceFit.LightY),
        Light = PieceLight.Of(PieceLight.Holds(Light), false),
    };

    /// <summary>The entry that places this placed piece at the given block, under the given part or its own.</summary>
    public static BlueprintPiece Of(Piece piece, int x, int y, int z, string? part = null) =>
        new("lighter_piece", x, y, z)
        {
            Slot = piece.Slot, Part = part ?? piece.Part, Style = piece.Style, Along = piece.Along,
            Length = piece.Length, Fit = piece.Fit, Swing = piece.Swing, Light = piece.Light,
        };
}
