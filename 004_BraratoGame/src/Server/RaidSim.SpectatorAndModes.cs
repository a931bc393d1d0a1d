using Godot;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Brarato.Core.Contracts;
using Brarato.Core.Content;
using Brarato.Core.Gameplay;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using PoiKindE = Brarato.Game.Sim.PoiKind;
using Cargo = System.Collections.Generic.Dictionary<string, int>;
using static Brarato.Game.Common.Net.Snapshot;
using G = Brarato.Game.Common.GameData;

namespace Brarato.Game.Server;

public sealed partial class RaidSim : IServerTransportHandler
{
    /// <summary>Check a crew move against the interior and count it as accepted or rejected.</summary>
    public bool ValidateCrewMove(InteriorGrid g, Vector3 from, Vector3 to, float maxMove)
    {
        bool ok = CrewMoveValid(g, from, to, maxMove);
        if (ok)
            CrewMovesAccepted++;
        else
            CrewMovesRejected++;
        return ok;
    }

    /// <summary>A crew move is valid if it is no longer than <paramref name="maxMove"/> and, unless it stays
    /// on one climb segment, walks through connected walkable cells to a free spot at floor height.</summary>
    public static bool CrewMoveValid(InteriorGrid g, Vector3 from, Vector3 to, float maxMove)
    {
        bool ok = to.DistanceTo(from) <= maxMove;
        // A move along one climb segment skips the walk and height checks, but the distance limit
        // still applies to it.
        if (ok && !CrewMotor.OnSameClimbSegment(g, from, to))
        {
            // Cells are looked up 0.3 above each point, so a foot resting exactly on a floor plane
            // maps into the cell it stands in rather than the one below.
            var lift = new Vector3(0f, 0.3f, 0f);
            var prev = InteriorGrid.CellOf(from + lift);
            // The path is sampled about every 0.2 units, so a 1.0 move takes 5 samples. A
            // zero-length move still takes one sample because of Math.Max, which keeps the
            // division and the loop well defined.
            int steps = Math.Max(1, Mathf.CeilToInt(from.DistanceTo(to) / 0.2f));
            for (int i = 1; i <= steps && ok; i++)
            {
                var cell = InteriorGrid.CellOf(from.Lerp(to, (float)i / steps) + lift);
                // Each sample must be walkable and connected to the previous one. The loop
                // condition stops at the first failure, and that false carries into the end check.
                ok = g.IsWalkable(cell) && g.Connected(prev, cell);
                prev = cell;
            }
            var end = InteriorGrid.CellOf(to + lift);
            float floor = end.Y * 2.5f;
            // The height window is relative to the end cell's floor, with cells 2.5 tall. The top
            // is floor + 2.5 − 1.8 + 0.05, so the allowed band is 0.05 below to 0.75 above the
            // floor. For example, end.Y = 2 gives a floor of 5.0 and accepts to.Y from 4.95 to
            // 5.75.
            ok = ok && CrewMotor.Free(g, end, to) && !g.BlockedMove(from, to)
                 && to.Y >= floor - 0.05f && to.Y <= floor + 2.5f - 1.8f + 0.05f;
        }
        return ok;
    }

    public void PlayerAction(SimPlayer p, ActionKind kind, int a = 0, int b = 0, Vector3 v = default) => HandleAction(p, kind, a, b, v);

    public void PlayerCrew(SimPlayer p, CrewCmd c) => HandleCrewInput(p, c);

    /// <summary>Host convenience: mark the local player joined and connected, reset the ships and
    /// containers he knows of, and place him at the station.</summary>
    public SimPlayer JoinLocal(Guid playerId)
    {
        var p = Players[playerId];
        p.Joined = p.Connected = true;
        // Fresh empty sets mean nothing is counted as already known to this player.
        _knownShips[p.PlayerId] = new HashSet<int>();
        _knownContainers[p.PlayerId] = new HashSet<int>();
        PlaceAtStation(p);
        return p;
    }

    /// <summary>Where a ship's turret points: the AI's aim, else the gunner's, else the pilot's;
    /// straight ahead if none is set.</summary>
    public static Vector3 TurretAim(SimShip s)
    {
        // When there is an AI brain, its aim wins even if it is zero, and the gunner and pilot are
        // not consulted.
        var v = s.Brain?.Aim ?? (s.Gunner.HasValue ? s.GunnerAim : s.Input.Aim);
        // Aims shorter than about 0.71 fall back to the hull's forward. A vector of length 0.7
        // squares to 0.49 and is replaced.
        return v.LengthSquared() > 0.5f ? v.Normalized() : s.Basis * Vector3.Forward;
    }

