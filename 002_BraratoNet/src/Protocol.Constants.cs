using System;
using System.Linq;
using System.Text;
using Brarato.Core.World;

namespace Brarato.Net;

/// Everything peers must agree on about how messages are packed.
public static class Protocol
{
    /// <summary>
    /// Both peers must hold the same value; any change to a message layout here has to change it.
    /// </summary>
    public const int Version = 58;
    public const string ConnectionKey = "BRARATO";
    public const int DefaultPort = 7777;

    /// Ticks per second on the shared simulation clock.
    public const int TickRate = 60;
    /// Seconds per tick.
    public const float TickSeconds = 1f / TickRate;
    /// Server sends a player/mob snapshot every N ticks (20 Hz).
    public const int SnapshotEveryTicks = 3;
    /// Render others this many ticks behind newest, so we interpolate (100 ms).
    public const int InterpolationDelayTicks = 6;
    /// Chunks within this chunk-distance are kept loaded per player (the connect load).
    public const int ViewRadiusChunks = 12;
    /// Longest reach, in metres.
    public const float MaxReachMeters = 5f;

    /// Rare, must-be-ordered: joins, settings, who's there.
    public const byte ControlChannel = 0;
    /// Bulk and occasional: chunk terrain.
    public const byte ChunkChannel = 1;
    /// The frequent thing: player positions.
    public const byte SnapshotChannel = 2;
    /// The far roster: names and metal, once a tick, in one packet.
    public const byte FarChannel = 3;
    /// <summary>
    /// Must stay one more than the highest channel number above (channels 0 to 3).
    /// </summary>
    public const int ChannelCount = 4;

    /// Longest name we allow, in characters.
    public const int MaxNameLength = 24;

    /// The name a player sent made safe to show every other player: no invisible codepoints,
    /// no zero-width or bidirectional-control scam, no blank, and never longer than the roster
    /// has room for.
    public static string CleanName(string name)
    {
        // FormKC runs first so compatibility forms fold to their plain letters before control and
        // format characters are filtered and the length is counted.
        var normal = name.Normalize(NormalizationForm.FormKC);
        var clean = new string(normal
            .Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            .ToArray()).Trim();
        // Length counts UTF-16 chars, so a name made of surrogate pairs fits fewer visible
        // characters than 24.
        if (clean.Length <= MaxNameLength)
            return clean;
        // Cut without leaving half a codepoint behind: a lone surrogate there fails to encode.
        var cut = clean[..MaxNameLength];
        // A high surrogate in last place means its low half fell past the cut; dropping it leaves
        // 23 chars.
        if (char.IsHighSurrogate(cut[^1]))
            cut = cut[..^1];
        // Trimmed again because the cut can end on a space.
        return cut.TrimEnd();
    }

    /// The chunk the player is in.
    public static ChunkPos ChunkAt(System.Numerics.Vector3 feet) =>
        BlockPos.FromMeters(feet.X, feet.Y + 0.01f, feet.Z).Chunk;
}
