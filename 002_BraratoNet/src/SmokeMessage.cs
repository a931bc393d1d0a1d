using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// Which chimneys and stacks are smoking, each with the kind of smoke it gives.
/// </summary>
public sealed record SmokeMessage(IReadOnlyList<(BlockPos, SmokeKind)> Plumes)
{
    /// <summary>The smoke's reach, in metres.</summary>
    public const float ReachMeters = 96f;

    /// <summary>The most plumes one message carries; any more are dropped.</summary>
    public const int MostPlumes = 64;

    public void Write(NetDataWriter w)
    {
        w.Put((byte)NetMessageType.Smoke);
        // MostPlumes is 64, well under 255, so the count fits in one byte and matches exactly the
        // entries Take writes.
        var count = Math.Min(Plumes.Count, MostPlumes);
        w.Put((byte)count);
        foreach (var (pos, kind) in Plumes.Take(MostPlumes))
        {
            w.PutBlockPos(pos);
            w.Put((byte)kind);
        }
    }

    public static SmokeMessage Read(NetDataReader r)
    {
        var plumes = new List<(BlockPos, SmokeKind)>();
        var count = r.GetByte();
        for (var i = 0; i < count; i++)
        {
            var pos = r.GetBlockPos();
            var kind = (SmokeKind)r.GetByte();
            if (!Enum.IsDefined(kind))
            {
                throw new InvalidDataException("The smoke's kind is invalid.");
            }
            // All count entries are read, even past the limit, so the reader stays aligned; only
            // the first 64 are kept.
            if (plumes.Count < MostPlumes)
            {
                plumes.Add((pos, kind));
            }
        }
        return new SmokeMessage(plumes);
    }
}
