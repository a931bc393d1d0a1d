namespace Brarato.Game.Client.Raid.Interior;

using System;
using System.Collections.Generic;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;

/// <summary>
/// Client half of interior damage.
/// Two feeds: a room/component snapshot, and the typed sections appended to it
/// (tag 1 = room atmosphere, 2 = per-system power, 3 = this player's suit air).
/// Keys are wire slots.
/// </summary>
public sealed class InteriorDamageClient
{
    public readonly Dictionary<int, ClientRoom> Rooms = new();
    public readonly Dictionary<int, (ComponentFlags Flags, float Health)> Components = new();
    public readonly int[] PowerPriority = new[] { 2, 2, 2, 2 };
    public readonly float[] PowerSatisfaction = { 1f, 1f, 1f, 1f };
    public float OwnAir = 1f;
    public int Ship;                     // wire ship id — a change is a full resync
    public int SuppressionCharges;
    public InteriorToolKind OwnTool;     // the tool being worked on right now, if anyone is
    public float OwnProgress;
    public int Messages, FullMessages;
    public float LastAt;
    public float PowerAvailable;

    /// <summary>Fires with every tagged section the current message carried.</summary>
    public Action<byte, byte[]>? Section;

    public void Read(ref ByteReader r)
    {
        var ship = r.I32();
        // The full-resync flag is read first so its byte is always consumed; with the operands
        // swapped, a ship change would skip it and misalign the rest.
        if (r.Bool() || ship != Ship) { Rooms.Clear(); Components.Clear(); Ship = ship; FullMessages++; }
        Messages++;
        LastAt = Godot.Time.GetTicksMsec() / 1000f;
        SuppressionCharges = r.U8();
        OwnTool = (InteriorToolKind)r.U8();
        // Progress is one byte scaled to 0..1, e.g. 128 reads as about 0.50.
        OwnProgress = r.U8() / 255f;
        var rooms = r.U16();
        for (int i = 0; i < rooms; i++)
        {
            var slot = r.U16();
            // Only flags, fire, smoke and O₂ are overwritten here; pressure, temperature and
            // breach from earlier sections carry over. The room is changed as a value, so it must
            // be stored back.
            var room = Room(slot);
            room.Flags = (RoomFlags)r.U16();
            room.Fire = r.U8() / 255f;
            room.Smoke = r.U8() / 255f;
            room.O2 = r.U8() / 255f;
            Rooms[slot] = room;
        }
        var comps = r.U16();
        for (int i = 0; i < comps; i++)
        {
            var cid = r.U16();
            var flags = (ComponentFlags)r.U8();
            Components[cid] = (flags, r.U8() / 255f);
        }
        // sections, if the host sent any this tick
        if (r.Remaining > 0)
            for (int s = r.U8(); s-- > 0 && r.Remaining >= 3;)
            {
                // Each section starts with a tag byte and a 16-bit length, which is why the loop
                // stops when fewer than 3 bytes remain.
                var tag = r.U8();
                var len = r.U16();
                var payload = new byte[len];
                for (int i = 0; i < len; i++) payload[i] = r.U8();
                ReadSection(tag, payload);
                // Listeners run after ReadSection, so they see the state already updated.
                Section?.Invoke(tag, payload);
            }
    }

    void ReadSection(byte tag, byte[] payload)
    {
        var r = new ByteReader(payload);
        switch (tag)
        {
            case 1:   // room atmosphere
                var n = r.U16();
                for (int i = 0; i < n; i++)
                {
                    var slot = r.U16();
                    var room = Room(slot);
                    room.Pressure = r.U8() / 255f;
                    // Temperature is stored offset by 100: byte 120 reads as 20, range −100 to
                    // 155.
                    room.Temperature = r.U8() - 100f;
                    room.Breach = r.U8() / 255f;
                    room.BreachFace = (Direction)r.U8();
                    // The point is only sent for a breached room; otherwise the last one stays.
                    if (room.Breach > 0) room.BreachPoint = r.Vec3();
                    Rooms[slot] = room;
                }
                break;
            case 2:   // per-system power
                for (int i = 0; i < 4; i++) { PowerPriority[i] = r.U8(); PowerSatisfaction[i] = r.U8() / 255f; }
                PowerAvailable = r.F32();
                break;
            case 3:   // this player's air
                OwnAir = r.U8() / 255f;
                break;
        }
    }

    /// <summary>Vacuum arrives as drained pressure; a room the host hasn't reported
    /// yet reads as the atmosphere it is — full O₂, 1 atm, cabin temperature.</summary>
    public ClientRoom Room(int slot) => Rooms.TryGetValue(slot, out var r) ? r
        : new ClientRoom { O2 = 1f, Pressure = 1f, Temperature = 20f };
}
