using System.Numerics;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Godot;
using Vector3 = Godot.Vector3;

namespace Brarato.Game.Client.Raid.Systems;

/// <summary>One decoded ship condition (tag 5).</summary>
public readonly record struct ClientShipCondition(int Ship, byte Condition, bool Friendly, bool Towed);

/// <summary>One decoded carrier bay (type 8): which ship sits in which slot and whether the
/// door is open.</summary>
public readonly record struct ClientBay(int Slot, bool DoorOpen, int Ship, bool Docked);

/// <summary>
/// The client-side systems layer. Decodes the authoritative type-6
/// message into a small world the instruments and renderer read each frame.
/// </summary>
public sealed class SystemsClient
{
    /// <summary>Byte registry. Tags come only from here.</summary>
    public const byte TagDrones = 1;
    public const byte TagRocks = 2;
    public const byte TagBeams = 3;
    public const byte TagOwn = 4;
    public const byte TagShips = 5;
    public const byte TagJammers = 6;
    public const byte TagObjective = 7;
    public const byte TagCarriers = 8;
    public const byte TagOwnCarrier = 9;

    /// <summary>Fires after each applied snapshot; Game.cs redraws its systems layer from it
    /// so the instruments stay plugins and never reach into the client.</summary>
    public event Action? Updated;

    public readonly Dictionary<int, ClientDrone> Drones = new();
    public readonly Dictionary<int, float> RockLeft = new();
    public readonly HashSet<int> Shattered = new();
    public readonly List<ClientBeam> Beams = new();
    public readonly Dictionary<int, ClientShipCondition> ShipConditions = new();
    public readonly HashSet<int> Jammers = new();
    public readonly Dictionary<int, ClientBay[]> Carriers = new();
    /// <summary>Drones missing from the latest drone section, with their last-known position,
    /// so the renderer can fade them out rather than pop.</summary>
    public readonly List<(int Ship, Vector3 From)> Removed = new();

    /// <summary>What THIS ship carries and commands.</summary>
    public OwnSystems Own;

    /// <summary>Your own broadcast objective, if any (section 7, tag 7).</summary>
    public ClientObjective Objective;

    /// <summary>Your own carrier assignment, if any (section 9, tag 9).</summary>
    public OwnCarrier Carrier;

    /// <summary>Latest server time; drone render code clamps extrapolation against it.</summary>
    public float ServerTime;

    /// <summary>Number of snapshots read.</summary>
    public int Received;

    /// <summary>When set, <see cref="FlightStats"/> returns the ship's own stats without
    /// applying docked ships.</summary>
    public static bool PlainStatsForTest;

    /// <summary>Your ship's stats with every docked ship applied. Cached on
    /// the client so the ~60 Hz instrument poll stops rebuilding it per call — the build walks
    /// every bay and allocates per frame, the exact shape that earlier caused OOM kills.</summary>
    private (Core.Ships.ShipStats Base, string Key, Core.Ships.ShipStats Result)? _flightStats;

    public ShipStats FlightStats(ClientShip s, IReadOnlyDictionary<int, ClientShip> ships)
    {
        // With no bay entry for this ship, or no bay holding a docked nonzero ship, the ship's own
        // stats come back and the cache is left untouched.
        if (PlainStatsForTest || Carriers.TryGetValue(s.Id, out var bays) is false
            || bays.Any(b => b.Docked && b.Ship != 0) is false)
            return s.Stats;
        // Sorting by ship id keeps the key independent of bay order, and bays whose ship is not in
        // the given dictionary are left out of both the key and the result.
        var docked = bays.Where(b => b.Docked && ships.ContainsKey(b.Ship)).OrderBy(b => b.Ship).ToList();
        var key = string.Join(",", docked.Select(b => $"{b.Ship}:{b.Slot}:{ships[b.Ship].Stats.GetHashCode()}"));
        // A cache hit needs the very same base Stats instance and the same key, so a newly built
        // but equal base stats object still rebuilds.
        if (_flightStats is { } c && ReferenceEquals(c.Base, s.Stats) && c.Key == key)
            return c.Result;
        var result = Core.Gameplay.Carriers.WithDocked(s.Stats, docked.Select(b =>
            new DockedShip((ulong)b.Ship, b.Slot, ships[b.Ship].Stats)).ToList());
        _flightStats = (s.Stats, key, result);
        return result;
    }

    public void Read(ref ByteReader r)
    {
        // Read before any section because drones stamp ReceivedAt with it.
        ServerTime = r.F32();
        Received++;
        while (r.Remaining > 0)
        {
            var tag = r.U8();
            var len = r.U16();
            // Remaining count at which this section's bytes are used up; with 40 left and a length
            // of 12, the body must stop at 28.
            var end = r.Remaining - len;
            switch (tag)
            {
                case TagDrones: ReadDrones(ref r); break;
                case TagRocks: ReadRocks(ref r); break;
                case TagBeams: ReadBeams(ref r); break;
                case TagOwn: ReadOwn(ref r); break;
                case TagShips: ReadShips(ref r); break;
                case TagCarriers:
                    // Each carriers section replaces the whole table, while a snapshot without one
                    // keeps the previous table.
                    Carriers.Clear();
                    for (int n = 0, m = r.U16(); n < m; n++)
                    {
                        var carrier = r.I32();
                        var bays = new ClientBay[r.U8()];
                        for (int b = 0; b < bays.Length; b++)
                            bays[b] = new ClientBay(r.I32(), r.Bool(), r.I32(), r.Bool());
                        Carriers[carrier] = bays;
                    }
                    break;
                case TagOwnCarrier:
                    // Initializer assignments run in written order, which is the wire order;
                    // reordering them misreads every later field.
                    Carrier = new OwnCarrier
                    {
                        CarriedBy = r.I32(),
                        Docked = r.Bool(),
                        NearCarrier = r.I32(),
                        DockBlock = r.Str(),
                    };
                    break;
                case TagObjective:
                    Objective = new ClientObjective
                    {
                        Valid = true,
                        Mode = r.Str(), Description = r.Str(), Kind = r.U8(),
                        Fraction = r.F32(), Current = r.I32(), Target = r.I32(),
                        Complete = r.Bool(), NeedsExtraction = r.Bool(),
                        TargetFaction = r.Str(),
                    };
                    break;
                case TagJammers:
                    Jammers.Clear();
                    for (int n = 0, m = r.U16(); n < m; n++) Jammers.Add(r.I32());
                    break;
            }
            // Unknown tags skip by length so an old client survives a newer server.
            if (r.Remaining < end) throw new ProtocolException($"systems section {tag} overran its length");
            while (r.Remaining > end) r.U8();
        }
        // Fires once per snapshot after every section has been applied, even when there were none.
        Updated?.Invoke();
    }

