using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// A lifted thing: a handful of pieces that moved off the grid and now moves
/// with its own physics. One record carries its position, motion, heading and
/// holder, together with the blocks, mechanism parts and heaps it holds, each
/// at an offset from its origin block (see <see cref="OriginOf"/>).
///
/// A record with no pieces and no parts is the thing's last (see
/// <see cref="Gone"/>).
/// </summary>
public sealed record BodyMessage(
    int Id,
    uint Tick,
    Vector3 Position,  // metres
    Vector3 Velocity,
    byte Flags,        // Resting, Caught
    // The blocks it carries, at offsets from its origin block. A piece-space
    // block's manifest goes in <see cref="PieceSets"/>.
    IReadOnlyList<(BlockPos Offset, ushort Block)> Pieces,
    // The mechanism parts it carries, at offsets from its origin block.
    IReadOnlyList<MechanismPartMessage> Parts,
    // Its heaps, at offsets from its origin block, each with its fill fraction
    // in (0, 1].
    IReadOnlyList<(BlockPos Offset, ushort Block, float Fraction)> Heaps,
    // The way it faces, sent whole, and its spin, clamped like Velocity.
    float Heading = 0f,
    float Spin = 0f,
    // Who holds it; empty for nobody. At most 24 characters.
    string Holder = "",
    // The manifest of each piece-space block it carries, by offset.
    IReadOnlyDictionary<BlockPos, SpacePieces>? PieceSets = null)
{
    /// <summary>Resting and still when the record was made.</summary>
    public const byte Resting = 1;
    /// <summary>Caught and held.</summary>
    public const byte Caught = 2;

    /// <summary>
    /// The farthest a carried piece, part or heap may sit from the origin block
    /// on any axis, in blocks.
    /// </summary>
    public const int MaxOffset = 64;

    /// <summary>The fastest a body may say it moves on any axis, in metres a
    /// second.</summary>
    public const float MaxSpeedMps = 50f;

    /// <summary>The fastest a body may say it turns: <see cref="MaxSpeedMps"/>'
    /// twin.</summary>
    public const float MaxSpin = 50f;

    /// <summary>The farthest a body's position may sit from the world's origin
    /// on any axis, in metres.</summary>
    public const float MaxPlaceM = 10_000_000f;

    /// <summary>The manifest of the piece-space block at this offset, if any.</summary>
    public SpacePieces? PiecesAt(BlockPos offset) => PieceSets?.GetValueOrDefault(offset);

    /// <summary>Whether the given flag is set.</summary>
    public bool Has(byte flag) => (Flags & flag) != 0;

    public void Write(NetDataWriter w)
    {
        // Read does not read this byte back; it starts at Id, so the type byte must be consumed
        // before Read is called.
        w.Put((byte)85);
        w.Put(Id);
        w.Put(Tick);
        w.PutVector3(Position);
        w.PutVector3(Velocity);
        w.Put(Flags);
        w.Put(Heading);
        w.Put(Spin);
        w.Put(Holder, 0);
        // Parts only get what pieces leave of 128, so the two together never pass the combined
        // limit Read checks. For example, 100 pieces leave room for at most 28 parts, and both
        // counts fit in a byte.
        var pieces = Pieces.Take(128).ToList();
        var parts = Parts.Take(128 - pieces.Count).ToList();
        w.Put((byte)pieces.Count);
        foreach (var (o, block) in pieces)
        {
            w.PutBlockPos(o);
            w.Put(block);
            // A manifest follows only a piece-space block. Both ends must agree on IsPieces for
            // every block, or every field after this one is misread.
            if (BlockRegistry.IsPieces(block))
                PieceWire.PutSpace(w, PiecesAt(o) ?? SpacePieces.Empty);
        }
        w.Put((byte)parts.Count);
        foreach (var p in parts)
            p.WriteFields(w);
        // Heaps have their own limit of 128, separate from pieces and parts.
        var heaps = Heaps.Take(128).ToList();
        w.Put((byte)heaps.Count);
        foreach (var (o, block, fraction) in heaps)
        {
            w.PutBlockPos(o);
            w.Put(block);
            w.Put(fraction);
        }
    }

    public static BodyMessage Read(NetDataReader r)
    {
        // Fields are read in exactly the order Write puts them. Any change to one side must be
        // made to the other.
        var id = r.GetInt();
        var tick = r.GetUInt();
        var position = r.GetVector3();
        var velocity = r.GetVector3();
        var flags = r.GetByte();
        var heading = r.GetFloat();
        var spin = r.GetFloat();
        var holder = r.GetString();
        // Every bound is tested with <=, so a NaN component fails the test and the record is
        // rejected. Heading has no bound, so it needs IsFinite instead.
        if (!Speed(velocity) || !Place(position) || !Turning(heading, spin) || holder.Length > 24)
            throw new InvalidDataException("Something lifted is invalid.");

        var pieceCount = r.GetByte();
        // The count is a byte and could be as high as 255, so this limit has to be checked.
        if (pieceCount > 128) throw new InvalidDataException("Something lifted has too many pieces.");
        var pieces = new List<(BlockPos Offset, ushort Block)>(pieceCount);
        Dictionary<BlockPos, SpacePieces>? pieceSets = null;
        for (var i = 0; i < pieceCount; i++)
        {
            var o = r.GetBlockPos();
            var block = r.GetUShort();
            if (!InReach(o)) throw new InvalidDataException("A lifted piece is too far from the rest.");
            pieces.Add((o, block));
            if (BlockRegistry.IsPieces(block))
            {
                // A piece-space block's manifest rides here rather than in a chunk.
                var space = PieceWire.GetSpace(r);
                // Invariant: a piece-space block holds pieces — an empty or
                // negative-count manifest is its own evidence the record lied.
                if (space.Count <= 0) throw new InvalidDataException("A lifted space of pieces holds none.");
                (pieceSets ??= new Dictionary<BlockPos, SpacePieces>())[o] = space;
            }
        }

        var partCount = r.GetByte();
        // This mirrors the shared limit Write applies, where pieces and parts together are at most
        // 128.
        if (pieceCount + partCount > 128) throw new InvalidDataException("Something lifted has too many pieces.");
        var parts = new List<MechanismPartMessage>(partCount);
        for (var i = 0; i < partCount; i++)
        {
            var p = MechanismPartMessage.Read(r);
            if (p.Kind == PartKind.None || !InReach(p.Position))
                throw new InvalidDataException("A lifted part is invalid.");
            parts.Add(p);
        }

        var heapCount = r.GetByte();
        if (heapCount > 128) throw new InvalidDataException("Something lifted has too many heaps.");
        var heaps = new List<(BlockPos Offset, ushort Block, float Fraction)>(heapCount);
        for (var i = 0; i < heapCount; i++)
        {
            var o = r.GetBlockPos();
            var block = r.GetUShort();
            var fraction = r.GetFloat();
            // The test is written as !(fraction > 0) so that a NaN fraction is also rejected.
            if (!InReach(o) || !(fraction > 0) || fraction > 1)
                throw new InvalidDataException("A lifted heap is invalid.");
            heaps.Add((o, block, fraction));
        }
        return new BodyMessage(id, tick, position, velocity, flags, pieces, parts, heaps,
            heading, spin, holder, pieceSets);
    }

    /// <summary>
    /// Velocity and spin are clamped here so Read's bound checks accept the record. Position is not
    /// clamped. As a worked example, a 30 kg heap of a 60 kg block gives 0.5, and 90 kg gives 1.0.
    /// Heaps with Kg &lt;= 0 are left out, and the 1e-6 floor keeps every fraction above 0.
    /// </summary>
    public static BodyMessage Of(MovingBody body, uint tick, BlockRegistry blocks) => new(
        body.Id,
        tick,
        body.Position,
        Told(body.Velocity),
        FlagsOf(body),
        [.. body.Pieces.Select(p => (p.Offset, p.Block))],
        [.. body.Parts.Select(p => MechanismPartMessage.Of(p.Part) with { Position = p.Offset })],
        // Kg in, fill fraction out: clamped to (0, 1], so a heap whose block
        // has no mass reads as full rather than vanishing.
        [.. body.Heaps.Where(h => h.Kg > 0).Select(h => (h.Offset, h.Block,
            (float)Math.Clamp(h.Kg / Math.Max(1e-6,
                blocks[h.Block].MassKg), 1e-6, 1.0)))],
        body.Heading,
        ToldSpin(body.Spin),
        HolderOf(body),
        body.Pieces.Any(p => p.Pieces != null)
            ? body.Pieces.Where(p => p.Pieces != null).ToDictionary(p => p.Offset, p => p.Pieces!)
            : null);

    /// <summary>The body these pieces make, at this record's position and
    /// heading; its parts and heaps are not included.</summary>
    public MovingBody ShapeOf(ItemRegistry items)
    {
        var body = new MovingBody(Id, "") { Position = Position, Heading = Heading };
        // A piece with a manifest is rebuilt from that manifest. Any other piece is a plain block.
        body.Pieces.AddRange(Pieces.Select(p =>
            PiecesAt(p.Offset) is { } set
                ? BodyPiece.OfPieces(p.Offset, set, items)
                : new BodyPiece(p.Offset, p.Block)));
        return body;
    }

    /// <summary>Whether this is a thing's last record: it carries no pieces
    /// and no parts.</summary>
    public bool Gone => Pieces.Count == 0 && Parts.Count == 0;

    /// <summary>The last record for a thing that is gone.</summary>
    public static BodyMessage GoneMessage(int id, uint tick) => new(
        id, tick, default, default, 0, [], [], []);

    /// <summary>The record's flags for a thing, from its state right now.</summary>
    public static byte FlagsOf(MovingBody body) =>
        (byte)((body.Resting && body.Still ? Resting : 0) | (body.Caught ? Caught : 0));

    /// <summary>A velocity clamped to the wire bounds.</summary>
    internal static Vector3 Told(Vector3 velocity) => new(
        RopeMessage.Told(velocity.X, -MaxSpeedMps, MaxSpeedMps),
        RopeMessage.Told(velocity.Y, -MaxSpeedMps, MaxSpeedMps),
        RopeMessage.Told(velocity.Z, -MaxSpeedMps, MaxSpeedMps));

    /// <summary>A spin clamped to the wire bounds (see <see cref="Told"/>).</summary>
    internal static float ToldSpin(float spin) => RopeMessage.Told(spin, -MaxSpin, MaxSpin);

    /// <summary>A thing's holder cut to the wire's 24 characters (see <see cref="Holder"/>).</summary>
    internal static string HolderOf(MovingBody body) =>
        body.Holder is { } h ? h[..Math.Min(h.Length, 24)] : "";

    /// <summary>A heading must be finite, and a spin within
    /// <see cref="MaxSpin"/>.</summary>
    internal static bool Turning(float heading, float spin) =>
        float.IsFinite(heading) && Math.Abs(spin) <= MaxSpin;

    /// <summary>The block nearest a position, on the half-metre grid.</summary>
    public static BlockPos OriginOf(Vector3 position)
    {
        // Each block is half a metre, and MathF.Round sends halves to the even number. For
        // example, x = 0.25 gives 0, and x = 0.75 gives 2.
        const float m = 0.5f;
        return new((int)MathF.Round(position.X / m), (int)MathF.Round(position.Y / m),
            (int)MathF.Round(position.Z / m));
    }

    /// <summary>An offset within <see cref="MaxOffset"/> of the origin block on
    /// every axis.</summary>
    internal static bool InReach(BlockPos offset) =>
        Math.Abs(offset.X) <= MaxOffset && Math.Abs(offset.Y) <= MaxOffset && Math.Abs(offset.Z) <= MaxOffset;

    /// <summary>
    /// This checks that a velocity is within MaxSpeedMps on every axis. Unlike Told, it rejects
    /// rather than clamps.
    /// </summary>
    internal static bool Speed(Vector3 velocity) =>
        Math.Abs(velocity.X) <= MaxSpeedMps && Math.Abs(velocity.Y) <= MaxSpeedMps && Math.Abs(velocity.Z) <= MaxSpeedMps;

    /// <summary>A position within <see cref="MaxPlaceM"/> of the world's origin
    /// on every axis.</summary>
    internal static bool Place(Vector3 position) =>
        Math.Abs(position.X) <= MaxPlaceM && Math.Abs(position.Y) <= MaxPlaceM && Math.Abs(position.Z) <= MaxPlaceM;
}
