/*
 * Carries a belt's state over a LiteNetLib byte stream. Of takes a snapshot of a Belt, and Write
 * puts type byte 82 and then the fields, with caps on the passage and lot counts. Lot kinds are
 * sent once, as a string table that each lot points into by a byte index. Read parses the same
 * layout starting at the id, and throws InvalidDataException on out-of-range counts, bad axes,
 * non-finite numbers, an undefined collect filter or a bad table index. Extension properties name
 * the parts of passage and lot tuples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using LiteNetLib.Utils;
namespace Brarato.Net;

/// <summary>The state of a belt: the wheels it runs over, how fast it goes and what lies on it.
/// A belt without passages is gone.</summary>
public sealed record BeltMessage(int Id, string Item, string Owner, int Lengths, byte Axis,
    IReadOnlyList<(BlockPos, float)> Passages, float SpeedMps, float Travelled, float DriveRimMps,
    byte Flags, CollectFilter Collect, IReadOnlyList<(string, float, float)> Lots)
{
    /// <summary>
    /// Bit flags that FlagsOf combines and Has tests.
    /// </summary>
    public const byte Slipping = 1;
    public const byte Stalled = 2;
    public const byte Buried = 4;
    public const byte Straining = 8;
    public const int MaxPassages = 512;
    public const int MaxLots = 2048;
    public const int MaxItems = 64;

    /// <summary>
    /// GoneMessage and a belt with no path both yield an empty passage list, so both read as gone.
    /// </summary>
    public bool Gone => Passages.Count == 0;

    public bool Has(byte flag) => (Flags & flag) != 0;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)82); w.Put(Id); w.Put(Item); w.Put(Owner);
        // Lengths is clamped into the ushort range, so a value of 70000 goes out as 65535.
        w.Put((ushort)Math.Clamp(Lengths, 0, ushort.MaxValue));
        w.Put(Axis);
        // The count matches the Take below, so Read finds exactly as many passages as the count
        // says.
        w.Put((ushort)Math.Min(Passages.Count, MaxPassages));
        foreach (var (pos, wheel) in Passages.Take(MaxPassages))
        {
            w.PutBlockPos(pos);
            w.Put(wheel);
        }
        w.Put(SpeedMps); w.Put(Travelled); w.Put(DriveRimMps);
        w.Put(Flags); w.Put((byte)Collect);
        // The table holds up to 64 distinct kinds, in the order each kind first appears. For lots
        // A, B, A the table is [A, B] and the indices are 0, 1, 0.
        var table = Lots.Select(l => l.Item1).Distinct(StringComparer.Ordinal).Take(MaxItems).ToList();
        // Lots whose kind fell outside the table are dropped before the 2048 cap is applied, so
        // every index written fits in a byte.
        var lots = Lots.Where(l => table.Contains(l.Item1)).Take(MaxLots).ToList();
        w.Put((byte)table.Count);
        foreach (var kind in table) w.Put(kind);
        w.Put((ushort)lots.Count);
        foreach (var (kind, kg, s) in lots)
        {
            w.Put((byte)table.IndexOf(kind));
            w.Put(kg);
            w.Put(s);
        }
    }

    /// <summary>
    /// Read begins at the id, not at the type byte that Write puts first.
    /// </summary>
    public static BeltMessage Read(NetDataReader r)
    {
        int id = r.GetInt();
        string item = r.GetString();
        string owner = r.GetString();
        ushort lengths = r.GetUShort();
        byte axis = r.GetByte();
        ushort n = r.GetUShort();
        // The only axis values accepted are 0 and 2.
        if (n > MaxPassages || axis is not (0 or 2)) throw new InvalidDataException("The belt is invalid.");
        var passages = new List<(BlockPos, float)>(n);
        for (int i = 0; i < n; i++)
        {
            var pos = r.GetBlockPos();
            float wheel = r.GetFloat();
            // Writing the test as !(wheel >= 0f) also rejects NaN.
            if (!(wheel >= 0f) || !float.IsFinite(wheel)) throw new InvalidDataException("A belt's wheel is invalid.");
            passages.Add((pos, wheel));
        }
        float speed = r.GetFloat();
        float travelled = r.GetFloat();
        float rim = r.GetFloat();
        byte flags = r.GetByte();
        var collect = (CollectFilter)r.GetByte();
        if (!(float.IsFinite(speed) && float.IsFinite(travelled) && float.IsFinite(rim)) || !Enum.IsDefined(collect))
            throw new InvalidDataException("The belt is invalid.");
        var table = new string[r.GetByte()];
        // A count is one byte, so up to 255 kinds can arrive. Anything over 64 is refused before
        // any strings are read.
        if (table.Length > MaxItems) throw new InvalidDataException("The belt carries too many kinds of things.");
        for (int i = 0; i < table.Length; i++) table[i] = r.GetString();
        ushort count = r.GetUShort();
        if (count > MaxLots) throw new InvalidDataException("The belt carries too many lots.");
        var lots = new List<(string, float, float)>(count);
        for (int i = 0; i < count; i++)
        {
            byte kind = r.GetByte();
            float kg = r.GetFloat();
            float s = r.GetFloat();
            if (!(kind < table.Length && kg >= 0f && float.IsFinite(kg)) || !float.IsFinite(s))
                throw new InvalidDataException("A lot on the belt is invalid.");
            lots.Add((table[kind], kg, s));
        }
        return new BeltMessage(id, item, owner, lengths, axis, passages, speed, travelled, rim, flags, collect, lots);
    }

    /// <summary>
    /// A null Path gives no passages, so the message reads as gone. The double values are narrowed
    /// to float.
    /// </summary>
    public static BeltMessage Of(Belt belt) => new BeltMessage(belt.Id, belt.Item, belt.Owner, belt.Lengths, (byte)belt.Axis,
        [.. (belt.Path?.Passages ?? Array.Empty<(BlockPos, double)>()).Select(p => (p.Item1, (float)p.Item2))],
        (float)belt.SpeedMps, (float)belt.Travelled, (float)belt.DriveRimMps, FlagsOf(belt), belt.Collect,
        [.. belt.Lots.Select(l => (l.Item, (float)l.Kg, (float)l.S))]);

    /// <summary>
    /// Only the id and the empty passage list carry meaning here.
    /// </summary>
    public static BeltMessage GoneMessage(int id) =>
        new BeltMessage(id, "", "", 0, 0, [], 0f, 0f, 0f, 0, default, []);

    /// <summary>
    /// A belt that is slipping and buried gives 1 | 4 = 5.
    /// </summary>
    public static byte FlagsOf(Belt belt) =>
        (byte)((belt.Slipping ? Slipping : 0) | (belt.Stalled ? Stalled : 0)
            | (belt.Buried ? Buried : 0) | (belt.Straining ? Straining : 0));
}

/// <summary>The names callers give a passage's wheel position and a lot's kilograms.</summary>
public static class BeltPartNames
{
    /// <summary>
    /// All three names return the BlockPos, which is the first element of the tuple.
    /// </summary>
    extension((BlockPos, float) passage)
    {
        public BlockPos At => passage.Item1;
        public BlockPos Block => passage.Item1;
        public BlockPos position => passage.Item1;
    }

    extension((string, float, float) lot)
    {
        // The second element of a lot tuple, as Write and Read order it.
        public float Kilograms => lot.Item2;
    }
}