    /// <summary>Convenience for a raw session message whose tag byte leads the payload.</summary>
    public void ReadMessage(byte[] data)
    {
        // Skips the leading message tag byte; an empty array throws here because a start of 1 is
        // past its end.
        var r = new ByteReader(data.AsSpan(1));
        Read(ref r);
    }

    private void ReadDrones(ref ByteReader r)
    {
        var count = r.U16();
        var seen = new HashSet<int>();
        for (int i = 0; i < count; i++)
        {
            var id = r.I32();
            if (!Drones.TryGetValue(id, out var d)) Drones[id] = d = new ClientDrone { Id = id };
            d.Mothership = r.I32();
            d.Type = r.U8();
            d.Mode = r.U8();
            d.Behaviour = r.U8();
            d.Pos = r.Vec3();
            d.Vel = r.Vec3Packed(1000);
            d.Facing = r.Vec3Packed(1);
            // A byte scaled to 0..1, so 255 gives 1.0 and 128 gives about 0.502.
            d.Hp = r.U8() / 255f;
            d.Endurance = r.U16();
            d.Target = r.I32();
            d.Firing = r.Bool();
            // An end point is on the wire only while firing; otherwise the beam collapses to the
            // drone's position.
            d.BeamEnd = d.Firing ? r.Vec3() : d.Pos;
            d.ReceivedAt = ServerTime;
            seen.Add(id);
        }
        // Absent from the records means destroyed or recalled; remember where they were so
        // the renderer can fade the drone out instead of popping.
        Removed.Clear();
        // ToList copies the missing keys first so removing from Drones does not break the
        // enumeration.
        foreach (var gone in Drones.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            Removed.Add((gone, Drones[gone].Pos));
            Drones.Remove(gone);
        }
    }

    private void ReadRocks(ref ByteReader r)
    {
        // Rock entries are never cleared, so a rock missing from a section keeps its last
        // fraction, and Shattered only ever grows.
        var count = r.U16();
        for (int i = 0; i < count; i++)
        {
            var id = r.I32();
            RockLeft[id] = r.U8() / 255f;
            if (r.Bool()) Shattered.Add(id);
        }
    }

    private void ReadBeams(ref ByteReader r)
    {
        Beams.Clear();
        var count = r.U16();
        for (int i = 0; i < count; i++)
            Beams.Add(new ClientBeam(r.I32(), r.U8(), r.I32(), r.Vec3(), r.Vec3()));
    }

    private void ReadShips(ref ByteReader r)
    {
        ShipConditions.Clear();
        var count = r.U16();
        for (int i = 0; i < count; i++)
        {
            // Constructor arguments are read left to right in wire order, and a repeated ship id
            // keeps the last entry.
            var entry = new ClientShipCondition(r.I32(), r.U8(), r.Bool(), r.Bool());
            ShipConditions[entry.Ship] = entry;
        }
    }

    private void ReadOwn(ref ByteReader r)
    {
        var has = r.Bool();
        // No own-systems block resets Own to default, leaving Valid false.
        if (!has) { Own = default; return; }
        var o = new OwnSystems
        {
            Valid = true,
            DroneCapacity = r.U8(), DronesInBays = r.U8(), DronesOut = r.U8(), Operators = r.U8(),
            CanCommand = r.Bool(), LaunchBlock = r.Str(),
        };
        // Count byte, so at most 255 pairs, each a U8 then a U16.
        o.Loaded = new (int, int)[r.U8()];
        for (int i = 0; i < o.Loaded.Length; i++) o.Loaded[i] = (r.U8(), r.U16());
        o.MineRock = r.I32();
        o.RockName = r.Str();
        o.RockLeft = r.U8() / 255f;
        o.MineStatus = r.Str();
        o.FuelRequired = r.U8(); o.FuelCells = r.U8(); o.HasJumpDrive = r.Bool();
        o.Condition = r.U8(); o.Towing = r.I32(); o.TowForce = r.F32(); o.Towed = r.Bool();
        o.EmergencyJump = r.Bool(); o.EmergencyLeft = r.F32(); o.EmergencyKits = r.U8();
        o.HasJammer = r.Bool(); o.JammerOn = r.Bool(); o.JamPressure = r.F32();
        o.SensorRangeMult = r.F32(); o.LockTimeMult = r.F32();
        o.LockPendingLeft = r.F32();
        o.LockRange = r.F32();
        Own = o;
    }
}