    // ==================== spectator ====================

    /// <summary>Your living crewmates, in join order — the cycle the spectator steps through.</summary>
    public List<SimPlayer> LivingSquad(SimPlayer p) => p.PartyId is { } party
        ? Players.Values.Where(o => o != p && o.PartyId == party && o.Connected && o.Outcome == null)
                        .OrderBy(o => o.Index).ToList()
        : new List<SimPlayer>();

    /// <summary>Pick who to watch: negative = nobody, 0 = next living crewmate (cycles), >0 = a crewmate's Index.
    /// Watching re-targets each tick (the allies keep flying), not a frozen position.</summary>
    public void Spectate(SimPlayer p, int target)
    {
        if (p.Outcome != PlayerOutcome.Died)
            return; // only the fallen get to watch
        var squad = LivingSquad(p);
        if (target < 0 || squad.Count == 0) { p.Watching = 0; return; }
        // The squad is sorted by Index, so this steps to the next higher Index and wraps to the
        // first one.
        var pick = target == 0
            ? squad.FirstOrDefault(o => o.Index > p.Watching) ?? squad[0]
            : squad.FirstOrDefault(o => o.Index == target);
        // A requested Index that is not a living squadmate stops the watching.
        p.Watching = pick?.Index ?? (ushort)0;
    }

    /// <summary>Re-target each spectator onto his chosen crewmate every tick — the world keeps moving,
    /// so a watcher never gets a frozen position. Returns false once there's nobody left to watch.</summary>
    internal bool UpdateSpectator(SimPlayer p)
    {
        if (p.Watching == 0)
            return false;
        // The watched crewmate is gone — move on to the next one rather than hang forever.
        var target = Players.Values.FirstOrDefault(o => o.Index == p.Watching);
        if (target is null || target.Outcome != null || !target.Connected)
        {
            Spectate(p, 0);
            target = p.Watching != 0
                ? Players.Values.FirstOrDefault(o => o.Index == p.Watching)
                : null;
            if (target is null)
            {
                Notice(p, "No squadmates left in the raid.");
                return false;
            }
        }
        // The view is copied every tick from the watched player, so it follows him as he moves.
        p.ViewPos = target.ViewPos;
        return true;
    }

    /// <summary>Walk out of the raid: you leave your seat, and your ship, if you were in one, stays behind
    /// as it stood, with whatever crew is left aboard. Returns the end notice sent to the player.</summary>
    public string LeaveRaid(SimPlayer p)
    {
        // A player whose raid has already ended gets no second end notice.
        if (p.Outcome != null) return "";
        string fate;
        if (Ships.TryGetValue(p.ShipEntity, out var ship))
        {
            // LeaveSeat runs while ShipEntity still points at the ship. The ship itself stays in
            // Ships.
            LeaveSeat(p, ship, "left the raid");
            p.ShipEntity = 0;
            fate = CrewOf(ship).Any(o => o != p)
                ? $"You left the raid. {ship.Name} stays with its crew; whatever they extract is theirs, you get nothing from this raid."
                : $"You left the raid. {ship.Name} stays behind unmanned and is lost when the raid ends (Abandoned), with all modules and cargo aboard. Your blueprint is kept.";
        }
        else
            fate = "You left the raid from EVA. Your ship was already lost; nothing is recovered.";
        // Setting the outcome first drops this player from other players' LivingSquad and
        // spectator cycles.
        p.Outcome = PlayerOutcome.Disconnected;
        SendRaidEnd(p, EndReason.Disconnected, fate);
        Log.Info("raid", $"player {p.Name} left the raid");
        return fate;
    }
    /// <summary>
    /// Fuel cells and unknown item ids are worth nothing toward loot.
    /// </summary>
    static int ItemValue(string id) => id == "jump_fuel_cell" ? 0
        : G.Content.Items.TryGetValue(id, out var d) ? d.BaseValue : 0;

    // ==================== raid modes & objectives ====================

