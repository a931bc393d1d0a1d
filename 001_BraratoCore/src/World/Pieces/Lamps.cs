namespace Brarato.Core.World.Pieces;

/// <summary>
/// Wall lamps — a bracket fitted against a face of a space, holding a light.
///
/// A bracket needs something to fix to: an anchoring block across the face, or a built piece
/// reaching that face (<see cref="PieceJoints.Anchors"/>)
/// </summary>
public static class Lamps
{
    public const string Bracket = "lamp_fitting";
    public const string Oil = "ooze_lamp";

    // How long lights burn, and what an oil lamp holds
    public const double CandleSeconds = 40.0 * 60;
    public const double OilLampKg = 0.2;
    public const double OilLampSeconds = 120.0 * 60;

    public const string NothingToFixTo = "It needs a wall, a post or a beam to fix to.";
    public const string NotAFittingSlot = "A lamp bracket goes against a face.";
    public const string Taken = "Something is already there.";
    public const string NoRoom = "There's a block there.";

    /// <summary>
    /// A null or unknown item gives None. ItemOf maps each light back, and maps None to null.
    /// </summary>
    public static LampLight LightOf(string? item) => item switch
    {
        "torch" => LampLight.Torch,
        "candle" => LampLight.Candle,
        "oil_lamp" => LampLight.OilLamp,
        "lamp" => LampLight.GlassLamp,
        _ => LampLight.None,
    };

    public static string? ItemOf(LampLight light) => light switch
    {
        LampLight.Torch => "torch",
        LampLight.Candle => "candle",
        LampLight.OilLamp => "oil_lamp",
        LampLight.GlassLamp => "lamp",
        _ => null,
    };

    /// <summary>How far a lamp lights, in metres</summary>
    public static float ReachM(LampLight light) => light switch
    {
        LampLight.Torch => 8,
        LampLight.Candle => 4,
        LampLight.OilLamp => 7,
        LampLight.GlassLamp => 7,
        _ => 0,
    };

    public static string Describe(LampLight light) => light switch
    {
        LampLight.Torch => "a torch",
        LampLight.Candle => "a candle",
        LampLight.OilLamp => "an oil lamp",
        LampLight.GlassLamp => "a glass lamp",
        _ => "nothing",
    };

    /// <summary>Why <paramref name="space"/> cannot have a bracket set in <paramref name="slot"/>, or null</summary>
    public static string? CanSet(IBlockReader world, BlockPos space, PieceSlot slot)
    {
        // Checks run in this order, so a slot that isn't a fitting reports NotAFittingSlot
        // whatever else is true.
        if (PieceSlots.KindOf(slot) != SlotKind.Fitting) return NotAFittingSlot;

        var block = world.GetBlock(space);
        // An open block, or one already holding pieces, leaves room, so a bracket can join other
        // pieces in its space.
        if (!BlockRegistry.IsPieces(block) && !world.Blocks[block].IsOpen) return NoRoom;
        // Only the slot asked for must be free.
        if (world.PiecesAt(space)?.At(slot) != null) return Taken;

        var (anchored, fixings) = HoldOf(world, space, slot);
        return anchored || fixings.Count > 0 ? null : NothingToFixTo;
    }

    // What a bracket would fix to: whether the block across its face anchors it, and the
    // built pieces on either side of that face that reach it
    public static (bool Anchored, IReadOnlyList<(BlockPos Space, PieceSlot Slot)> Fixings) HoldOf(
        IBlockReader world, BlockPos space, PieceSlot slot)
    {
        var face = PieceSlots.FaceOf(slot);
        var fixings = new List<(BlockPos Space, PieceSlot Slot)>();

        var (sx, sy, sz) = PieceSlots.Directions[face];
        var across = space.Offset(sx, sy, sz);
        var anchored = PieceJoints.Anchors(world.Blocks[world.GetBlock(across)]);

        // A piece counts from either side of the face: in this space reaching the face, or in the
        // space across reaching the opposite face.
        foreach (var (record, spaceFace) in new[] { (space, face), (across, PieceSlots.Opposite(face)) })
        {
            // Pieces in fitting slots and hung leaves are passed over, so neither can hold a
            // bracket.
            foreach (var piece in world.PiecesAt(record) ?? SpacePieces.Empty)
                if (PieceSlots.KindOf(piece.Slot) != SlotKind.Fitting && !Leaves.IsHung(piece)
                    && PieceSlots.ReachesFace(piece.Slot, spaceFace))
                    fixings.Add((record, piece.Slot));
        }
        return (anchored, fixings);
    }

    /// <summary>What a lamp reads as — "an oil lamp with 1.5 kg of oil, lit"</summary>
    public static string Reading(byte light, double oilKg)
    {
        var held = PieceLight.Holds(light);
        var text = Describe(held);
        // Invariant formatting writes a point whatever the culture, with up to two decimals, so
        // 1.5 shows as "1.5" and 1.256 as "1.26".
        if (held == LampLight.OilLamp)
            text += FormattableString.Invariant($" with {oilKg:0.##} kg of oil");
        // ", lit" is added only when a light is held. An empty bracket reads "nothing" whatever
        // PieceLight.Lit says.
        return held != LampLight.None && PieceLight.Lit(light) ? text + ", lit" : text;
    }
}
