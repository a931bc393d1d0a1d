using Brarato.Core.Items;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// A tool in a hand, as the other players see it.
/// </summary>
/// <param name="Tool">The tool's name.</param>
/// <param name="Looseness">How far it has come apart, 0 whole to 1 fallen.</param>
/// <param name="Edge">What it has been set up to do.</param>
public readonly record struct ToolCondition(string Tool, float Looseness, EdgeState Edge);

/// <summary>
/// <para>One player's hands and pack, as one player sees another's.</para>
/// <para>
/// What the player has: counts, nothing more. Each pairing is an item's name and how
/// many the player bears.
/// </para>
/// </summary>
/// <param name="Entries">What the player carries, and how much of it.</param>
/// <param name="Conditions">The state of the tools the player carries.</param>
public sealed record InventoryMessage(
    IReadOnlyList<(string Item, float Count)> Entries,
    IReadOnlyList<ToolCondition> Conditions
)
{
    /// <summary>A player's hands and pack, with no tools in them.</summary>
    public InventoryMessage(IReadOnlyList<(string Item, float Count)> entries)
        : this(entries, Array.Empty<ToolCondition>()) { }

    /// <summary>Writes the message.</summary>
    /// <param name="w">The writer.</param>
    public void Write(NetDataWriter w)
    {
        // The tag byte 18 tells the receiver which message follows. Read starts after it, so
        // whatever dispatches on the tag must consume it first.
        w.Put((byte)18);
        // The count is sent as a ushort, so the list must hold at most 65535 entries for the count
        // to match what follows.
        w.Put((ushort)Entries.Count);
        foreach (var (item, count) in Entries)
        {
            w.Put(item);
            // The reader refuses the whole message if any count is negative, infinite or NaN.
            w.Put(count);
        }

        w.Put((ushort)Conditions.Count);
        foreach (var tool in Conditions)
        {
            w.Put(tool.Tool);
            w.Put(tool.Looseness);
            w.Put((byte)tool.Edge);
        }
    }

    /// <summary>Reads a message the way <see cref="Write"/> wrote it.</summary>
    /// <param name="r">The reader, positioned past the tag.</param>
    /// <returns>The message it decodes to.</returns>
    public static InventoryMessage Read(NetDataReader r)
    {
        var count = r.GetUShort();
        var entries = new List<(string, float)>(count);
        for (var i = 0; i < count; i++)
        {
            var item = r.GetString();
            var bearing = r.GetFloat();

            // A count that is not a finite, non-negative number cannot describe anything in the pack.
            if (!float.IsFinite(bearing) || bearing < 0f)
            {
                // One bad entry rejects the whole message; no partial inventory is returned.
                throw new InvalidDataException("An inventory weight is invalid.");
            }

            entries.Add((item, bearing));
        }

        var conditionCount = r.GetUShort();
        var conditions = new List<ToolCondition>(conditionCount);
        for (var i = 0; i < conditionCount; i++)
        {
            var tool = r.GetString();
            var looseness = r.GetFloat();
            // IsFinite is what turns away NaN, because NaN compares false against both bounds. The
            // bounds themselves, 0 and 1, are accepted.
            if (!float.IsFinite(looseness) || looseness is < 0f or > 1f)
            {
                throw new InvalidDataException("A tool's looseness is invalid.");
            }

            // Casting a byte to the enum never fails by itself, so IsDefined is the only check on
            // the edge.
            var edge = (EdgeState)r.GetByte();
            if (!Enum.IsDefined(edge))
            {
                throw new InvalidDataException("A tool's edge is of a kind no game knows.");
            }

            conditions.Add(new ToolCondition(tool, looseness, edge));
        }

        return new InventoryMessage(entries, conditions);
    }
}
