/*
 * Runs an end-to-end interior damage scenario twice: once with a content blueprint and once with
 * that blueprint's modules reversed and renumbered, each run on its own port. Each run binds a
 * ServerTransport, builds a RaidSim on it and connects a RaidClient over loopback. It then walks
 * the engineer to the reactor room, damages the reactor until a fire starts, vents the room,
 * repairs the reactor from cargo, and compares server and client room and component state. Pump is
 * the shared clock for all of this: it awaits frames, steps the sim at a fixed 60 Hz and polls the
 * client with the real elapsed time. Each run resets the _sim and _p fields, so RunOnce must
 * finish before the next one starts.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Raid.Interior;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Vector3 = Godot.Vector3;

namespace Brarato.Game.Tests.InteriorDamage;

/// <summary>End-to-end: real socket client into the raid server</summary>
public sealed class InteriorDamageTest(TestRunner t)
{
    /// <summary>
    /// Fixed ids, so the player and ship can be looked up in the sim after the manifest is built.
    /// </summary>
    static readonly Guid P1 = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000d1"), Ship = Guid.Parse("bbbbbbbb-0000-0000-0000-0000000000d1");
    /// <summary>
    /// Prefix for every reported check name; Run switches it for the second run.
    /// </summary>
    string _p = "interior_damage";
    RaidSim _sim = null!;

    /// <summary>
    /// Runs until `seconds` of wall-clock time have passed or `until` returns true; `until` is
    /// checked before each frame. perTick runs before every sim step, so callers' per-tick counters
    /// advance by 1/60 s per step.
    /// </summary>
    async Task Pump(float seconds, RaidClient c, Func<bool>? until = null, Action? perTick = null)
    {
        double acc = 0, elapsed = 0;
        ulong last = Godot.Time.GetTicksUsec();
        while (elapsed < seconds && !(until?.Invoke() ?? false))
        {
            await t.Frame();
            ulong now = Godot.Time.GetTicksUsec();
            // Converts microseconds to seconds.
            double d = (now - last) / 1e6;
            last = now;
            elapsed += d;
            // Caps each frame's contribution to the accumulator at 0.1 s, while elapsed stays
            // uncapped so the timeout still follows real time. For example, a 0.25 s frame adds
            // 0.25 to elapsed but only 0.1 to acc, which gives six sim steps.
            acc += Math.Min(d, 0.1);
            while (acc >= 1 / 60f)
            {
                acc -= 1 / 60f;
                perTick?.Invoke();
                _sim.Step();
            }
            // The client is polled once per frame with the raw delta, after that frame's sim
            // steps.
            c.Poll(d);
        }
    }

    public async Task Run()
    {
        int port = Args.GetInt("--port", 8010);
        var bp = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        await RunOnce(bp, port);

        // the same ship again with its layout indices shuffled
        _p = "interior_damage.reordered";
        // Uses the next port, so the second server binds a different port from the first.
        await RunOnce(Reordered(bp), port + 1);
    }

    /// <summary>Same parts, layout slot indices reversed</summary>
    public static Blueprint Reordered(Blueprint bp)
    {
        var copy = bp.Clone();
        // Reverses the module order and renumbers Slot from 0, so the formerly last module gets
        // slot 0. The with-expression builds modified copies of the module entries.
        copy.Modules = copy.Modules.AsEnumerable().Reverse().Select((m, i) => m with { Slot = i }).ToList();
        return copy;
    }

    async Task RunOnce(Blueprint bp, int port)
    {
        var server = new ServerTransport();
        // On a bind failure the check is reported and the run returns before the try block, so
        // there is nothing to close.
        if (server.Start(port, 4) != Godot.Error.Ok) { t.Report(_p + ".bind", false, $"cannot bind {port}"); return; }
        var client = new RaidClient();
        try
        {
        // ---- jump in on the ship and get its interior system up
        var matchId = Guid.NewGuid();
        // One player and one ship, carrying two repair kits and four steel plates, with the player
        // on RaidEngineering. The raid is the first key in sorted order.
        var manifest = new RaidManifest(matchId, GameData.Content.Raids.Keys.Order().First(),
            4242, "local", [new ManifestPlayer(P1, "Engineer")],
            [new ManifestShip(Ship, P1, "Bastion", bp, [],
                [new ItemStack("repair_kit", 2), new ItemStack("steel_plate", 4)], [],
                [new CrewAssignment(P1, CrewStation.RaidEngineering)])],
            DateTimeOffset.UtcNow, 25, 0.10f, null);
        _sim = new RaidSim(manifest, System.Text.Encoding.UTF8.GetBytes("test-raid-ticket-secret"), server);
        // Moves every NPC ship far from the origin, spaced by 300 per id, and invalidates its
        // cached transform so the new position is used.
        foreach (var ns in _sim.Ships.Values.Where(s => s.IsNpc))
        {
            ns.State.Position = ShipGeometry.N(new Vector3(80000, 0, 80000) + Vector3.One * ns.Id * 300);
            ns.InvalidateXform();
        }
        var s = _sim.ShipByShipId(Ship)!;
        var p = _sim.Players[P1];
        client.Connect("127.0.0.1", port, TestFixture.Token(P1, matchId, 600));
        // Waits up to 3 s for the welcome and a seat assignment.
        await Pump(3, client, () => client.Welcomed && client.MySeat >= 0);

        var dc = _sim.InteriorDc(s);
        // The reactor is the component service point whose module has the highest PowerGen; First
        // throws if the layout has no component points.
        var reactorPt = dc.Dc.Layout.Points.Where(q => q.Kind == ServiceKind.Component).OrderByDescending(q => s.Runtime.Grid.Modules[q.Slot].Definition.PowerGen).First();
        int reactor = reactorPt.Slot, room = reactorPt.RoomSlot;
        // Requires the reactor to generate power and to be its own room slot, the layout to have
        // engineering points, and at least 20 service points overall.
        t.Report(_p + ".layout", s.Runtime.Grid.Modules[reactor].Definition.PowerGen > 0 && room == reactor
            && dc.Dc.Layout.EngineeringPoints.Any() && dc.Dc.Layout.Points.Count >= 20,
            $"bastion: {dc.Dc.Layout.Points.Count} service points ({string.Join(", ", dc.Dc.Layout.Points.GroupBy(q => q.Kind).Select(g => $"{g.Count()} {g.Key}"))}), {dc.Dc.Layout.Rooms.Count} rooms, reactor room slot {room}");

        // ---- drive over LAN like a client would: walk to the reactor room, start the fire
        client.SendAction(ActionKind.SetRepairRole, 0, 0);
        // After the role change, waits until both the client and the server report no seat (a
        // negative slot).
        await Pump(1.5f, client, () => client.MySeat < 0 && p.SeatSlot < 0);
        // Seeds the client crew with the server's position, so the walker plans from where the
        // server has the crew.
        client.MyCrew.LocalPos = p.Crew.LocalPos;

        // walk to a cell just outside the room on its outer side
        var facing = Directions.ToInt3(reactorPt.Facing);
        // o is the negated facing direction; outside lies 2.2 along it from the panel, and atPanel
        // lies 0.25 along it.
        Vector3 o = -ShipGeometry.V(facing.ToVector3());
        float cell = 2.5f;
        float roomMinY = MathF.Floor(p.Crew.LocalPos.Y / cell) * cell;
        float panelDeck = MathF.Floor(reactorPt.Position.Y / cell) * cell;
        // Keeps the crew's height above its deck floor but moves it onto the panel's deck. Example
        // with 2.5 cells: crew Y 3.1 gives floor 2.5 and offset 0.6; panel Y 5.4 gives deck 5.0,
        // so panelY is 5.6.
        float panelY = panelDeck + (p.Crew.LocalPos.Y - roomMinY);
        var outside = new Vector3(reactorPt.Position.X, panelY, reactorPt.Position.Z) + o * 2.2f;
        var atPanel = new Vector3(reactorPt.Position.X, panelY, reactorPt.Position.Z) + o * 0.25f;

        var walker = new InteriorWalker(s.Interior);
        bool toRoom = walker.Plan(client.MyCrew.LocalPos, outside);
        await Pump(15, client, () => walker.Done && p.Crew.LocalPos.DistanceTo(outside) < 0.3f, () =>
        {
            // Each sim tick advances the walker by 1/25 s and sends the crew position; completion
            // needs the server-side position within 0.3 m.
            if (!walker.Done) { client.MyCrew.LocalPos = walker.Step(client.MyCrew.LocalPos, 1 / 25f); client.SendCrew(); }
        });
        await Pump(0.3f, client);
        t.Report(_p + ".walk_to_room", toRoom && p.Crew.LocalPos.DistanceTo(outside) < 0.3f,
            $"server crew at {p.Crew.LocalPos} (target {outside}, {p.Crew.LocalPos.DistanceTo(outside):0.00} m)");

        // cook the reactor (never destroy it) and let the fire spread into the room
        var rm = s.Runtime.Modules[reactor];
        float hp0 = rm.Hp;
        int i = 0;
        // Applies 60 thermal damage per hit until HP is at or below 45% of max, capped at 200
        // hits, with i counting the hits. The hit point is converted to world space through the
        // ship's Xform.
        while (rm.Hp / rm.MaxHp > 0.45f && i++ < 200)
            _sim.ApplyHit(s, reactor, 60f, DamageType.Thermal, null, s.Xform * ShipGeometry.V(reactorPt.Position));
        float hpAfter = rm.Hp;
        // Waits until the fire exceeds 0.3 on both server and client.
        await Pump(4, client, () => dc.Dc.Rooms[room].Fire > 0.3f && client.InteriorDc.Room(room).Fire > 0.3f);
        float hpBefore = rm.Hp;
        float burn0 = dc.BurnBySlot.GetValueOrDefault(reactor);
        await Pump(2, client);
        // Burn is the growth of BurnBySlot over 2 s, tracked apart from HP because auto repair is
        // changing HP at the same time.
        float burn = dc.BurnBySlot.GetValueOrDefault(reactor) - burn0;
        var sr = dc.Dc.Rooms[room];
        var cr = client.InteriorDc.Room(room);
        // Also requires the room to be flagged Vacuum or NoOxygen.
        t.Report(_p + ".fire", sr.Fire > 0 && (cr.Flags & RoomFlags.OnFire) != 0 && burn > 0.5f && (sr.Flags & (RoomFlags.Vacuum | RoomFlags.NoOxygen)) != 0,
            $"reactor {hp0:0} → {hpAfter:0} HP after {i} hits; room {sr.Flags} fire {sr.Fire:0.00} O2 {sr.O2:0.00}; fire burnt {burn:0.0} HP in 2 s (net {hpBefore:0.0} → {rm.Hp:0.0} with auto repair); client {cr.Flags} fire {cr.Fire:0.00}");

        // ---- extinguish: vent the room until the fire stays out
        double send = 0;
        float tExt = 0, outFor = 0; int reignites = 0; bool wasOut = false;
        // Each tick counts time, tracks how long the fire has stayed out, and counts an
        // out-to-burning change as a re-ignition. While the room burns, Interior action 1 is
        // resent every 0.2 s. The pump ends after 0.6 s of continuous out.
        await Pump(25, client, () => outFor >= 0.6f, () =>
        {
            tExt += 1 / 60f;
            bool isOut = dc.Dc.Rooms[room].Fire <= 0;
            outFor = isOut ? outFor + 1 / 60f : 0;
            reignites += (wasOut && !isOut) ? 1 : 0;
            wasOut = isOut;
            if (!isOut) { send -= 1 / 60f; if (send <= 0) { send = 0.2; client.SendAction(ActionKind.Interior, 1, room); } }
        });
        await Pump(0.2f, client);
        t.Report(_p + ".extinguish", dc.Dc.Rooms[room].Fire <= 0 && (client.InteriorDc.Room(room).Flags & RoomFlags.OnFire) == 0,
            $"fire out after {tExt:0.0} s ({reignites} re-ignitions) (server {dc.Dc.Rooms[room].Fire:0.00}, client flags {client.InteriorDc.Room(room).Flags}), smoke {dc.Dc.Rooms[room].Smoke:0.00}");

        // ---- repair the reactor from LAN: consumables are used, the component comes back online
        walker.Plan(client.MyCrew.LocalPos, atPanel);
        await Pump(8, client, () => walker.Done && p.Crew.LocalPos.DistanceTo(atPanel) < 0.3f, () =>
        {
            if (!walker.Done) { client.MyCrew.LocalPos = walker.Step(client.MyCrew.LocalPos, 1 / 25f); client.SendCrew(); }
        });
        float hpDamaged = rm.Hp;
        int kits0 = s.Cargo.GetValueOrDefault("repair_kit"), plates0 = s.Cargo.GetValueOrDefault("steel_plate");
        send = 0; float tRep = 0;
        // Resends Interior action 2 on the reactor every 0.2 s until HP reaches 74% of max and the
        // component flags are clear.
        await Pump(14, client, () => rm.Hp >= rm.MaxHp * 0.74f && dc.Dc.Components[reactor].Flags == 0, () => { tRep += 1 / 60f; send -= 1 / 60f; if (send <= 0) { send = 0.2; client.SendAction(ActionKind.Interior, 2, reactor); } });
        await Pump(1, client);
        var monthRoom = dc.Dc.Rooms[room];
        int usedKits = kits0 - s.Cargo.GetValueOrDefault("repair_kit"), usedPlates = plates0 - s.Cargo.GetValueOrDefault("steel_plate");
        // Example: 1 kit and 3 plates used gives 1 + 3/2 = 2 cycles, since integer division drops
        // the odd plate.
        int cycles = usedKits + usedPlates / 2; // two plates count as one cycle
        // Requires an HP gain of over a quarter of max, clear component flags, none of the four
        // hazard flags on the room, and at least two cycles.
        t.Report(_p + ".repair", rm.Hp > hpDamaged + rm.MaxHp * 0.25f && dc.Dc.Components[reactor].Flags == 0 && (monthRoom.Flags & (RoomFlags.OnFire | RoomFlags.Debris | RoomFlags.Vacuum | RoomFlags.NoOxygen)) == 0 && cycles >= 2,
            $"reactor {hpDamaged:0} → {rm.Hp:0} / {rm.MaxHp:0} HP in {tRep:0.0} s, {cycles} cycles of materials used (kits {kits0}→{s.Cargo.GetValueOrDefault("repair_kit")}, plates {plates0}→{s.Cargo.GetValueOrDefault("steel_plate")}); room flags {monthRoom.Flags}");

        // ---- server and client state MATCH
        int mismatch = 0; var why = new List<string>();
        foreach (var (slot, r) in dc.Dc.Rooms)
        {
            // Compares the server's packed room fields against Q of the client's values.
            var (f, fi, sm, o2) = DamageControl.Pack(r);
            var cr2 = client.InteriorDc.Room(slot);
            if (cr2.Flags != (RoomFlags)f || DamageControl.Q(cr2.Fire) != fi || DamageControl.Q(cr2.Smoke) != sm || DamageControl.Q(cr2.O2) != o2)
            { mismatch++; why.Add($"room {slot}: server {(RoomFlags)f}/{fi}/{sm}/{o2} client {cr2.Flags}/{DamageControl.Q(cr2.Fire)}/{DamageControl.Q(cr2.Smoke)}/{DamageControl.Q(cr2.O2)}"); }
        }
        foreach (var (slot, c) in dc.Dc.Components)
        {
            // Component HP is compared as a fraction of max; a slot missing from the runtime
            // modules counts as 0.
            float hp = s.Runtime.Modules.TryGetValue(slot, out var ms) ? ms.Hp / ms.MaxHp : 0;
            if (!client.InteriorDc.Components.TryGetValue(slot, out var cc) || cc.Item1 != c.Flags || DamageControl.Q(cc.Item2) != DamageControl.Q(hp))
            { mismatch++; why.Add($"component {slot}"); }
        }
        // Also requires more than three interior messages to have reached the client.
        t.Report(_p + ".server_client_match", mismatch == 0 && client.InteriorDc.Messages > 3,
            $"{dc.Dc.Rooms.Count} rooms + {dc.Dc.Components.Count} components equal ({client.InteriorDc.Messages} Msg.Interior, {client.InteriorDc.FullMessages} full, {_sim.InteriorBytesSent} bytes){(why.Count > 0 ? "; " + string.Join("; ", why.Take(4)) : "")}");
        }
        finally
        {
            // Closes the client first and pumps 0.2 s, so the sim and client keep running while
            // the disconnect goes through before the server closes.
            client.Close();
            await Pump(0.2f, client);
            server.Close();
        }
    }
}