    /// <summary>The faction this raid targets, from its definition — null without one.</summary>
    public string TargetFaction => Def != null ? RaidModes.TargetFaction(Def) : null;

    /// <summary>Sector that owns this raid's territory.</summary>
    public string SectorId => Territory.SectorFor(Manifest.RaidType, (ulong)Manifest.Seed, G.Content.Sectors);

    /// <summary>The party a player's score belongs to — its real party, or the player alone.</summary>
    public Guid PartyKey(Guid playerId)
        => Mode.Objective.Shared ? Guid.Empty
         : Players.TryGetValue(playerId, out var p) && p.PartyId is { } party ? party : playerId;

    public PartyObjective ObjectiveFor(Guid partyKey)
        => Objectives.TryGetValue(partyKey, out var o) ? o : Objectives[partyKey] = new PartyObjective();

    public (bool Completed, float Progress) ObjectiveState(Guid partyKey)
        => RaidModes.Evaluate(Mode.Objective, ObjectiveFor(partyKey).Progress, TargetFaction);

    /// <summary>Feed the objective counters from per-tick events.</summary>
    private void StepObjectives()
    {
        // Kills.
        for (; _warScanned < War.Count; _warScanned++)
        {
            var c = War[_warScanned];
            // Kills with no player, or by a player not in this raid, feed no party.
            if (c.Kind != "npc_kill" || c.PlayerId is not { } pid || !Players.ContainsKey(pid)) continue;
            var o = ObjectiveFor(PartyKey(pid)).Progress;
            o.NpcKills++;
            o.FactionKills[c.FactionId] = o.FactionKills.GetValueOrDefault(c.FactionId) + 1;
        }

        // Outpost securing: stay within reach of a securable POI for 10 s.
        if (Mode.Objective.Kind != ObjectiveKind.SecureOutposts || TickCount % 30 != 0) return;
        const float holdSeconds = 10f;
        foreach (var s in Ships.Values)
        {
            if (s.IsNpc || s.IsDebris || s.ShipId == Guid.Empty || !Players.ContainsKey(s.OwnerId)) continue;
            var party = PartyKey(s.OwnerId);
            var obj = ObjectiveFor(party);
            foreach (var poi in World.Pois)
            {
                // A POI that is already secured is skipped, so each one counts toward
                // ObjectiveEvents only once per party.
                if (!SecurablePois.Contains(poi.Kind) || obj.SecuredPois.Contains(poi.Id)) continue;
                // With no ship of the party within the POI's radius plus 300, the timer clears, so the
                // hold must be unbroken and restarts from zero.
                if (s.Pos.DistanceTo(poi.Pos) > poi.Radius + 300f)
                {
                    if (!Ships.Values.Any(o => o != s && !o.IsNpc && !o.IsDebris && o.ShipId != Guid.Empty
                            && Players.ContainsKey(o.OwnerId) && PartyKey(o.OwnerId) == party
                            && o.Pos.DistanceTo(poi.Pos) <= poi.Radius + 300f))
                        _secureT.Remove((party, poi.Id));
                    continue;
                }
                // The timer is keyed by party and POI, not by ship, so every ship of the party
                // that is in reach adds to the same timer.
                float t = _secureT.GetValueOrDefault((party, poi.Id)) + 0.5f;
                _secureT[(party, poi.Id)] = t;
                if (t >= holdSeconds)
                {
                    obj.SecuredPois.Add(poi.Id);
                    obj.Progress.ObjectiveEvents++;
                    NotifyCrew(s, $"Objective secured: {poi.Name} ({obj.Progress.ObjectiveEvents}/{Mode.Objective.Target}).");
                }
                else if (Mathf.IsEqualApprox(t, 0.5f))
                    NotifyCrew(s, $"Securing {poi.Name} — hold position {holdSeconds:0} s.");
            }
        }
    }

