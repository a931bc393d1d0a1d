using System;
using System.Collections.Generic;
using System.IO;
using Brarato.Core.Items;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>The player's blueprints, reader by reader.</summary>
public sealed record PatternsMessage(IReadOnlyList<(string Name, string Key)> Patterns)
{
    public void Write(NetDataWriter w)
    {
        // Read doesn't take this byte back; it begins at the count, so whoever dispatches on the
        // packet type consumes it first.
        w.Put((byte)PacketType.Blueprints);
        // The count goes out as a ushort, so a list is read back as at most 65535 entries.
        w.Put((ushort)Patterns.Count);
        foreach (var (name, key) in Patterns) { w.Put(name); w.Put(key); }
    }

    public static PatternsMessage Read(NetDataReader r)
    {
        var list = new List<(string, string)>();
        int n = r.GetUShort();
        for (int i = 0; i < n; i++) list.Add((r.GetString(), r.GetString()));
        return new PatternsMessage(list);
    }
}

/// <summary>The blueprints the player is carrying.</summary>
/// <remarks>Count-prefixed, and capped on reading, because anyone can
/// open a socket and claim any number of them, with names and keys of
/// any length.</remarks>
public sealed record ToolBlueprintsMessage(IReadOnlyList<(string Name, string Key)> Blueprints)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.ToolBlueprints);
        // The count goes out as one byte, so at most 255 fit. The reader refuses anything over 60,
        // so 61 blueprints written here fail on reading.
        w.Put((byte)Blueprints.Count);
        foreach (var (name, key) in Blueprints) { w.Put(name); w.Put(key); }
    }

    public static ToolBlueprintsMessage Read(NetDataReader r)
    {
        byte n = r.GetByte();
        if (n > 60) throw new InvalidDataException("That's more blueprints than a player keeps.");
        var list = new List<(string, string)>();
        for (int i = 0; i < n; i++)
        {
            string name = r.GetString(), key = r.GetString();
            // The name is measured by PartTemplates.LengthOf and the key by its raw length. Either
            // one past its limit fails the whole message, not just that blueprint.
            if (PartTemplates.LengthOf(name) > 40 || key.Length > 2048)
                throw new InvalidDataException("A blueprint's name or key is too long.");
            list.Add((name, key));
        }
        return new ToolBlueprintsMessage(list);
    }
}

/// <summary>A client asking to inspect a tool it's carrying.</summary>
public readonly record struct InspectToolMessage(string Tool)
{
    public void Write(NetDataWriter w) { w.Put((byte)PacketType.InspectTool); w.Put(Tool); }
    public static InspectToolMessage Read(NetDataReader r) => new(r.GetString());
}

/// <summary>A player's knapping has landed.</summary>
/// <remarks>Core and hammer travel as their names.</remarks>
public readonly record struct KnapMessage(string Core, string Hammer, string Make)
{
    public void Write(NetDataWriter w) { w.Put((byte)PacketType.Knap); w.Put(Core); w.Put(Hammer); w.Put(Make); }
    public static KnapMessage Read(NetDataReader r) => new(r.GetString(), r.GetString(), r.GetString());
}

/// <summary>A player's mending has landed.</summary>
/// <remarks>The item is its name, as <see cref="KnapMessage"/>'s core
/// is.</remarks>
public readonly record struct MendMessage(MendKind Kind, string Item)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.Mend);
        // The kind travels as one byte, so every MendKind value must fit in 0 to 255.
        w.Put((byte)Kind);
        w.Put(Item);
    }

    public static MendMessage Read(NetDataReader r)
    {
        var kind = (MendKind)r.GetByte();
        // A byte that matches no MendKind member is refused before the item is read.
        if (!Enum.IsDefined(kind)) throw new InvalidDataException("A mend of an unknown kind.");
        return new MendMessage(kind, r.GetString());
    }
}

/// <summary>The player asks for his tools to be held at a pace.</summary>
public readonly record struct SetToolPaceMessage(double ToolPace)
{
    public void Write(NetDataWriter w) { w.Put((byte)PacketType.SetToolPace); w.Put(ToolPace); }

    public static SetToolPaceMessage Read(NetDataReader r)
    {
        var value = r.GetDouble();
        // Refuses NaN and both infinities.
        if (!double.IsFinite(value)) throw new InvalidDataException("The tool pace isn't a number.");
        return new SetToolPaceMessage(value);
    }
}

/// <summary>The dial, set.</summary>
/// <remarks><see cref="CanChange"/> goes out with the pace, so the client
/// knows whether the dial may be moved.</remarks>
public readonly record struct ToolPaceMessage(double ToolPace, bool CanChange)
{
    public void Write(NetDataWriter w)
    {
        w.Put((byte)PacketType.ToolPace);
        w.Put(ToolPace);
        w.Put(CanChange);
    }

    public static ToolPaceMessage Read(NetDataReader r)
    {
        // The double is read before the bool, the order Write puts them in.
        var value = new ToolPaceMessage(r.GetDouble(), r.GetBool());
        // Zero, negative, NaN and infinite paces are all refused. A pace of 0.5 passes; 0 does
        // not.
        if (!double.IsFinite(value.ToolPace) || value.ToolPace <= 0) throw new InvalidDataException("The tool pace is invalid.");
        return value;
    }
}
