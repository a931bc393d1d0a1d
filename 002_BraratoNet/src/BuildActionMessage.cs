using System;
using System.IO;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>What a player asks of a construction site over the wire.</summary>
public enum BuildCommand : byte
{
    /// <summary>Place the carried item into the open socket.</summary>
    Add, Remove, SocketCell,
    /// <summary>Abandon the site and recover its contents.</summary>
    Dismantle,
    /// <summary>Point a fabricator at a schematic; the item name travels with the request.</summary>
    Program,
    /// <summary>Start or finish a machine's cycle.</summary>
    Boot, Stop,
    Charge,
    /// <summary>Pump fluid between a carried tank and a side of the machine.</summary>
    Fill, Drain,
    /// <summary>Move a bay to its next recipe, or retune its ambient inputs.</summary>
    Cycle, AddPlanet, AddStar, RemovePlanet, RemoveStar,
    /// <summary>Set a ghost piece of a site in place, or against the face aimed at.</summary>
    Place, PlaceAgainst,
    Build = Add, Take = Add, Finish = Add,
}

/// <summary>
/// A request to act on a construction site. The site is named by its network id rather than its
/// position, so the client never has to know which block holds it.
/// </summary>
public readonly record struct BuildActionMessage(int Site, BuildCommand Command, int Piece, string Item)
{
    public void Write(NetDataWriter w)
    {
        // Fields follow the type byte in the order Read takes them: site, command, piece, item.
        // Read itself starts after the type byte.
        w.Put((byte)MessageType.BuildAction);
        w.Put(Site);
        w.Put((byte)Command);
        w.Put(Piece);
        w.Put(Item);
    }

    public static BuildActionMessage Read(NetDataReader r)
    {
        var site = r.GetInt();
        var command = (BuildCommand)r.GetByte();
        // A command byte with no matching enum member throws here, before Piece and Item are read,
        // so an unknown action never reaches the caller.
        if (!Enum.IsDefined(command)) throw new InvalidDataException("Unknown build action.");
        return new(site, command, r.GetInt(), r.GetString());
    }
}