    /// <summary>A hull extracted: fold the loot it carries into the score of the extracted parties and
    /// pay the mode reward to each party whose objective is now met.</summary>
    private void ObjectiveOnExtract(SimShip s)
    {
        if (s.ShipId == Guid.Empty) return; // a banked NPC hulk fed no score
        var m = Manifest.Ships.FirstOrDefault(m => m.ShipId == s.ShipId);
        int carried = m?.Cargo.Sum(c => ItemValue(c.ItemId) * c.Count) ?? 0;
        // Only value above the manifest cargo counts as loot, floored at zero. For example, a
        // manifest worth 1200 and a hold now worth 1500 score 300, and selling off starting cargo
        // never scores negative.
        int ship = Math.Max(0, s.Cargo.Sum(kv => ItemValue(kv.Key) * kv.Value) - carried); // Loot scores
        foreach (var party in Players.Values.Where(p => p.Outcome == PlayerOutcome.Extracted).Select(p => PartyKey(p.PlayerId)).Distinct().ToList())
        {
            var po = ObjectiveFor(party);
            po.Progress.Extracted = true;
            po.Progress.ExtractedLootValue += ship;
            var (done, _) = ObjectiveState(party);
            // Rewarded makes the payout happen once per party, even if later extractions add more
            // loot.
            if (!done || po.Rewarded) continue;
            po.Rewarded = true;
            Guid? victor = Players.TryGetValue(s.OwnerId, out _) ? s.OwnerId : null;
            po.Reward = RaidModes.Rewards(Mode, true, Difficulty, TargetFaction,
                G.Content.Factions, victor, SectorId);
            // Reward war entries go onto the same War list that StepObjectives scans. They count
            // as kills only if their Kind is "npc_kill".
            War.AddRange(po.Reward.War);
            Log.Info("raid", $"objective complete ({Mode.Id}) for party {party.ToString()[..8]}: " +
                $"{po.Reward.Credits} cr, war {po.Reward.War.Sum(c => c.Amount)}");
        }
    }

    /// <summary>Per-player objective outcome at the raid's end, from the progress of the player's party.</summary>
    public List<ObjectiveOutcome> ObjectiveOutcomes() => Players.Values.OrderBy(p => p.PlayerId).Select(p =>
    {
        var progress = ObjectiveFor(PartyKey(p.PlayerId)).Progress;
        // Deep copy, or every player's faction table would be the same shared instance.
        var copy = new ObjectiveProgressDto(progress.NpcKills, new Dictionary<string, int>(progress.FactionKills),
                   progress.ObjectiveEvents, p.Outcome == PlayerOutcome.Extracted, progress.ExtractedLootValue);
        return RaidModes.ComputeOutcome(Mode, p.PlayerId, copy, Difficulty, TargetFaction, G.Content.Factions);
    }).ToList();

    /// <summary>Write the player's objective state: mode, description, kind, progress, value, target and status.</summary>
    private void WriteObjective(SimPlayer p)
    {
        var def = Mode.Objective;
        var party = PartyKey(p.PlayerId);
        var progress = ObjectiveFor(party).Progress;
        var (done, frac) = ObjectiveState(party);
        int value = def.Kind switch
        {
            ObjectiveKind.LootValue => CargoValueNow(p),
            ObjectiveKind.KillCount => progress.NpcKills,
            ObjectiveKind.FactionKills => TargetFaction is { } tf
                ? progress.FactionKills.GetValueOrDefault(tf) : 0,
            ObjectiveKind.SecureOutposts => progress.ObjectiveEvents,
            _ => progress.Extracted ? 1 : 0,
        };
        // The field order is the wire format and must match the reader field for field.
        _sw.Str(Mode.Name);
        _sw.Str(def.Description);
        _sw.U8((byte)def.Kind);
        _sw.F32(frac);
        _sw.I32(value);
        // Extract has no count, so its target is sent as 1 to pair with the value of 0 or 1.
        _sw.I32(def.Kind == ObjectiveKind.Extract ? 1 : def.Target);
        _sw.Bool(done);
        _sw.Bool(def.Kind is not (ObjectiveKind.Extract or ObjectiveKind.LootValue)
                 && !progress.Extracted);
        _sw.Str(def.Kind == ObjectiveKind.FactionKills && TargetFaction is { } tid
                && G.Content.Factions.TryGetValue(tid, out var fd) ? fd.Name : "");
    }

    /// <summary>Loot value the player's hull carries beyond its manifest cargo.</summary>
    private int CargoValueNow(SimPlayer p)
    {
        if (!Ships.TryGetValue(p.ShipEntity, out var s))
            return ObjectiveFor(PartyKey(p.PlayerId)).Progress.ExtractedLootValue; // no hull: the banked value
        var m = Manifest.Ships.FirstOrDefault(m => m.ShipId == s.ShipId);
        int carried = m?.Cargo.Sum(c => ItemValue(c.ItemId) * c.Count) ?? 0;
        return Math.Max(0, s.Cargo.Sum(kv => ItemValue(kv.Key) * kv.Value) - carried); // manifest's cargo isn't loot
    }

