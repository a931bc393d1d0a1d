/*
 * Carries one rope's replicated state between peers over LiteNetLib. Of builds a message from a
 * Rope by turning its path wheels into a drum radius plus a pulley list and clamping speed and
 * lengths. Write serializes the message after a leading tag byte. Read starts at Id, so the caller
 * must consume that tag first, and it parses the same field order and rejects out-of-range values.
 * GoneMessage signals removal with zero Lengths, which Gone detects.
 */
using System.Collections.ObjectModel;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

public sealed record RopeMessage(int Id, string Item, string Owner, int Lengths, byte Axis, BlockPos Drum, float DrumRadiusM, IReadOnlyList<(BlockPos At, float RadiusM, byte Axis)> Pulleys, int TieBody, BlockPos Tie, float SpeedMps, float OutM, float WoundM, byte Flags)
{
    /// <summary>
    /// Write clamps Lengths to 0..65535, so a negative count also arrives as zero and reads as
    /// gone.
    /// </summary>
    public bool Gone => Lengths == 0;

    public bool Has(byte flag) => (Flags & flag) != 0;

    /// <summary>
    /// Each flag is a distinct bit, so Has tests them independently; Flags 5 means Straining and
    /// Caught.
    /// </summary>
    public const byte Straining = 1;
    public const byte Stalled = 2;
    public const byte Caught = 4;

    public const float MaxSpeedMps = 50f;
    public const float MaxLengthM = 10_000f;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)84);
        w.Put(Id);
        w.Put(Item);
        w.Put(Owner);
        w.Put((ushort)Math.Clamp(Lengths, 0, ushort.MaxValue));
        w.Put(Axis);
        w.PutBlockPos(Drum);
        w.Put(DrumRadiusM);
        // The count byte and the loop both stop at 16, matching Read's limit, so extra pulleys are
        // dropped.
        w.Put((byte)Math.Min(Pulleys.Count, 16));
        foreach (var (at, radius, axis) in Pulleys.Take(16))
        {
            w.PutBlockPos(at);
            w.Put(radius);
            w.Put(axis);
        }
        w.Put(TieBody);
        w.PutBlockPos(Tie);
        w.Put(SpeedMps);
        w.Put(OutM);
        w.Put(WoundM);
        w.Put(Flags);
    }

    public static RopeMessage Read(NetDataReader r)
    {
        var id = r.GetInt();
        var item = r.GetString();
        var owner = r.GetString();
        var lengths = r.GetUShort();
        var axis = r.GetByte();
        var drum = r.GetBlockPos();
        var drumRadiusM = r.GetFloat();
        var pulleyCount = r.GetByte();
        // The count is checked before the list is allocated. The drum axis must be 0 or 2, while
        // pulley axes may be 0 to 2.
        if (pulleyCount > 16 || (axis is not (0 or 2) || !Size(drumRadiusM)))
        {
            throw new InvalidDataException("The rope is invalid.");
        }
        var pulleys = new List<(BlockPos At, float RadiusM, byte Axis)>(pulleyCount);
        for (var i = 0; i < pulleyCount; i++)
        {
            var at = r.GetBlockPos();
            var radius = r.GetFloat();
            var belongs = r.GetByte();
            if (!Size(radius) || belongs > 2) throw new InvalidDataException("A rope's pulley is invalid.");
            pulleys.Add((at, radius, belongs));
        }
        var tieBody = r.GetInt();
        var tie = r.GetBlockPos();
        var speed = r.GetFloat();
        var outM = r.GetFloat();
        var woundM = r.GetFloat();
        var flags = r.GetByte();
        // A TieBody of 0 means the tie is a block, so reach is checked only for bodies. The speed
        // and length limits mirror the ranges Of clamps to.
        if (tieBody < 0 || (tieBody != 0 && !BodyMessage.InReach(tie))
            || (!double.IsFinite(speed) || Math.Abs(speed) > 50) || !double.IsFinite(outM) || !double.IsFinite(woundM) || (outM < 0 || outM > 10_000) || (woundM < 0 || woundM > 10_000))
        {
            throw new InvalidDataException("The rope is invalid.");
        }
        return new RopeMessage(id, item, owner, lengths, axis, drum, drumRadiusM, pulleys, tieBody, tie, speed, outM, woundM, flags);
    }

    public static RopeMessage Of(Rope rope)
    {
        // The first wheel is the drum: its radius becomes DrumRadiusM, and the later wheels become
        // pulleys. A missing path gives no pulleys and a zero radius.
        var line = rope.Path?.Wheels ?? (IReadOnlyList<(BlockPos At, double RadiusM)>)Array.Empty<(BlockPos At, double RadiusM)>();
        var axes = rope.Path?.Axes ?? Array.Empty<int>();
        var pulleys = new List<(BlockPos At, float RadiusM, byte Axis)>();
        // Pulley i comes from wheel i+1 and takes axes[i+1], or rope.Axis past the end. With three
        // wheels and two axes, the first pulley gets axes[1] and the second gets rope.Axis.
        pulleys.AddRange(line
            .Skip(1)
            .Select((w, i) => (w.At, RadiusM: (float)w.RadiusM, Axis: (byte)(i + 1 < axes.Count ? axes[i + 1] : rope.Axis))));
        var stretch = line.Count > 0 ? (float)line[0].RadiusM : 0f;
        // A body tie sends TieOffset, while a block tie sends TieBlock, or default when it is
        // null.
        return new RopeMessage(rope.Id, rope.Item, rope.Owner, rope.Lengths, (byte)rope.Axis, rope.Drum, stretch, new ReadOnlyCollection<(BlockPos At, float RadiusM, byte Axis)>(pulleys), rope.TieBody, rope.TieBody != 0 ? rope.TieOffset : rope.TieBlock.GetValueOrDefault(), Told(rope.SpeedMps, -50f, MaxSpeedMps), Told(rope.OutM, 0f, MaxLengthM), Told(rope.WoundM, 0f, MaxLengthM), FlagsOf(rope));
    }

    public static RopeMessage GoneMessage(int id) => new(id, "", "", 0, 0, default, 0f, Array.Empty<(BlockPos, float, byte)>(), 0, default, 0f, 0f, 0f, 0);

    public static byte FlagsOf(Rope rope) => (byte)((rope.Straining ? Straining : 0) | (rope.Stalled ? Stalled : 0) | (rope.Caught ? Caught : 0));

    // A NaN or Infinity would tear the wire. Clamping here keeps the replicated value in the same range the reader accepts, so local and remote views agree.
    internal static float Told(double value, float least, float most) => double.IsFinite(value) ? (float)Math.Clamp(value, least, most) : 0f;

    /// <summary>
    /// The range is inclusive, and NaN fails both bounds, so it is rejected.
    /// </summary>
    private static bool Size(float radius) => radius is >= 0 and <= 10;
}
