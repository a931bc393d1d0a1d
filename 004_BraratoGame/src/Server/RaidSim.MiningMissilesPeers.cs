/*
 * Runs the server side of asteroid mining, missile flight and peer joining for a raid. A beam hit
 * on a rock may shatter it into a debris container, and WriteRocks, WriteBeams and WriteOwnMining
 * append rock and beam state to snapshots through _sw. Each missile is a projectile plus a
 * SimMissile flight under the same id: it is launched, stepped and fused each tick, then retired
 * through ForgetMissile, whose queued ends SendMissiles reports once and clears. A new peer waits
 * in _pending until HandleHello validates its token and binds it to a player in _byPeer; OnPacket
 * drops everything else from an unbound peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Gameplay;
using Asteroid = Brarato.Game.Sim.Asteroid;
using Brarato.Core.Ships;
using Brarato.Core.Content;
using Godot;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Server;

/// <summary>Authoritative raid simulation. All world truth lives here; clients render snapshots.</summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    // ---- mining & asteroid combat ------------------------------------------

    /// <summary>One beam hit on a rock. At most 3 m off the surface of the nearest
    /// server-side asteroid counts as the rock that was hit.</summary>
    private void RockHit(Vector3 point, float damage, SimShip? attacker)
    {
        // best starts at 3 m and only a strictly smaller surface distance replaces it, so the
        // nearest qualifying rock wins. For example, d = 2 on one rock and d = 1.5 on another
        // picks the second.
        Brarato.Game.Sim.Asteroid? rock = null;
        var best = 3.0f;
        foreach (var a in _asteroids.Near(point))
        {
            // Abs lets points just inside the surface count too: a rock of radius 50 whose centre
            // is 48.5 m away gives d = 1.5.
            var d = Mathf.Abs(a.Pos.DistanceTo(point) - a.Radius);
            // Rocks with a negative id or Shape 255 are never picked.
            if (a.Id >= 0 && a.Shape != 255 && d < best) { best = d; rock = a; }
        }
        if (rock is not { } hit) return;
        var core = CoreRockFor(hit.Id);
        // A rock that is already shattered takes no more damage, so its loot is never handed out
        // twice.
        if (core.Shattered) return;
        var loot = Mining.ApplyDamage(core, damage);
        // Only the hit that shatters the rock goes on; a hit that only damages it ends here.
        if (!core.Shattered) return;
        ShatteredRocks.Add(hit.Id);
        BroadcastHit(0, -1, 0f, hit.Pos, 4);
        // A container is made only when the shatter yielded loot, and it despawns 600 s after this
        // tick.
        if (loot.Count > 0)
        {
            var c = new SimContainer
                { Id = NewId(), Pos = hit.Pos, Label = "Asteroid debris", Despawn = Time + 600f };
            c.Items.AddRange(loot);
            Containers[c.Id] = c;
        }
        if (attacker is not null)
            NotifyCrew(attacker, $"Asteroid shattered — {loot.Sum(d => d.Count)} units of debris drifting.");
    }

    private void WriteRocks(SimPlayer p)
    {
        // The u16 count goes in first as 0 and is patched once the loop knows how many records it
        // wrote, so the reader sees the count before the records.
        var patch = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        foreach (var (id, core) in CoreRocks)
        {
            // Core rocks whose world rock cannot be resolved are skipped and not counted.
            if (Rock(id) is not { } r) continue;
            if (r.Pos.DistanceSquaredTo(p.ViewPos) > 7000f * 7000f) continue;
            _sw.I32(id);
            // The remaining fraction is scaled to 0..255 and rounded up, so any amount left above
            // zero reads as at least 1. A fraction of 0.5 gives ceil(127.5) = 128, and the clamp
            // keeps out-of-range fractions inside a byte.
            _sw.U8((byte)Mathf.Clamp(Mathf.CeilToInt(RockLeftFraction(core) * 255f), 0, byte.MaxValue));
            _sw.Bool(core.Shattered);
            n++;
        }
        _sw.PatchU16(patch, n);
    }

    private void WriteBeams(SimPlayer p)
    {
        var patch = _sw.Length;
        _sw.U16(0);
        ushort n = 0;
        foreach (var (id, s) in _sys)
        {
            // Only systems that have a rock and whose status is exactly "mining" produce a beam.
            if (s.MineRock == 0 || s.MineStatus != "mining") continue;
            if (!Ships.TryGetValue(id, out var ship)) continue;
            if (Rock(s.MineRock) is not { } r) continue;
            if (ship.Pos.DistanceSquaredTo(p.ViewPos) > 3500f * 3500f) continue;
            // The beam starts at the first weapon whose module is tagged "mining"; without one it
            // starts at the ship's centre.
            var beam = ship.Weapons.FirstOrDefault(w =>
                ship.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.Definition.HasTag("mining"));
            var muzzle = beam is null ? ship.Pos : ship.Xform * beam.LocalMuzzle;
            // The end lies on the line from the rock centre toward the muzzle, at 0.9 of the
            // radius. For a rock of radius 100 at the origin and a muzzle at (0,0,500), the end is
            // (0,0,90).
            var end = r.Pos + (muzzle - r.Pos).Normalized() * r.Radius * 0.9f;
            // Record layout: i32 ship id, u8 0, i32 rock id, muzzle, end.
            _sw.I32(id);
            _sw.U8(0);
            _sw.I32(r.Id);
            _sw.Vec3(muzzle);
            _sw.Vec3(end);
            n++;
        }
        _sw.PatchU16(patch, n);
    }

    /// <summary>The mining ship's own mining status, appended to its snapshot
    /// section: which rock (id + material + left%) and the readout status.
    /// Writer and reader must match: i32 rock, str rock name, u8 left%, str status.</summary>
    private void WriteOwnMining(SimShip s, ShipSys x)
    {
        _sw.I32(x.MineRock);
        // With no rock, every field is still written, as an empty name and 0, so the layout stays
        // fixed.
        var r = x.MineRock != 0 ? CoreRockFor(x.MineRock) : null;
        _sw.Str(r is null ? "" : RockTypeOf(r).Name);
        _sw.U8((byte)(r is null
            ? 0
            : Mathf.Clamp(Mathf.CeilToInt(RockLeftFraction(r) * 255f), 0, 255)));
        _sw.Str(x.MineStatus);
    }
    public MissileFlightState? MissileState(int projectileId) =>
        _missiles.TryGetValue(projectileId, out var m) ? m.F : (MissileFlightState?)null;

    public SimProjectile LaunchMissile(SimShip s, WeaponDefinition def, Vector3 muzzle,
        Vector3 heading, int target)
    {
        // The muzzle offset with its component along the heading removed points sideways from the
        // hull toward the launcher. A muzzle 2 m to the right and 3 m ahead gives an eject
        // direction to the right.
        var lateral = muzzle - s.Pos;
        lateral -= heading * lateral.Dot(heading);
        // 0.04 is a lateral offset of 0.2 m squared. A muzzle closer to the heading axis than that
        // ejects along the ship's local down.
        var ejectDir = lateral.LengthSquared() > 0.04f ? lateral.Normalized() : (s.Basis * Vector3.Down).Normalized();
        var flight = MissileFlight.Launch(def, ShipGeometry.N(s.Vel), ShipGeometry.N(heading),
            ShipGeometry.N(ejectDir), out var vel);
        var p = new SimProjectile
        {
            Id = NewId(), Owner = s.Id, Pos = muzzle, Vel = ShipGeometry.V(vel),
            Damage = def.Damage, Type = def.DamageType,
            Life = MissileFlight.Life(def) + 0.5f, Homing = target, Kind = 1,
            Seeker = def.SeekerQuality, Blast = def.BlastRadius, Pen = def.Penetration,
        };
        // The projectile and its flight share p.Id, which StepMissile's caller, ForgetMissile and
        // SendMissiles use to pair them.
        Projectiles.Add(p);
        _missiles[p.Id] = new SimMissile { F = flight };
        MissilesLaunched++;
        BroadcastFire(s.Id, 1, muzzle, p.Vel, p.Life, p.Id);
        return p;
    }

    /// <summary>Advance one missile by a tick: MissileFlight runs its flight,
    /// guidance pursues a decoy flare or the homing target, and a self-destruct
    /// ends it on the spot. Returns whether the missile is spent.</summary>
    private bool StepMissile(SimProjectile p, SimMissile m)
    {
        var hasTarget = false;
        System.Numerics.Vector3 aimPos = default, aimVel = default;
        // A decoy takes precedence over the homing target. A decoy id whose flare is gone leaves
        // the missile with no target this tick, while Decoy itself stays set.
        if (p.Decoy != 0)
        {
            var f = Flares.Find(g => g.Id == p.Decoy);
            if (f != null) { hasTarget = true; aimPos = ShipGeometry.N(f.Pos); aimVel = ShipGeometry.N(f.Vel); }
        }
        else if (p.Homing != 0)
        {
            // A missing or debris target clears Homing for good; it is not reacquired here.
            if (Ships.TryGetValue(p.Homing, out var t) && !t.IsDebris)
            {
                hasTarget = true;
                // Deceived this guidance frame: the seeker aims at a point wandering
                // ~60 m around the target instead of the target itself.
                var deceived = _gun.TryGetValue(t.Id, out var ogg) && ogg.NoiseUntil > Time;
                // Each axis of the wander offset stays within ±60 m. Adding p.Id to the phase
                // makes missiles on the same target wander differently on two axes.
                var centroid = t.Pos + new Vector3(
                    Mathf.Sin((float)Time * 7f + p.Id), Mathf.Cos((float)Time * 5f + p.Id),
                    Mathf.Sin((float)Time * 3f)) * 60f;
                // Only the aim position is deceived; the aim velocity stays the target's true
                // velocity.
                aimPos = ShipGeometry.N(deceived ? centroid : t.Pos); aimVel = ShipGeometry.N(t.Vel);
            }
            else p.Homing = 0;
        }
        var dt = Dt;
        var vel = ShipGeometry.N(p.Vel);
        // Only the velocity is passed by ref and written back, so position is not moved here. The
        // event flags are tested one by one, and a single tick can raise several of them.
        var ev = MissileFlight.Step(ref m.F, ShipGeometry.N(p.Pos), ref vel, hasTarget, aimPos, aimVel, dt);
        p.Vel = ShipGeometry.V(vel);
        if ((ev & MissileEvents.Ignited) != 0) MissilesIgnited++;
        if ((ev & MissileEvents.LostTrack) != 0)
        {
            p.Homing = 0; p.Decoy = 0;   // dumb-fire from here on
            MissilesLostTrack++;
        }
        if ((ev & MissileEvents.SelfDestruct) != 0)
        {
            // EndHow is read later by ForgetMissile to report how the flight ended.
            m.EndHow = 1; MissilesSelfDestructed++;
            BroadcastHit(p.Id, -1, 0f, p.Pos, 4);
            return true;
        }
        return false;
    }

    /// <summary>Proximity fuse: once a homing missile starts opening from its
    /// target (the nearest approach has passed) while within twice its blast
    /// radius of the hull, and a ray to the target hits it within 1.6× the blast
    /// radius, it detonates at that point with damage falling off by up to 40 %
    /// over that distance.</summary>
    private bool ProximityFuse(SimProjectile p, SimMissile m)
    {
        // Without a live homing target and a blast radius, the fuse reading is reset. The next
        // tick with a target then starts from float.MaxValue and cannot count as opening.
        if (p.Homing == 0 || p.Blast <= 0f || !Ships.TryGetValue(p.Homing, out var t))
        {
            m.FuseRange = float.MaxValue;
            return false;
        }
        var d = p.Pos.DistanceTo(t.Pos);
        // Fuse on the first opening reading: the nearest approach has just passed.
        var opening = d > m.FuseRange;
        m.FuseRange = d;
        if (!opening || d > t.Radius + p.Blast * 2f) return false;
        var predictMax = p.Blast * 1.6f;
        // The ray runs from the missile to the target's centre with the owner passed in, and it
        // must hit this target first.
        if (Raycast(p.Pos, t.Pos, p.Owner, out var hitShip, out _, out var ip, out _)
            && ReferenceEquals(hitShip, t) && p.Pos.DistanceTo(ip) <= predictMax)
        {
            // With blast 20, predictMax is 32. An impact 16 m away gives frac 0.5 and 80 % damage;
            // at 32 m it falls to 60 %.
            var frac = p.Pos.DistanceTo(ip) / predictMax;
            Explode(ip, p.Damage * (1f - 0.4f * frac), p.Blast,
                Ships.GetValueOrDefault(p.Owner));
            MissileProximityHits++;
            return true;
        }
        return false;
    }

    /// <summary>Close the flight and queue its end for the missile message.</summary>
    private void ForgetMissile(SimProjectile p)
    {
        // How is 0 when no flight exists or it did not self-destruct.
        var how = _missiles.TryGetValue(p.Id, out var m) ? m.EndHow : (byte)0;
        _missiles.Remove(p.Id);
        // At most 512 ends queue between SendMissiles calls; later ones are not reported.
        if (_missileEnds.Count < 512) _missileEnds.Add((p.Id, p.Pos, how));
    }

    /// <summary>Missile flights go out as their own message, apart from the piloting
    /// snapshot: the 48 nearest missiles within 3500 m, each with a [phase|hasTarget]
    /// byte, followed by the flights that ended nearby.</summary>
    private void SendMissiles()
    {
        // Nothing is sent when there are no missile projectiles and no queued ends.
        var any = _missileEnds.Count > 0;
        foreach (var p in Projectiles) any |= p.Kind == 1;
        if (!any) return;
        var maxD = 3500f * 3500f;
        foreach (var pl in Players.Values)
        {
            if (!pl.Connected || pl.Peer is null) continue;
            _missileSend.Clear();
            foreach (var p in Projectiles)
                if (p.Kind == 1 && p.Pos.DistanceSquaredTo(pl.ViewPos) < maxD) _missileSend.Add(p);
            var ends = 0;
            // In-range ends are counted up front so a player with neither missiles nor ends nearby
            // gets no message.
            foreach (var e in _missileEnds) if (e.Pos.DistanceSquaredTo(pl.ViewPos) < maxD) ends++;
            if (_missileSend.Count == 0 && ends == 0) continue;
            // Sorting happens only above 48 missiles, and it keeps the 48 nearest to this player.
            if (_missileSend.Count > 48)
            {
                _missileSend.Sort((a, b) =>
                    a.Pos.DistanceSquaredTo(pl.ViewPos).CompareTo(b.Pos.DistanceSquaredTo(pl.ViewPos)));
                _missileSend.RemoveRange(48, _missileSend.Count - 48);
            }
            _w.Reset();
            _w.U8((byte)Msg.Missiles);
            _w.U16((ushort)_missileSend.Count);
            foreach (var p in _missileSend)
            {
                var has = _missiles.TryGetValue(p.Id, out var m);
                _w.I32(p.Id);
                _w.Vec3(p.Pos);
                _w.Vec3(p.Vel);
                // Without a flight, the heading comes from velocity when speed exceeds 1 m/s,
                // otherwise Forward.
                var hdg = has ? ShipGeometry.V(m.F.Heading)
                    : (p.Vel.LengthSquared() > 1f ? p.Vel.Normalized() : Vector3.Forward);
                _w.Vec3Packed(hdg, 1f);
                var ph = has ? (byte)m.F.Phase : (byte)2;
                // The phase sits in the low bits (2 when no flight exists) and bit 128 flags a
                // target, so phase values must stay below 128.
                _w.U8((byte)(ph | ((p.Homing != 0 || p.Decoy != 0) ? 128 : 0)));
            }
            // The count byte is capped at 255 and the loop below stops at 255 entries, so the
            // count matches what is written.
            _w.U8((byte)Math.Min(ends, 255));
            var n = 0;
            foreach (var e in _missileEnds)
            {
                if (n == 255) break;
                if (e.Pos.DistanceSquaredTo(pl.ViewPos) >= maxD) continue;
                _w.I32(e.Id); _w.Vec3(e.Pos); _w.U8(e.How);
                n++;
            }
            Transport?.Send(pl.Peer, 1, _w.ToArray());
        }
        // Ends are cleared after all players are served, so each end goes out once; a player out
        // of range at that moment never receives it.
        _missileEnds.Clear();
    }

    /// <summary>Connections refused through Reject: failed joins and kicks.</summary>
    public int RejectedJoins { get; private set; }

    // --- connection / handshake -------------------------------------------------

    public void OnPeerConnected(ENetPacketPeer peer)
    {
        // Records the connect time so CheckPendingPeers can drop peers that never send Hello.
        _pending[peer] = (float)Time;
    }

    public void OnPeerDisconnected(ENetPacketPeer peer)
    {
        _pending.Remove(peer);
        // The player entry stays in Players with its SeatSlot kept, which lets HandleHello's
        // reconnect path reseat them.
        if (_byPeer.Remove(peer, out var p))
        {
            p.Connected = false;
            p.Peer = null;
            p.DisconnectedAt = Time;
            if (Ships.TryGetValue(p.ShipEntity, out var s))
            {
                // Pilot and gunner roles are freed only if this player held them.
                if (s.Pilot == p.PlayerId) s.Pilot = null;
                if (s.Gunner == p.PlayerId) s.Gunner = null;
            }
            Log.Info("raid", $"player {p.Name} disconnected at {Time:0}s");
            BroadcastNotice(p.Name + " lost connection.");
        }
    }

    private void CheckPendingPeers()
    {
        // The pending map is copied because entries are removed while iterating. A peer silent for
        // over 5 s is disconnected.
        foreach (var (peer, t0) in _pending.ToList())
            if (Time - t0 > 5.0) { _pending.Remove(peer); peer.PeerDisconnectLater(0); }
    }

    public void OnPacket(ENetPacketPeer peer, byte[] data, int channel)
    {
        if (data.Length == 0) return;
        try
        {
            // The first byte is the message type; the reader covers only the bytes after it.
            var r = new ByteReader(data.AsSpan(1));
            var msg = (Msg)data[0];
            if (!_byPeer.TryGetValue(peer, out var p))
            {
                // Unbound peers may only send Hello, and only while pending; every other packet is
                // dropped without a reply.
                if (msg == Msg.Hello && _pending.ContainsKey(peer))
                    HandleHello(peer, ref r);
                return;
            }
            // A player with an Outcome is ignored, except a killed player asking to return to
            // a ship, who is moved to spectating.
            if (p.Outcome is not null)
            {
                // Short-circuit evaluation means the action byte is read only for Action messages.
                if (p.Outcome == PlayerOutcome.Killed && msg == Msg.Action
                    && (ActionKind)r.U8() == ActionKind.ReturnToShip)
                    Spectate(p, r.I32());
                return;
            }
            // The counters reset once at least 1 s has passed since the window opened. PilotInput
            // and CrewInput share the 150 limit, Action has its own 20, and gunner messages are
            // not counted.
            if (Time - p.RateWindow >= 1.0) { p.RateWindow = Time; p.InputsInWindow = p.ActionsInWindow = 0; }
            switch (msg)
            {
                case Msg.PilotInput:
                    if (++p.InputsInWindow > 150) { Violation(p, "input rate"); return; }
                    HandlePilotInput(p, ref r);
                    break;
                case Msg.CrewInput:
                    if (++p.InputsInWindow > 150) { Violation(p, "crew rate"); return; }
                    HandleCrewInput(p, CrewCmd.Read(ref r));
                    break;
                case Msg.GunnerInput:
                    HandleGunner(p, r.Vec3Packed(), r.Bool());
                    break;
                case Msg.GunControl:
                    HandleGunControl(p, ref r);
                    break;
                case Msg.Action:
                    if (++p.ActionsInWindow > 20) { Violation(p, "action rate"); return; }
                    // C# evaluates arguments left to right, so the fields are read in wire order:
                    // u8, i32, i32, vec3.
                    HandleAction(p, (ActionKind)r.U8(), r.I32(), r.I32(), r.Vec3());
                    break;
            }
        }
        catch (ProtocolException ex)
        {
            // A bound player is charged a violation; an unbound peer is simply dropped.
            if (_byPeer.TryGetValue(peer, out var p)) Violation(p, ex.Message);
            else peer.PeerDisconnectLater(0);
        }
    }

    private void Violation(SimPlayer p, string what)
    {
        p.Violations++;
        // Only the 1st and 100th violations are logged. The kick comes on the 601st, and only
        // while a peer is attached.
        if (p.Violations == 1 || p.Violations == 100) Log.Warn("raid", $"{p.Name}: protocol violation ({what}), total {p.Violations}");
        if (p.Violations > 600 && p.Peer is { } pr)
        {
            Log.Warn("raid", $"kicking {p.Name} for violations");
            Reject(pr, "kicked: protocol violations");
        }
    }

    private void Reject(ENetPacketPeer peer, string reason)
    {
        // Every reject counts, including kicks of joined players.
        RejectedJoins++;
        _w.Reset();
        _w.U8((byte)Msg.JoinReject);
        _w.Str(reason);
        Transport?.Send(peer, 0, _w.ToArray(), 1);
        // The flush comes before PeerDisconnectLater so the reject message is sent before the
        // disconnect.
        Transport?.Flush();
        peer.PeerDisconnectLater(0);
        Log.Info("raid", "join rejected: " + reason);
    }

    private void HandleHello(ENetPacketPeer peer, ref ByteReader r)
    {
        // Removing the peer from pending first means a second Hello from a rejected peer is
        // dropped by OnPacket.
        _pending.Remove(peer);
        var proto = r.U16();
        var token = r.Str();
        // The client's protocol version must equal 19 exactly.
        if (proto != 19) { Reject(peer, $"protocol mismatch (server 19, client {proto})"); return; }
        var now = DateTimeOffset.UtcNow;
        var err = JoinToken.Validate(token, _secret, now, Manifest.RaidId, _nonces, out var claims);
        // Reconnect path: a token that was already used still lets the player back
        // in, so long as they joined before, are disconnected and still in the raid.
        if (err == JoinTokenError.AlreadyUsed
            && JoinToken.TryRead(token, _secret, now, out var reclaims) == JoinTokenError.None
            && reclaims is not null
            && Players.TryGetValue(reclaims.PlayerId, out var existing)
            && existing.Joined && !existing.Connected && existing.Outcome is null)
        {
            err = JoinTokenError.None;
            claims = reclaims;
        }
        if (err != JoinTokenError.None || claims is null) { Reject(peer, "invalid join token: " + err); return; }
        if (!Players.TryGetValue(claims.PlayerId, out var p)) { Reject(peer, "player is not part of this raid"); return; }
        if (p.Outcome is not null) { Reject(peer, "you already left this raid (" + p.Outcome + ")"); return; }
        // A newer connection replaces the old one: the old peer is unbound and disconnected.
        if (p.Connected && p.Peer is { } old) { _byPeer.Remove(old); old.PeerDisconnectLater(0); }
        // Joined is set only here, so firstJoin separates placing a new player from reseating a
        // returning one.
        var firstJoin = !p.Joined;
        p.Peer = peer;
        p.Connected = true;
        p.Joined = true;
        _byPeer[peer] = p;
        // The per-player ship and container maps start empty for the new connection.
        _knownShips[p.PlayerId] = new(); _knownContainers[p.PlayerId] = new();

        if (firstJoin)
        {
            PlaceAtStation(p);
            // ArrivalUntil is set 1 s ahead for the ship on a first join.
            if (Ships.TryGetValue(p.ShipEntity, out var hs)) hs.ArrivalUntil = Time + 1f;
        }
        else if (Ships.TryGetValue(p.ShipEntity, out var s) && p.SeatSlot >= 0)
        {
            SitDown(p, s, p.SeatSlot);
        }
        SendWelcome(p);
        Log.Info("raid", $"player {p.Name} {(firstJoin ? "joined" : "reconnected")} (ship entity {p.ShipEntity}, station {p.SeatStation})");
        BroadcastNotice(p.Name + " " + (firstJoin ? "joined" : "reconnected") + ".");
    }

    private void PlaceAtStation(SimPlayer p)
    {
        SimShip? ship = p.AssignedShip is { } a ? ShipByShipId(a) : null;
        // Without an assigned ship, the player falls back to the first ship with a non-empty
        // ShipId that is not debris. With no ship at all, they spawn on EVA at the first player
        // spawn.
        ship ??= Ships.Values.FirstOrDefault(x => x.ShipId != Guid.Empty && !x.IsDebris);
        if (ship is null)
        {
            p.ShipEntity = 0;
            p.EvaPos = World.PlayerSpawns[0];
            return;
        }
        p.ShipEntity = ship.Id;
        // The assigned station is tried first, then any free seat except the pilot's. The nullable
        // cast makes an empty result null so ?? can fall through.
        var seat = ship.Interior.Seats.Where(s => s.Station == p.AssignedStation && !SeatTaken(ship, s.Slot))
                       .Select(s => (InteriorSeat?)s).FirstOrDefault()
                   ?? ship.Interior.Seats.Where(s => !SeatTaken(ship, s.Slot) && s.Station != CrewStation.Pilot)
                       .Select(s => (InteriorSeat?)s).FirstOrDefault();
        if (seat is { } st)
        {
            SitDown(p, ship, st.Slot);
        }
        else
            p.Crew = new CrewState { LocalPos = ship.Interior.SpawnPoint() ?? Vector3.Zero, Grounded = true };
    }

    private bool SeatTaken(SimShip s, int slot) =>
        Players.Values.Any(o => o.ShipEntity == s.Id && o.SeatSlot == slot && o.Outcome is null);

    private void SitDown(SimPlayer p, SimShip s, int slot)
    {
        // First throws InvalidOperationException when the slot does not exist, so callers pass
        // slots taken from this ship's seats.
        var seat = s.Interior.Seats.First(x => x.Slot == slot);
        p.SeatSlot = slot;
        p.SeatStation = seat.Station;
        // The crew is placed 0.02 m above the seat position.
        p.Crew = new CrewState { LocalPos = seat.LocalPos + new Vector3(0f, 0.02f, 0f), Grounded = true, Yaw = 0f };
        if (seat.Station == CrewStation.Pilot)
        {
            s.Pilot = p.PlayerId;
            // The queued inputs, priming and debt are reset so the new pilot's command stream
            // starts fresh.
            s.Inputs.Clear(); s.InputPrimed = false; s.InputDebt = 0;
        }
        else if (seat.Station == CrewStation.Gunner)
        {
            s.Gunner = p.PlayerId;
        }
    }

    /// <summary>Leave the current seat, with the event logged. A removal the player
    /// did not ask for is reported to them; a requested one stays quiet.</summary>
    public void LeaveSeat(SimPlayer p, SimShip s, string reason = "request")
    {
        if (p.SeatSlot >= 0)
        {
            Log.Info("seat", $"{p.Name} left {p.SeatStation} seat on {s.Name}: {reason}");
            if (reason != "request") Notice(p, $"You left the {p.SeatStation} seat: {reason}.");
        }
        // Roles are cleared only if this player holds them. Input and GunnerFire are reset so the
        // ship stops acting on the old occupant's last command.
        if (s.Pilot == p.PlayerId) { s.Pilot = null; s.Input = default; }
        if (s.Gunner == p.PlayerId) { s.Gunner = null; s.GunnerFire = false; }
        p.SeatSlot = -1;
        p.SeatStation = CrewStation.None;
    }

    private void HandlePilotInput(SimPlayer p, ref ByteReader r)
    {
        // At most 8 commands are read per packet. A sender who is not the pilot returns before any
        // are read.
        var n = Math.Min(r.U8(), (byte)8);
        if (!Ships.TryGetValue(p.ShipEntity, out var s) || s.Pilot != p.PlayerId) return;
        var cmds = new PilotCmd[n];
        for (var i = 0; i < n; i++) cmds[i] = PilotCmd.Read(ref r);
        foreach (var cmd in cmds)
        {
            // Sequence numbers at or below the last one are duplicates and are skipped. A jump
            // from 10 to 13 adds 2 to InputGaps, unless no input has been seen yet.
            if (cmd.Seq <= p.LastInputSeq) continue;
            if (p.LastInputSeq > 0 && cmd.Seq > p.LastInputSeq + 1)
                InputGaps += (int)(cmd.Seq - p.LastInputSeq) - 1;
            p.LastInputSeq = cmd.Seq;
            // The queue holds at most 16 commands. Extra ones are dropped but still advance
            // LastInputSeq.
            if (s.Inputs.Count < 16) s.Inputs.Enqueue(cmd);
        }
    }

    private void HandleGunner(SimPlayer p, Vector3 aim, bool fire)
    {
        if (!Ships.TryGetValue(p.ShipEntity, out var s) || s.Gunner != p.PlayerId) return;
        // An aim vector with squared length 0.5 or less is ignored, and so is the fire flag sent
        // with it.
        if (aim.LengthSquared() > 0.5f) { s.GunnerAim = aim.Normalized(); s.GunnerFire = fire; }
    }
}