    /// <summary>The raid's mode: the --raid-mode argument or the manifest's, else the default mode,
    /// else a bare mode of that id.</summary>
    public RaidModeDefinition Mode => _mode ??= ResolveMode();

    private RaidModeDefinition ResolveMode()
    {
        var modes = G.Content.RaidModes;
        var id = Args.Get("--raid-mode") ?? Manifest.EffectiveRaidMode;
        return modes.TryGetValue(id, out var mode) ? mode
            : modes.GetValueOrDefault(DefaultRaidMode) ?? new RaidModeDefinition { Id = id, Name = id };
    }

    public void SetMode(RaidModeDefinition mode) => _mode = mode;

    /// <summary>The party a ship fights for — its owner's party, or the owner alone.</summary>
    public Guid ShipParty(SimShip s)
        => Players.TryGetValue(s.OwnerId, out var p) && p.PartyId is { } party ? party : s.OwnerId;

    public Combatant CombatantOf(SimShip s) => s.IsNpc
        ? new Combatant((ulong)s.Id, null, s.Faction)
        : new Combatant((ulong)s.Id, ShipParty(s), null);

    public bool PvpHostile(SimShip me, SimShip other)
    {
        if (me.IsDebris || other.IsDebris) return false;
        var a = CombatantOf(me);
        var b = CombatantOf(other);
        return Engagement.IsHostile(ref a, ref b, Mode, G.Content.Factions);
    }

    public bool Friendly(SimShip a, SimShip b)
        => a.Id == b.Id || !a.IsNpc && !b.IsNpc && !a.IsDebris && !b.IsDebris && ShipParty(a) == ShipParty(b);

    public float DamageScale(SimShip target, SimShip attacker)
    {
        // No attacker, debris on either side, or self-hits give full damage without consulting the
        // engagement rules.
        if (attacker == null || target.IsDebris || attacker.IsDebris || attacker.Id == target.Id) return 1f;
        var a = CombatantOf(attacker);
        var b = CombatantOf(target);
        return Engagement.DamageMultiplier(ref a, ref b, Mode, G.Content.Factions);
    }

    public bool DamageAllowed(SimShip target, SimShip attacker) => DamageScale(target, attacker) > 0f;

    // ---------------------------------------------------------------------------------
    //  Test range: a straight line of targets ahead of spawn — hulks at fixed ranges,
    //  a mover, lock-on targets and one fixed turret.
    // ---------------------------------------------------------------------------------

    /// <summary>Whether this raid is a practice run, from the manifest.</summary>
    public bool Practice => Manifest.Practice;

    /// <summary>The line's origin — first target sits 500 m out along <see cref="RangeOut"/>.</summary>
    public Vector3 RangeOrigin { get; private set; }
    public Vector3 RangeOut { get; private set; } = Vector3.Forward;
    /// <summary>Test range only: whether the range turret fires; on with --range-turret.</summary>
    public bool RangeTurretFire { get; set; } = Args.Has("--range-turret");
    public int RangeRestores { get; private set; }
    public int RangeResets { get; private set; }

    /// <summary>Unit vector normal to the line, pointing right of it (seen from spawn).</summary>
    private Vector3 RangeRight { get { var v = RangeOut.Cross(Vector3.Up); return v.Normalized(); } }

    private void SetupRange()
    {
        var spawn = World.PlayerSpawns.Count > 0 ? World.PlayerSpawns[0] : new Vector3(0, 0, 5000f);
        // The line points away from the centre, level, turned 4° off the spawn's bearing.
        var toward = new Vector3(spawn.X, 0f, spawn.Z);
        // A spawn within 1 unit of the centre on the level plane has no bearing, so Forward is
        // used instead.
        var dir = (toward.LengthSquared() > 1f ? toward.Normalized() : Vector3.Forward).Rotated(Vector3.Up, Mathf.DegToRad(4f));
        RangeOut = dir.Normalized();
        var o = spawn + RangeOut * 4000f; // starts 4 km out from spawn
        // Tries at most 30 steps of 500 m, up to 19 km out. If no lane is clear, the last position
        // is used anyway.
        for (int i = 0; i < 30 && !LaneClear(o); i++) o += RangeOut * 500f; // step out until the lane is clear
        // The origin must be set before the targets are built, because BuildRangeTargets reads it.
        RangeOrigin = o;
        BuildRangeTargets();
        foreach (var t in RangeTargets) SpawnRangeTarget(t);
        PlacePlayersOnLine();
        Log.Info("range", $"test range at {RangeOrigin} facing {RangeOut}: {RangeTargets.Count} dummies, {Ships.Count} ships");
    }

