/*
 * Runs the raid's scripted enemy pressure: reinforcement calls from NPC groups, a single late
 * hunter wave, a planned rival assault on an enemy base, and per-base contest and power-conduit
 * state, plus loot rolls with a cached rare table. Reinforcements are rate-tracked per faction and
 * group by recording the sim Time of each call. The late wave and the base assault are one-shot
 * events triggered once Time passes a fraction of MaxSeconds, each guarded by a flag set before
 * anything can fail. PlanBaseAssault only schedules something when BaseList already holds bases.
 * StepAssault then spawns that assault and ends active ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Content;
using Brarato.Core.Loot;
using Brarato.Core.World;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Server;

/// <summary>
/// One raid instance: peers, the world seed, the loot, the encounters. Networking is ENet.
/// </summary>
public sealed partial class RaidSim : IServerTransportHandler
{
    public const int NpcMissileStock = 6;
    public const float RookieKeepOut = 5000f;
    /// <summary>
    /// Reinforcement waves called per faction and group: how many, and when the last call was.
    /// </summary>
    readonly Dictionary<(string Faction, int Group), (int Count, float At)> _reinforce = new();
    public int ReinforcementsSpawned { get; private set; }
    /// <summary>Current reinforcement count and seconds since the last call.</summary>
    public (int Count, float Next) ReinforceState(string faction, int group)
    {
        // With no entry the elapsed time is float.MaxValue, so any cooldown check passes; e.g. a
        // call recorded at Time 100 read at Time 130 returns (1, 30).
        return _reinforce.TryGetValue((faction, group), out var st) ? (st.Count, Time - st.At) : (0, float.MaxValue);
    }
    public void CallReinforcements(SimShip caller, NpcBrain brain, SimShip threat, int count)
    {
        var waveCount = ReinforceState(brain.Profile.FactionId, brain.Group).Count;
        // A strike (0) consumes a wave with no ships behind it; both refresh the cooldown
        // so a faction spends one per window, not one per caller.
        _reinforce[(brain.Profile.FactionId, brain.Group)] = (waveCount + 1, Time);
        if (count <= 0) return;
        // Points from the threat through the caller, so ships arrive 2500 units on the far side of
        // the caller; coincident positions give a near-zero vector and fall back to Forward.
        var axis = (caller.Pos - threat.Pos).Normalized();
        if (axis.LengthSquared() < 0.5f) axis = Vector3.Forward;
        for (var i = 0; i < count; i++)
        {
            // Spreads ships 120 units apart centred on the axis: count 3 gives offsets -120, 0 and
            // 120.
            var side = axis.Cross(Vector3.Up).Normalized() * ((i - (count - 1) / 2f) * 120f);
            // Reinforcement ids start at -1000 minus a fresh id, apart from the late-wave
            // (-900000) and assault (-910000) ranges.
            var spn = new NpcSpawn(-1000 - NewId(), caller.Faction, "patrol",
                caller.Pos + axis * 2500f + side, 0);
            // Only ships that spawned with a brain are sent at the threat and counted.
            if (SpawnNpc(spn)?.Brain is { } rb)
            {
                rb.Reinforce(threat);
                ReinforcementsSpawned++;
            }
        }
        // The crew is told even when no ship actually spawned.
        NotifyCrew(threat, $"{caller.Name} called reinforcements!");
        Log.Info("raid", $"{caller.Name} ({caller.Faction}) called {count} reinforcements against {threat.Name}");
    }
    /// <summary>Called by the AI when a hunter breaks off past the chase limit.</summary>
    public void NpcEscaped(SimShip s)
    {
        // A ship already removed makes a repeat call a no-op, so no second remove is broadcast.
        if (!Ships.Remove(s.Id))
        {
            return;
        }
        BroadcastRemove(s.Id, false);
        Log.Info("raid", $"{s.Name} escaped");
    }
    /// <summary>
    /// Ids of ships placed by SpawnLateWave.
    /// </summary>
    public readonly List<int> LateWaveIds = [];
    string? _rareTable;
    /// <summary>Loot one enemy. <c>"none"</c> rolls nothing. Each call folds into a per-kill seed.</summary>
    public List<ItemAmount> RollLoot(string? table, ulong seed)
    {
        // The lookup runs once per raid; "no rare table" is cached as an empty string and passed
        // on as null.
        _rareTable ??= _loot.RareTableFor(Def?.LootTableIds ?? Array.Empty<string>()) ?? "";
        return _loot.GenerateForMode(table, seed, Mode.LootMultiplier, Mode.RareLootChance,
            _rareTable.Length > 0 ? _rareTable : null);
    }
    /// <summary>Late reinforcement: at most one spawn per raid, once the elapsed fraction of the
    /// mission passes <see cref="RaidDefinition.LateWaveAtFraction"/>.</summary>
    public bool LateWaveSpawned { get; private set; }
    public float LateWaveAt
    {
        get
        {
            // No late wave below 0.3 difficulty or without a fraction strictly between 0 and 1.
            var frac = Def?.LateWaveAtFraction ?? 0.6f;
            // Example: fraction 0.6 with MaxSeconds 1800 puts the wave at 1080 s.
            return frac > 0 && frac < 1 && Difficulty >= 0.3f
                ? frac * MaxSeconds
                : float.PositiveInfinity;
        }
    }
    void StepLateWave()
    {
        // SpawnLateWave sets the flag itself, so this fires at most once.
        if (LateWaveSpawned || Time < LateWaveAt) return;
        SpawnLateWave();
    }
    /// <summary>Jumps a hunter group in 2.5 km from a gate, facing the player spawn.</summary>
    public int SpawnLateWave()
    {
        // Set before the early returns, so a raid with no gates or no faction never retries.
        LateWaveSpawned = true;
        if (World.Gates.Count == 0) return 0;
        // The first raid faction present in content wins; otherwise the first NPC spawn's faction
        // is used.
        var faction = Def?.FactionIds.FirstOrDefault(GameData.Content.Factions.ContainsKey)
                      ?? World.NpcSpawns.Select(n => n.Faction).FirstOrDefault();
        if (faction == null) return 0;
        var rng = new DeterministicRng(DeterministicRng.Mix((ulong)Manifest.Seed, 1279349829ul));
        var gate = World.Gates[rng.Range(0, World.Gates.Count - 1)];
        // Flattened to the horizontal plane, aiming at the first player spawn or the origin; under
        // 1 unit apart falls back to Forward.
        var toSpawn = (World.PlayerSpawns.Count > 0 ? World.PlayerSpawns[0] : Vector3.Zero) - gate.Pos;
        toSpawn.Y = 0f;
        var dir = toSpawn.LengthSquared() > 1f ? toSpawn.Normalized() : Vector3.Forward;
        // The wave appears 2500 units from the gate toward the spawn and 150 units above it.
        var center = gate.Pos + dir * 2500f + new Vector3(0f, 150f, 0f);
        // The profile group size is clamped to 2–4 ships.
        var groupSize = Math.Clamp(NpcProfileD.GroupSize, 2, 4);
        var spawned = 0;
        for (var i = 0; i < groupSize; i++)
        {
            var side = dir.Cross(Vector3.Up).Normalized();
            var spn = new NpcSpawn(-900000 - NewId(), faction, "patrol",
                center + side * ((i - (groupSize - 1) * 0.5f) * 120f), 0);
            if (SpawnNpc(spn) is { } ship)
            {
                // Each hunter is alerted to the gate position so it starts moving from there.
                ship.Brain?.OnNoise(gate.Pos);
                LateWaveIds.Add(ship.Id);
                spawned++;
            }
        }
        Log.Info("raid", $"late wave at {Time:0}s: {spawned} {faction} hunters 2.5 km from {gate.Name}");
        // Every player is notified, including those with an outcome, and the count may be zero.
        foreach (var p in Players.Values)
            Notice(p, $"Sensors: {spawned} hostile contacts jumped in near {gate.Name}.");
        return spawned;
    }
    /// <summary>Enemy bases: every navigation site the layout marks enemy-held.</summary>
    public const string BaseFaction = "outpost";
    /// <summary>When a rival faction strikes a base this raid; infinity when none is planned.</summary>
    public float BaseAssaultAt { get; private set; } = float.PositiveInfinity;
    SimBase? _assaultBase;
    string? _assaultFaction;
    bool _assaultSpawned;
    public readonly List<SimBase> BaseList = new();
    /// <summary>
    /// Reverse lookups from entity ids to their base.
    /// </summary>
    readonly Dictionary<int, SimBase> _baseByHull = new();
    readonly Dictionary<int, SimBase> _baseByTurret = new();
    readonly Dictionary<int, SimBase> _baseByContainer = new();
    /// <summary>
    /// Entities listed here are reported static by IsBaseStatic.
    /// </summary>
    readonly Dictionary<int, (Vector3 Origin, int Turn)> _pinned = new();
    readonly Dictionary<int, TurretAi> _turretAi = new();
    readonly Dictionary<int, SimShip> _turretLastHitBy = new();
    readonly ByteWriter _bw;

    public int BaseTurretShots, BaseVaultsOpened, BaseSabotages, BaseTurretShotsAtNpc, BaseNestHitsByNpc,
               BaseSectionsDestroyed, BaseAssaults;
    public long BaseTicks;
    public readonly Dictionary<string, int> BaseNestHitsByFaction = new();
    readonly Random _baseRng;
    readonly bool _devBaseTour;
    float _tourStart;
    int _tourPhase;

    void PlanBaseAssault()
    {
        // Reset first, so every early return leaves no assault planned.
        BaseAssaultAt = float.PositiveInfinity;
        if (BaseList.Count == 0 || Difficulty < 0.3f) return;
        var rng = new DeterministicRng(DeterministicRng.Mix((ulong)Manifest.Seed, 1095978068ul));
        var raidFactions = LayoutParams(Def).Factions;
        // A base qualifies only if some rival faction can actually spawn ships.
        var candidates = BaseList.Where(b => b.Rivals.Any(CanSpawnFaction)).ToList();
        if (candidates.Count == 0) return;
        // Prefer a base one of the raid's own factions is rival to.
        var pick = candidates.FirstOrDefault(b => raidFactions.Any(f => b.Rivals.Contains(f) && CanSpawnFaction(f)))
                   ?? candidates[rng.Range(0, candidates.Count - 1)];
        var raidRivals = raidFactions.Where(f => pick.Rivals.Contains(f) && CanSpawnFaction(f)).ToList();
        // Sorted so the pick depends only on the rng, not on the order of Rivals.
        var anyRivals = pick.Rivals.Where(CanSpawnFaction).Order().ToList();
        var roll = rng.NextDouble();
        // When none of the raid's own factions is a rival, the assault happens only on a roll
        // below 0.5.
        if (raidRivals.Count == 0 && roll >= 0.5) return;
        _assaultBase = pick;
        _assaultFaction = raidRivals.Count > 0
            ? raidRivals[rng.Range(0, raidRivals.Count - 1)]
            : anyRivals[rng.Range(0, anyRivals.Count - 1)];
        // Uniform between 25% and 45% of the mission; e.g. MaxSeconds 1800 gives 450–810 s.
        var frac = 0.25f + (0.45f - 0.25f) * (float)rng.NextDouble();
        BaseAssaultAt = frac * MaxSeconds;
        Log.Info("raid", $"bases: {_assaultFaction} assault on {pick.Site.Name} planned at {BaseAssaultAt:0}s");
    }
    static bool CanSpawnFaction(string f)
        => GameData.Content.Factions.TryGetValue(f, out var def) && def.NpcBlueprintIds.Count > 0;

    void StepContest(SimBase b, SimShip hull)
    {
        // Squared radius of 5 km, compared against squared distances to avoid square roots.
        const float r2 = 5000f * 5000f;
        var contested = false;
        foreach (var s in Ships.Values)
        {
            // Only live player-owned ships with a ShipId contest the base.
            if (!s.IsNpc && !s.IsDebris && s.ShipId != Guid.Empty && s.Pos.DistanceSquaredTo(hull.Pos) < r2)
            {
                contested = true;
                break;
            }
        }
        // Players out on EVA (no ship entity, no outcome) within 5 km also contest it.
        contested = contested || Players.Values.Any(p =>
            p.Outcome == null && p.ShipEntity == 0 && p.EvaPos.DistanceSquaredTo(hull.Pos) < r2);
        b.Contested = contested || b.AssaultActive;
        // Lost sections are layout slots whose module is gone from the hull; only increases are
        // added to the raid total.
        var lost = BaseSections.Slots(b.Layout, null).Count(sl => !hull.Runtime.Modules.ContainsKey(sl));
        if (lost > b.SectionsLost)
        {
            BaseSectionsDestroyed += lost - b.SectionsLost;
            b.SectionsLost = lost;
        }
        StepConduits(b, hull);
    }
    void StepConduits(SimBase b, SimShip hull)
    {
        // Returns when already cut, or when PowerCut still finds enough operational modules among
        // the slots the predicate reports.
        if (b.ConduitsCut || !BaseSections.PowerCut(b.Layout,
                sl => hull.Runtime.Modules.TryGetValue(sl, out var m) && m.IsOperational))
            return;
        b.ConduitsCut = true;
        // Turrets stop firing even if the base was unpowered, but the sabotage stat, objective
        // credit and notices need it to have been powered.
        var wasPowered = b.Powered;
        b.Powered = false;
        b.SabotageBy = null;
        foreach (var t in b.Turrets)
        {
            if (Ships.TryGetValue(t, out var turret)) turret.GunnerFire = false;
        }
        if (!wasPowered) return;
        BaseSabotages++;
        // Credit goes to the pilot of the last hitter, else its owner, and only if that id is a
        // current player.
        var by = b.SectionHitBy?.Pilot ?? b.SectionHitBy?.OwnerId;
        if (by is { } id && id != Guid.Empty && Players.ContainsKey(id))
            ObjectiveFor(PartyKey(id)).Progress.ObjectiveEvents++;
        // Crew within 4 km of the hull are warned; ToList snapshots the ships before notifying.
        foreach (var crew in Ships.Values.Where(s => !s.IsNpc && !s.IsDebris && s.Pos.DistanceTo(hull.Pos) < 4000f).ToList())
            NotifyCrew(crew, $"{b.Site.Name}: power conduits cut — turrets offline.");
        foreach (var aboard in Players.Values.Where(p => p.ShipEntity == hull.Id && p.Outcome == null))
            Notice(aboard, "Power conduits cut — the base is running dark.");
        Log.Info("raid", $"base {b.Site.Name}: power conduits cut by {b.SectionHitBy?.Name ?? "?"}");
    }
    void StepAssault()
    {
        if (!_assaultSpawned && _assaultBase != null && Time >= BaseAssaultAt)
            SpawnBaseAssault(_assaultBase, _assaultFaction!);
        foreach (var b in BaseList)
        {
            if (!b.AssaultActive) continue;
            // Dead or debris attackers are pruned before the end checks.
            b.Assault.RemoveAll(id => !Ships.TryGetValue(id, out var s) || s.IsDebris);
            var silenced = b.Turrets.All(id => !Ships.TryGetValue(id, out var t) || t.IsDebris);
            // Checked in order: no attackers left means repelled, then all turrets gone means
            // silenced, then past AssaultUntil means broke off.
            var end = b.Assault.Count == 0
                ? $"{b.Site.Name} repelled the {FactionName(b.AssaultFaction)} assault."
                : silenced
                    ? $"The {FactionName(b.AssaultFaction)} strike group silenced the guns of {b.Site.Name}."
                    : Time > b.AssaultUntil
                        ? $"The {FactionName(b.AssaultFaction)} strike group broke off its assault on {b.Site.Name}."
                        : null;
            if (end == null) continue;
            // The attacker list is emptied once an ending notice is chosen.
            b.Assault.Clear();
            foreach (var p in Players.Values.Where(p => p.Outcome == null))
                Notice(p, end);
            Log.Info("raid", $"bases: assault on {b.Site.Name} over at {Time:0}s: {end}");
        }
    }
    static string FactionName(string id)
        => GameData.Content.Factions.TryGetValue(id, out var def) ? def.Name : id;

    public int SpawnBaseAssault(SimBase b, string faction)
    {
        // Set before the hull check, so a missing hull still consumes the single planned assault.
        _assaultSpawned = true;
        if (!Ships.TryGetValue(b.Hull, out var hull)) return 0;
        // Mixing in the site id gives each base its own approach bearing.
        var angle = (float)(new DeterministicRng(DeterministicRng.Mix((ulong)Manifest.Seed, 1095978069ul + (ulong)b.Site.Id)).NextDouble() * Math.Tau);
        var up = b.Site.Rot * Vector3.Up;
        // The base's local east; when its up is nearly parallel to Forward, Right is used instead.
        var east = up.Cross(Vector3.Forward).LengthSquared() > 0.01f ? up.Cross(Vector3.Forward).Normalized() : Vector3.Right;
        var north = east.Cross(up).Normalized();
        // Bearing in the base's local horizontal plane, tilted upward by 0.35 before normalising,
        // then 2300 units out.
        var dir = (east * Mathf.Cos(angle) + north * Mathf.Sin(angle) + up * 0.35f).Normalized();
        var center = b.Site.Pos + dir * 2300f;
        var side = dir.Cross(up).Normalized();
        var groupSize = Math.Clamp(NpcProfileD.GroupSize, 2, 4);
        for (var i = 0; i < groupSize; i++)
        {
            var spn = new NpcSpawn(-910000 - NewId(), faction, "patrol",
                center + side * ((i - (groupSize - 1) * 0.5f) * 120f), 0);
            if (SpawnNpc(spn) is { } ship)
            {
                ship.Brain?.OnNoise(hull.Pos);
                b.Assault.Add(ship.Id);
            }
        }
        // If nothing spawned, no assault state is set and the base stays as it was.
        if (b.Assault.Count == 0) return 0;
        b.AssaultFaction = faction;
        // Attackers get 300 s before the assault counts as broken off.
        b.AssaultUntil = Time + 300f;
        b.Contested = true;
        BaseAssaults++;
        // Owner-faction NPCs within 4 km are alerted to the hull position.
        foreach (var defender in Ships.Values.Where(o => o.Brain != null && o.Faction == b.Owner && o.Pos.DistanceTo(hull.Pos) < 4000f))
            defender.Brain!.OnNoise(hull.Pos);
        foreach (var p in Players.Values.Where(p => p.Outcome == null))
            Notice(p, $"Intercepted: a {FactionName(faction)} strike group is assaulting {b.Site.Name} — its guns are busy.");
        Log.Info("raid", $"bases: {b.Assault.Count} {faction} ships assault {b.Site.Name} at {Time:0}s");
        return b.Assault.Count;
    }
    /// <summary>
    /// Returns null when the id belongs to no base.
    /// </summary>
    public SimBase? BaseOfHull(int id) => _baseByHull.GetValueOrDefault(id);
    public SimBase? BaseOfTurret(int id) => _baseByTurret.GetValueOrDefault(id);
    public bool IsBaseStatic(SimShip s) => _pinned.ContainsKey(s.Id);
}
