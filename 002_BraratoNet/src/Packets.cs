using System.Numerics;
using Brarato.Core;
using Brarato.Core.Stations;
using Brarato.Core.World;
using LiteNetLib.Utils;

namespace Brarato.Net;

/// <summary>
/// One station work order for the player interface: its kind, item, count, seconds per piece and an optional note.
/// </summary>
public readonly record struct StationJob(BenchJobKind Kind, string Item, int Count, float SecondsEach, string Note = "")
{
    public const int MaxNoteLength = 200;
}

/// <summary>
/// Places an order at a station on the client's target block, carrying a command, an item, a value and a text.
/// </summary>
public readonly record struct StationActionMessage(BlockPos Station, StationCommand Command, string Item, float Value, string Text = "")
{
    /// <summary>
    /// The type byte 30 is written here but Read does not consume it, so the caller must read it
    /// first. The field order must match Read.
    /// </summary>
    public void Write(NetDataWriter w) { w.Put((byte)30); w.PutBlockPos(Station); w.Put((byte)Command); w.Put(Item); w.Put(Value); w.Put(Text); }
    public static StationActionMessage Read(NetDataReader r)
    {
        var station = r.GetBlockPos();
        var command = (StationCommand)r.GetByte();
        var item = r.GetString();
        var value = r.GetFloat();
        // Text is written last so a message that ends before it still reads, with the note left
        // empty; any field added later must go after it.
        var note = r.AvailableBytes > 0 ? r.GetString() : "";
        // Checked only after every field is read, so a bad command byte or a NaN or infinite value
        // throws rather than returning a message.
        if (!Enum.IsDefined(command) || !float.IsFinite(value))
            throw new InvalidDataException("The station action is invalid.");
        return new(station, command, item, value, note);
    }
}

/// <summary>
/// The state of a player's stall or market at a place: whether it is open, the balance, the stall stock,
/// the open orders and the recent entries.
/// </summary>
public sealed record EconomyStateMessage(BlockPos Place, bool Open, bool Market, long BalanceMilligrams,
    IReadOnlyList<(string Item, long Grams)> Stall, IReadOnlyList<OrderLine> Orders, IReadOnlyList<string> Recent)
{
    public void Write(NetDataWriter w)
    {
        // Type byte 27 is left for the caller to read, as with the station action.
        w.Put((byte)27);
        w.PutBlockPos(Place);
        // Bit 1 is Open and bit 2 is Market, so an open market sends 3.
        w.Put((byte)((Open ? 1 : 0) | (Market ? 2 : 0)));
        w.Put(BalanceMilligrams);
        // Each list count is sent as a ushort, so each list must hold at most 65535 entries.
        w.Put((ushort)Stall.Count);
        foreach (var s in Stall) { w.Put(s.Item); w.Put(s.Grams); }
        w.Put((ushort)Orders.Count);
        foreach (var o in Orders) { w.Put(o.Id); w.Put(o.Owner); w.Put(o.Bid); w.Put(o.Grams); w.Put(o.Price); }
        w.Put((ushort)Recent.Count);
        foreach (var r in Recent) w.Put(r);
    }
    public static EconomyStateMessage Read(NetDataReader r)
    {
        var place = r.GetBlockPos();
        var flags = r.GetByte();
        var balance = r.GetLong();
        var stall = new List<(string, long)>();
        for (int n = r.GetUShort(); n > 0; n--) stall.Add((r.GetString(), r.GetLong()));
        var orders = new List<OrderLine>();
        // The arguments follow the write order: Id, Owner, Bid, Grams, Price.
        for (int n = r.GetUShort(); n > 0; n--) orders.Add(new(r.GetString(), r.GetString(), r.GetBool(), r.GetLong(), r.GetLong()));
        var recent = new List<string>();
        for (int n = r.GetUShort(); n > 0; n--) recent.Add(r.GetString());
        return new(place, (flags & 1) != 0, (flags & 2) != 0, balance, stall, orders, recent);
    }
}

/// <summary>
/// One station log line: its time and its text.
/// </summary>
public readonly record struct StationLogLine(string Time, string Text);

/// <summary>
/// One part fixed to a station: its item, its weight in kilograms and its place.
/// </summary>
public readonly record struct StationEntry(string Item, float Kg, StationPlace Place);

/// <summary>
/// One tool fastened at a station and how loose it sits.
/// </summary>
public readonly record struct FastenedTool(string Tool, float Looseness);