    /// <summary>Is the lane from 200 m before <paramref name="o"/> to 2.4 km past it at least 500 m clear
    /// of asteroids and static colliders?</summary>
    private bool LaneClear(Vector3 o)
    {
        var from = o - RangeOut * 200f;
        var to = o + RangeOut * 2400f;
        // The 2.6 km lane covers every target, the farthest of which sits 2000 m along the line.
        return World.Asteroids.All(r => RaidWorldLayout.SegDist(r.Pos, from, to) > r.Radius + 500f)
            && World.Colliders.All(c => RaidWorldLayout.SegDist(c.Pos, from, to) > c.Radius + 500f);
    }

    private void BuildRangeTargets()
    {
        Quaternion Facing(Vector3 fwd) => Basis.LookingAt(fwd.Normalized(), Vector3.Up).GetRotationQuaternion();
        var org = RangeOrigin;
        var dir = RangeOut;
        var rt = RangeRight; // broad side of the lane
        RangeTargets.Add(new RangeTarget { Kind = "hulk", Label = "Hulk 500 m · broadside",
            BlueprintId = "starter_gunship_bastion", Range = 500f,
            Pos = org + dir * 500f, Rot = Facing(rt) });
        RangeTargets.Add(new RangeTarget { Kind = "hulk", Label = "Hulk 1000 m · angled 40°",
            BlueprintId = "starter_gunship_bastion", Range = 1000f,
            Pos = org + dir * 1000f + rt * 90f, Rot = Facing((-dir).Rotated(Vector3.Up, Mathf.DegToRad(40f))) });
        RangeTargets.Add(new RangeTarget { Kind = "hulk", Label = "Hulk 2000 m · bow-on",
            BlueprintId = "starter_gunship_bastion", Range = 2000f,
            Pos = org + dir * 2000f - rt * 160f, Rot = Facing(-dir) });
        // A slow mover to practise leading on.
        RangeTargets.Add(new RangeTarget { Kind = "mover", Label = "Moving target",
            BlueprintId = "npc_corsair_raider", Range = 1300f,
            Center = org + dir * 1300f + rt * 380f, Radius = 320f, Speed = 45f, Phase = 0f });
        // Two lock-on targets sharing one orbit, half a turn apart.
        RangeTargets.Add(new RangeTarget { Kind = "lock", Label = "Lock target A",
            BlueprintId = "npc_corsair_cutter", Range = 1600f,
            Center = org + dir * 1600f - rt * 420f + Vector3.Up * 60f, Radius = 220f, Speed = 60f, Phase = 0f });
        // A phase of π puts B opposite A on the shared orbit.
        RangeTargets.Add(new RangeTarget { Kind = "lock", Label = "Lock target B",
            BlueprintId = "npc_corsair_cutter", Range = 1600f,
            Center = org + dir * 1600f - rt * 420f + Vector3.Up * 60f, Radius = 220f, Speed = 60f, Phase = Mathf.Pi });
        // The turret sits off the line and above it, turned toward the line's origin.
        var tPos = org + dir * 850f - rt * 480f + Vector3.Up * 40f;
        RangeTargets.Add(new RangeTarget { Kind = "turret", Label = "Range turret",
            BlueprintId = "turret:single", Range = 960f,
            Pos = tPos, Rot = new Quaternion(Vector3.Up, (org - tPos).Normalized()) });
        // Orbiting targets get no Pos when created. Their pose comes from MoverPose at time zero,
        // so this must run after every target is added.
        foreach (var t in RangeTargets.Where(t => t.Radius > 0f))
        {
            var (pos, rot) = MoverPose(t, 0f, out _);
            t.Pos = pos;
            t.Rot = rot;
        }
    }
}
