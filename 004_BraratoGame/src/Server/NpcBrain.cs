using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Content;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Sim;
using Godot;
using Vector3 = Godot.Vector3;

namespace Brarato.Game.Server;

/// <summary>
/// Server-side NPC AI. Produces the same FlightInput + fire/boost intent a player does.
/// </summary>
public sealed class NpcBrain
{
    public const float EscapeClearRange = 4000f;
    public const float EscapeClearSeconds = 8f;
    public const float ThreatRange = 2500f;

    public NpcProfile Profile { get; }
    public NpcState State { get; private set; }
    public FlightInput Input;
    public bool FirePrimary;
    public bool Boost;
    public Vector3? Aim;

    private readonly NpcSpawn _spawn;
    private int _wp;
    private int _target;
    private int _acquiring;
    private float _acquireAt;
    private Vector3 _engagePos;
    // Where an attack has begun but its engagement position is not yet recorded.
    private static readonly Vector3 EngageUnrecorded = new(float.NaN, float.NaN, float.NaN);
    private Vector3 _lastTargetVel;
    private float _maneuver;
    private Vector3 _investigate;
    private float _stateUntil;
    private float _nextThink;
    private float _maxHp;
    /// <summary>
    /// Set far in the past so the time since last seen is large before any sighting.
    /// </summary>
    private float _lastSeenAt = -999f;
    /// <summary>
    /// -1 means the escape route isn't currently clear.
    /// </summary>
    private float _clearSince = -1f;
    private int _salvageTarget;
    public readonly HashSet<NpcState> Visited = new();
    private readonly List<Vector3> _waypoints = new();
    private readonly Dictionary<int, float> _ignoreUntil = new();
    private readonly HashSet<int> _warned = new();
    private int _leader = -1;
    public float JitterRad { get; private set; }
    /// <summary>
    /// This is 0 when not attacking, so only ships actually in Attack count toward another brain's
    /// MaxAttackersPerTarget.
    /// </summary>
    public int AttackTarget => State == NpcState.Attack ? _target : 0;
    /// <summary>
    /// Spawns without a point of interest are grouped three consecutive ids at a time under
    /// negative keys: ids 0–2 give -1, ids 3–5 give -2.
    /// </summary>
    public int Group => _spawn.PoiId == 0
        ? -1 - _spawn.Id / 3
        : _spawn.PoiId;
    private FactionAi? _ai;
    /// <summary>
    /// This is built once on first use, with the difficulty profile of that moment. Later
    /// NpcProfileD changes aren't picked up unless OverrideAi replaces it.
    /// </summary>
    private FactionAi Ai(RaidSim sim) => _ai ??= ((Common.GameData.Content.Factions
            .TryGetValue(Profile.FactionId, out var fd) ? fd.Ai : null) ?? new FactionAi
        {
            DetectRange = Profile.DetectRange,
            PreferredRange = Profile.PreferredRange
        }).Scaled(sim.NpcProfileD);
    public void OverrideAi(FactionAi ai) => _ai = ai;

    public FactionAi CurrentAi(RaidSim sim) => Ai(sim);

    /// <summary>Called-in reinforcement: go straight for the given target.</summary>
    public void Reinforce(SimShip target)
    {
        _target = target.Id;
        // This also marks the target as lost, so a later Search follows it.
        _lostTarget = target.Id;
        _engagePos = EngageUnrecorded;
        State = NpcState.Attack;
    }

    /// <summary>mc-mhn: core-policy debug state (which pure-core branch decided this tick).</summary>
    public Brarato.Core.Gameplay.NpcBehaviour CoreBehaviour { get; private set; }
    private float _underFireUntil;

    private float _now;
    private float _snakeAt;
    private int _snake = 1;
    private bool _angled;

    /// <summary>NPCs use the naval steering stack unless started with --npc-legacy.</summary>
    public static bool NavalTactics = !Common.Args.Has("--npc-legacy");
    public FlightAssist Assist => NavalTactics ? FlightAssist.Hybrid : FlightAssist.Precision;
    public float NavalAngleDeg { get; private set; }
    public float NavalPreferredRange { get; private set; }
    /// <summary>Took shield or hull damage within the last few seconds.</summary>
    public bool UnderFire => _underFireUntil > _now;

    private int _side = 1; // current gun broadside to the target

    /// <summary>"Which of my guns and which way do I present?" — pick the yaw that maximises live
    /// coverage (turret guns trained over their arc, fixed guns dead ahead), preferring the sustainable
    /// port/starboard broadside, flipping sides only on clear evidence the other one is better or this
    /// one is exposed, and holding the angle steady against ties so the helm doesn't dither.</summary>
    private float BestTurretAngle(SimShip me, List<SimWeapon> guns, Vector3 to, bool underFire, bool closing)
    {
        float pitch = Mathf.Asin(Mathf.Clamp(to.Normalized().Y, -1f, 1f)); // elevation of the target
        float best = 0f, bestScore = float.MinValue, bmyScore = float.MinValue, bheScore = float.MinValue;
        float bestMy = 0f, bestHe = 0f;
        float[] yaws = { 0f, 15, 25, 35, 50, 70, 90 }; // candidate yaw magnitudes, up to abeam
        int turrets = Math.Max(1, guns.Count(w => w.Turret));
        foreach (float mag in yaws)
        foreach (int sgn in mag == 0 ? new[] { 1 } : new[] { 1, -1 })
        {
            float yaw = mag * sgn;
            // This is the target direction in local space with the hull yawed by yaw. The minus
            // sign mirrors the +angle rotation NavalAttack applies to the heading.
            var local = Vector3.Forward.Rotated(Vector3.Up, Mathf.DegToRad(-yaw));
            // The direction is tilted by the target's elevation so arcs are tested against the
            // real 3D bearing.
            local = local * Mathf.Cos(pitch) + Vector3.Up * Mathf.Sin(pitch);
            // Coverage is the share of turret guns whose arc (at least 4°) reaches the target. The
            // divisor is at least 1, so a hull without turrets scores 0 here.
            float score = guns.Count(w => w.Turret && Mathf.RadToDeg(w.LocalForward.AngleTo(local)) <= Math.Max(w.Def.ArcDegrees, 4f)) / (float)turrets;
            // Under fire, yaw near 30° is rewarded: 25° and 35° gain 0.53, dead ahead gains 0.2,
            // 70° about 0.07 and abeam nothing.
            if (underFire) score += 0.6f * (1f - Mathf.Clamp(Mathf.Abs(mag - 30f) / 45f, 0f, 1f));
            if (closing) score += 0.4f * Mathf.Cos(Mathf.DegToRad(mag)); // while closing, favour pointing the nose in
            if (score > bestScore) { bestScore = score; best = yaw; }
            if (sgn == _side) { if (score > bmyScore) { bmyScore = score; bestMy = yaw; } }
            else if (score > bheScore) { bheScore = score; bestHe = yaw; }
        }
        // The other broadside must win by more than 0.15 before the side flips. With four turrets,
        // one extra gun on the far side (0.25) flips it; equal coverage never does.
        if (bheScore > bmyScore + 0.15f) { _side = -_side; return bestHe; } // that broadside clearly covers more — change tack
        // Unless the switch test above passed, this keeps the current broadside's best yaw even
        // when the other side scored the single best yaw. 0 is returned only when dead ahead wins
        // outright.
        return best != 0 ? bestMy : 0f;
    }

    public NpcBrain(NpcProfile profile, NpcSpawn spawn, RaidWorldLayout world)
    {
        Profile = profile; _spawn = spawn;
        // Seeding by spawn id gives each ship the same patrol loop every run.
        var rng = new Random(spawn.Id);
        float r = spawn.Role == "patrol" ? 1500 : 350;
        for (int i = 0; i < 4; i++)
        {
            // The four waypoints are a quarter turn apart, each pushed up to one radian further
            // round, within ±100 height. The radius is 1500 for patrols and 350 otherwise.
            float a = i * Mathf.Tau / 4 + (float)rng.NextDouble();
            _waypoints.Add(spawn.Pos + new Vector3(Mathf.Cos(a) * r, ((float)rng.NextDouble() - 0.5f) * 200, Mathf.Sin(a) * r));
        }
        State = spawn.Role switch
        {
            "escort" => NpcState.Escort,
            "salvage" => NpcState.Salvage,
            _ => NpcState.Patrol
        };
    }

    public void OnAttacked(SimShip attacker)
    {
        // Id 0 is the "no target" value, so it never starts an attack. States not listed here are
        // not interrupted.
        if ((State is NpcState.Patrol or NpcState.Investigate or NpcState.Escort or NpcState.Salvage) && attacker.Id != 0)
        {
            _target = attacker.Id;
            _engagePos = EngageUnrecorded;
            State = NpcState.Attack;
        }
    }

    public void OnNoise(Vector3 pos)
    {
        if (State is NpcState.Patrol or NpcState.Escort)
        {
            _investigate = pos;
            State = NpcState.Investigate;
            _stateUntil = float.NaN; // set on first Think
        }
    }

    bool Hostile(SimShip other, RaidSim sim) =>
        !other.IsDebris && other.Faction != Profile.FactionId &&
        (other.IsNpc ? Profile.HostileTo.Contains(other.Faction) || sim.BaseOfTurret(other.Id)?.Rivals.Contains(Profile.FactionId) == true
                     : Profile.HostileTo.Contains("player"));

    public void Think(RaidSim sim, SimShip me)
    {
        // This is latched on the first Think, with a floor of 1 so hull fractions never divide by
        // zero.
        if (_maxHp <= 0f) _maxHp = Mathf.Max(me.Runtime.Stats.TotalMaxHp, 1f);
        // This sets the Investigate deadline that OnNoise could not set without sim time.
        if (float.IsNaN(_stateUntil)) _stateUntil = sim.Time + 30f;
        // Decisions run at 2 Hz; steering and fire below run every tick.
        if (sim.Time >= _nextThink)
        {
            _nextThink = sim.Time + 0.5f;
            Decide(sim, me);
            // CoreLayer runs after Decide, so its state change and target re-pick override
            // Decide's for this half-second.
            CoreLayer(sim, me);
            Visited.Add(State);
        }
        // Outputs are rebuilt every tick. Only Retreat boosts here; Escape sets Boost itself.
        FirePrimary = false; Aim = null; Boost = State == NpcState.Retreat;
        if (SteerCoreState(sim, me)) return;
        switch (State)
        {
            // If the target, leader or container is gone, the when clause fails and the ship falls
            // through to waypoint patrol until the next decision.
            case NpcState.Attack when sim.Ships.TryGetValue(_target, out var t):
                if (NavalTactics) NavalAttack(sim, me, t);
                else AttackSteer(me, t);
                break;
            case NpcState.Retreat when sim.Ships.TryGetValue(_target, out var away):
                SteerTo(me, me.Pos + (me.Pos - away.Pos).Normalized() * 1000, 1f);
                break;
            case NpcState.Investigate:
                SteerTo(me, _investigate, 0.6f);
                break;
            case NpcState.Escort when sim.Ships.TryGetValue(_leader, out var leader):
            {
                // The formation slot is in the leader's frame: 60 to the side (even Ids one side,
                // odd the other), 10 up and 40 aft.
                var spot = leader.Pos + leader.Basis * new Vector3(60f * (_spawn.Id % 2 == 0 ? 1 : -1), 10, 40);
                // Throttle ramps with distance: 0.1 within 30 units, full from 300.
                SteerTo(me, spot, Mathf.Clamp(me.Pos.DistanceTo(spot) / 300f, 0.1f, 1f));
                break;
            }
            case NpcState.Salvage when sim.Containers.TryGetValue(_salvageTarget, out var c):
                SteerTo(me, c.Pos, Mathf.Clamp(me.Pos.DistanceTo(c.Pos) / 400f, 0.05f, 0.7f));
                // Reaching within 60 units removes the container; the next decision sees it gone
                // and returns to Patrol.
                if (me.Pos.DistanceTo(c.Pos) < 60f) { sim.Containers.Remove(c.Id); _salvageTarget = 0; }
                break;
            default:
            {
                var wp = _waypoints[_wp];
                if (me.Pos.DistanceTo(wp) < 150f) _wp = (_wp + 1) % _waypoints.Count;
                SteerTo(me, wp, 0.4f);
                break;
            }
        }
    }

    /// <summary>Flares, retreat, target acquisition with a reaction delay and a warning hail, chase
    /// limits, and falling back to patrol, escort or salvage duty.</summary>
    void Decide(RaidSim sim, SimShip me)
    {
        // flares against a homing missile closing on me, staggered between ships
        if (sim.Difficulty >= 0.5f && me.Weapons.Any(w => w.Def.FireGroup == FireGroup.PointDefence)
            && sim.Projectiles.Any(p => p.Kind == 1 && p.Homing == me.Id && p.Pos.DistanceTo(me.Pos) < 1200f)
            && ((int)(sim.Time * 2f) + me.Id) % 3 == 0)
            me.FlareRequest = true;
        float hp = me.Runtime.Modules.Values.Sum(m => m.Hp) / _maxHp;
        // Only an attacking ship retreats, and a RetreatHpFraction of 0 disables retreat. Retreat
        // then locks out decisions for 20 s.
        if (Profile.RetreatHpFraction > 0f && hp < Profile.RetreatHpFraction && State == NpcState.Attack)
        {
            State = NpcState.Retreat;
            _stateUntil = sim.Time + 20f;
            return;
        }
        if (State == NpcState.Retreat && sim.Time < _stateUntil) return;

        SimShip? best = null;
        // The detection radius shrinks with low aggression: Aggression 0.5 gives 80% of
        // DetectRange.
        float bestDist = Profile.DetectRange * (0.6f + 0.4f * Profile.Aggression);
        foreach (var o in sim.Ships.Values)
        {
            if (o.Id == me.Id || !Hostile(o, sim) || o.ProtectedUntil > sim.Time || _ignoreUntil.GetValueOrDefault(o.Id) > sim.Time) continue;
            // don't pile onto a target that already has enough attackers
            if (_target != o.Id && sim.Ships.Values.Count(x => x.Brain is { } b && !ReferenceEquals(b, this) && b.AttackTarget == o.Id) >= Profile.MaxAttackersPerTarget) continue;
            float d = o.Pos.DistanceTo(me.Pos);
            if (d < bestDist) { bestDist = d; best = o; }
        }
        if (best is not null)
        {
            // The reaction delay is 1 s + 1.2 × ReactionDelay + 0.25 s per Id % 5; ReactionDelay
            // 0.5 with Id 7 gives 2.1 s. Each player is hailed at most once per brain.
            if (State != NpcState.Attack && _acquiring != best.Id)
            {
                _acquiring = best.Id;
                _acquireAt = sim.Time + 1f + Profile.ReactionDelay * 1.2f + me.Id % 5 * 0.25f;
                if (Profile.Warns && !best.IsNpc && _warned.Add(best.Id))
                    sim.NotifyCrew(best, me.Name + " hails you: turn back, this is our space.");
            }
            if (State == NpcState.Attack || sim.Time >= _acquireAt)
            {
                // The chase leash is measured from where the engagement began, which is recorded
                // when Attack begins.
                if (State != NpcState.Attack || float.IsNaN(_engagePos.X)) _engagePos = me.Pos;
                // While attacking, the nearest eligible hostile replaces the current target on
                // every decision.
                _target = best.Id;
                State = NpcState.Attack;
                if (me.Pos.DistanceTo(_engagePos) > Profile.ChaseRange)
                {
                    // chased too far from where the fight started — give up on this one for a while
                    _ignoreUntil[best.Id] = sim.Time + 25f;
                    State = NpcState.Patrol;
                    _target = 0;
                }
                return;
            }
            // During the reaction delay the ship flies toward the contact. Investigate lapses a
            // second after the ship would have engaged.
            _investigate = best.Pos;
            _target = best.Id;
            State = NpcState.Investigate;
            _stateUntil = _acquireAt + 1f;
            return;
        }
        // Losing all contacts resets the reaction delay, so a returning ship starts a fresh one.
        _acquiring = 0;
        if (State == NpcState.Attack && !sim.Ships.ContainsKey(_target)) State = NpcState.Patrol;
        // Attack drops at 1.6× DetectRange, the same factor CoreLayer uses to keep sight.
        if (State == NpcState.Attack && sim.Ships.TryGetValue(_target, out var t) && t.Pos.DistanceTo(me.Pos) > Profile.DetectRange * 1.6f)
            State = NpcState.Patrol;
        if ((State is NpcState.Investigate or NpcState.Retreat) && sim.Time > _stateUntil) State = NpcState.Patrol;
        if (_spawn.Role == "escort" && State == NpcState.Patrol)
        {
            // The leader is the first non-escort brain sharing this PoiId, or -1 when there is
            // none.
            if (!sim.Ships.ContainsKey(_leader))
                _leader = sim.Ships.Values.FirstOrDefault(s => s.Brain is { } b && !ReferenceEquals(b, this) && b._spawn.PoiId == _spawn.PoiId && b._spawn.Role != "escort")?.Id ?? -1;
            if (_leader >= 0) State = NpcState.Escort;
        }
        // This covers dedicated salvagers plus one patrol in three when the profile salvages; &&
        // binds before ||.
        if ((_spawn.Role == "salvage" || Profile.Salvages && _spawn.Role == "patrol" && _spawn.Id % 3 == 0) && State == NpcState.Patrol)
        {
            var c = sim.Containers.Values.Where(x => x.Pos.DistanceTo(me.Pos) < 3000f).OrderBy(x => x.Pos.DistanceTo(me.Pos)).FirstOrDefault();
            // With no container within 3000, the ship stays in Patrol.
            if (c is null) return;
            _salvageTarget = c.Id;
            State = NpcState.Salvage;
            return;
        }
        if (State == NpcState.Salvage && !sim.Containers.ContainsKey(_salvageTarget)) State = NpcState.Patrol;
    }

    /// <summary>Feed the core policy its perception and apply its decision as a state change: escape,
    /// call reinforcements, guard the escorted leader. Then search for a lost target and re-pick the
    /// attack target among the hostiles in detection range.</summary>
    private void CoreLayer(RaidSim sim, SimShip me)
    {
        var ai = Ai(sim);
        // Electronic warfare scales the sensor range for the core policy and the re-pick, not for
        // Decide's acquisition.
        float detect = Profile.DetectRange * sim.EwarOn(me).SensorRangeMultiplier;
        // In sight means the target exists, isn't debris and is within 1.6× the scaled detect
        // range.
        bool inDetect = sim.Ships.TryGetValue(_target, out var vis) && !vis.IsDebris && vis.Pos.DistanceTo(me.Pos) <= detect * 1.6f;
        if (inDetect) { _lastSeenPos = vis.Pos; _lastSeenAt = sim.Time; _lostTarget = _target; }
        // escort the hull of my pack leader (the non-escort spawn of the same point of interest)
        if (_spawn.Role == "escort" && !sim.Ships.ContainsKey(_leader))
            _leader = sim.Ships.Values.FirstOrDefault(s => s.Brain is { } b && !ReferenceEquals(b, this) && b._spawn.PoiId == _spawn.PoiId && b._spawn.Role != "escort")?.Id ?? -1;
        var leader = _spawn.Role == "escort" && sim.Ships.TryGetValue(_leader, out var lead) ? lead : null;
        // An EscortRadius of 0 or less means 800.
        float escortR = ai.EscortRadius > 0f ? ai.EscortRadius : 800f;
        var guard = leader is null ? null : sim.Ships.Values
            .Where(o => Hostile(o, sim) && o.ProtectedUntil <= sim.Time && o.Pos.DistanceTo(leader.Pos) < escortR)
            .OrderBy(o => o.Pos.DistanceTo(leader.Pos)).FirstOrDefault();
        var (reinforcements, reinforceSince) = sim.ReinforceState(Profile.FactionId, Group);
        // Time since seen starts near 999 s before any sighting, and distance is float.MaxValue
        // with no visible target.
        var perception = new Brarato.Core.Gameplay.NpcPerception(
            me.Runtime.Modules.Values.Sum(m => m.Hp) / Mathf.Max(_maxHp, 1f), _lostTarget != 0 && sim.Ships.ContainsKey(_lostTarget),
            inDetect, sim.Time - _lastSeenAt, vis?.Pos.DistanceTo(me.Pos) ?? float.MaxValue,
            leader is not null, guard is not null, ThreatRatio(sim, me), reinforcements, reinforceSince,
            State == NpcState.Salvage);
        var choice = Brarato.Core.Gameplay.NpcBrain.Decide(ref perception, ai);
        CoreBehaviour = choice.Behaviour;
        switch (choice.Behaviour)
        {
            case Brarato.Core.Gameplay.NpcBehaviour.Escape:
                // The clear timer resets only on entering Escape, not on every repeated decision.
                if (State != NpcState.Escape) { State = NpcState.Escape; _clearSince = -1f; }
                return;
            case Brarato.Core.Gameplay.NpcBehaviour.Reinforce:
                // Reinforcements are called only with a known target to send them at.
                if (choice.CallReinforcements && vis is not null) sim.CallReinforcements(me, this, vis, ai.ReinforcementCount);
                break;
            case Brarato.Core.Gameplay.NpcBehaviour.ProtectCargo:
                // Guard duty overrides the re-pick below: attack whatever is nearest the leader.
                if (guard is not null) { _target = guard.Id; if (State != NpcState.Attack) _engagePos = EngageUnrecorded; State = NpcState.Attack; return; }
                if (State == NpcState.Attack && leader is not null && vis is not null && vis.Pos.DistanceTo(leader.Pos) > escortR * 1.5f)
                    State = NpcState.Escort;
                return;
        } // other behaviours: the per-tick target selection below keeps its retarget authority
        // while my quarry hides at the last contact point I sweep a small area, not sit waiting
        if (State == NpcState.Patrol && _lostTarget != 0 && sim.Ships.ContainsKey(_lostTarget) && !inDetect
            && sim.Time - _lastSeenAt < ai.SearchSeconds)
        { State = NpcState.Search; _searchUntil = _lastSeenAt + ai.SearchSeconds; _searchWp = 0; }
        else if (State == NpcState.Search && (inDetect || sim.Time > _searchUntil || !sim.Ships.ContainsKey(_lostTarget)))
        { if (inDetect) { _target = _lostTarget; State = NpcState.Attack; } else { State = NpcState.Patrol; _lostTarget = 0; } }
        if (State == NpcState.Attack && vis is not null) // re-pick the target among the hostiles in detection range
        {
            // traits are readings — only the arbitration (the one judgement call) lives in core.
            var candidates = new List<(SimShip Hostile, Brarato.Core.Gameplay.TargetInfo Info)>();
            // Size is relative to my own max hull and clamped, so a target twice my size still
            // reads 1.
            float maxHp = Mathf.Max(me.Runtime.Stats.TotalMaxHp, 1f);
            foreach (var o in sim.Ships.Values)
            {
                float d = o.Pos.DistanceTo(me.Pos);
                if (o.Id == me.Id || !Hostile(o, sim) || o.ProtectedUntil > sim.Time || d > detect) continue;
                candidates.Add((o, new Brarato.Core.Gameplay.TargetInfo(
                    sim.CombatantOf(o), d,
                    o.Brain?.AttackTarget == me.Id || ((o.Id == _target) && sim.Time - me.LastHullDamageAt < 3f),
                    Mathf.Clamp(o.Runtime.Stats.TotalMaxHp / maxHp, 0f, 1f), o.CargoUsed() > 0.5f,
                    o.Runtime.Modules.Values.Sum(m => m.Hp) / Mathf.Max(o.Runtime.Stats.TotalMaxHp, 1f))));
            }
            if (Brarato.Core.Gameplay.Engagement.PickTarget(Profile.FactionId, Ai(sim), candidates.Select(c => c.Info), sim.Mode,
                    Common.GameData.Content.Factions) is { } picked)
            {
                int picked_id = (int)picked.Who.EntityId;
                if (picked_id != _target) { _target = picked_id; }
            }
        }
    }

    float _lastShield = -1f;
    int _lostTarget;
    /// <summary>
    /// This is counted from the last sighting, so a search lasts SearchSeconds after contact was
    /// lost, not after the search began.
    /// </summary>
    float _searchUntil;
    /// <summary>
    /// 0 is the sighting point itself; 1–4 are the corners around it.
    /// </summary>
    int _searchWp;
    Vector3 _lastSeenPos;

    /// <summary>Hostile against friendly hull strength nearby; two nearly-empty ships don't muster the whole station.</summary>
    float ThreatRatio(RaidSim sim, SimShip me)
    {
        float hostile = 0f, friendly = 0f;
        foreach (var o in sim.Ships.Values)
        {
            if (o.IsDebris || o.Pos.DistanceTo(me.Pos) > ThreatRange) continue;
            if (o.Faction == me.Faction && o.IsNpc) friendly += o.Runtime.Stats.TotalMaxHp;
            else if (Hostile(o, sim) && o.ProtectedUntil <= sim.Time) hostile += o.Runtime.Stats.TotalMaxHp;
        }
        // This compares max hulls, not current hp, and gives 0 with no friendlies in range. For
        // example, 3000 hostile against 1500 friendly gives 2.
        return friendly <= 0f ? 0f : hostile / friendly;
    }

    /// <summary>
    /// Steering for the two core-driven states. Returns false when this state should keep the regular
    /// steering below. Escape steers off the nearest hostile and leaves the raid once the space
    /// behind has stayed clear long enough.
    /// </summary>
    bool SteerCoreState(RaidSim sim, SimShip me)
    {
        switch (State)
        {
            case NpcState.Search: // fly to the last sighting, then sweep the corners around it, until bored
            {
                var baseP = _lastSeenPos;
                // The corners in order are (-600,+600), (+600,-600), (-600,-600) and (+600,+600)
                // in x and z.
                var wp = _searchWp == 0 ? baseP : baseP + new Vector3(_searchWp % 2 == 0 ? 600 : -600, 0, _searchWp % 4 < 2 ? 600 : -600);
                // This cycles 1→2→3→4→1, so the sighting point is visited only once.
                if (me.Pos.DistanceTo(wp) < 150) _searchWp = _searchWp % 4 + 1;
                SteerTo(me, wp, 0.6f);
                return true;
            }
            case NpcState.Escape:
            {
                var threat = sim.Ships.Values.Where(o => Hostile(o, sim)).OrderBy(o => o.Pos.DistanceSquaredTo(me.Pos)).FirstOrDefault();
                Boost = me.Power.CanBoost;
                if (threat is null || threat.Pos.DistanceTo(me.Pos) > EscapeClearRange)
                {
                    // This runs every tick. The timer keeps its start while the space stays clear
                    // and resets when a hostile comes within range.
                    _clearSince = _clearSince < 0 ? sim.Time : _clearSince;
                    if (sim.Time - _clearSince > EscapeClearSeconds) { sim.NpcEscaped(me); return true; }
                }
                else _clearSince = -1f;
                // With no hostile left, the ship holds its current heading.
                var away = threat is null ? me.Basis * Vector3.Forward : (me.Pos - threat.Pos).Normalized();
                SteerTo(me, me.Pos + away * 2000f, 1f);
                return true;
            }
        }
        return false;
    }

    void AttackSteer(SimShip me, SimShip t)
    {
        // standoff distance from the generated profile
        float preferred = Profile.PreferredRange;
        float myGun = me.Weapons.Count > 0 ? me.Weapons.Max(w => w.Def.ProjectileSpeed) : 1000f;
        float myRange = me.Weapons.Count > 0 ? me.Weapons.Max(w => w.Def.Range) : 1500f;
        float dist = me.Pos.DistanceTo(t.Pos);
        var aim = RaidSim.Intercept(me.Pos, t.Pos, t.Vel - me.Vel, myGun);
        Aim = aim;
        // aim jitter grows with range and with how hard the target is jinking (its acceleration);
        // a freighter holding course is easier to hit than a weaving fighter.
        var tAccel = (t.Vel - _lastTargetVel) / (1f / 60f);
        _lastTargetVel = t.Vel;
        // This assumes a 60 Hz tick. The jinking estimate (accel / 25, capped at 2.5) is smoothed
        // 5% per tick, so jitter can grow to 3.5× base.
        _maneuver = Mathf.Lerp(_maneuver, Mathf.Clamp(tAccel.Length() / 25f, 0f, 2.5f), 0.05f);
        // For example, AimError 3° at range 1000 on a steady target gives 3 × 0.33 × 1.4 ≈ 1.39°.
        JitterRad = Mathf.DegToRad(Profile.AimError) * 0.33f * (0.6f + 0.4f * dist / 500f) * (1f + _maneuver);

        float gap = dist - preferred;
        // Beyond 1.3× the standoff, the ship drives in only while stopping distance is under 70%
        // of the gap; a standoff of 800 at distance 2000 gives 0.8. Inside that, it backs off at
        // -0.3 below 0.6× or creeps at 0.1.
        float throttle = dist > preferred * 1.3f ? (me.Telemetry.StoppingDistance < gap * 0.7f ? Mathf.Clamp(gap / 1500f, 0.25f, 1f) : 0f)
            // circle at standoff, deterministically side-stepping so the two ships orbit instead of stacking
            : (dist < preferred * 0.6f ? -0.3f : 0.1f);
        float strafe = dist < preferred * 1.3f ? (me.Id % 2 == 0 ? 0.2f : -0.2f) : 0f;
        Steer(me, aim, throttle, strafe);

        var nose = me.Basis * Vector3.Forward;
        float arc = me.Weapons.Count > 0 ? Mathf.DegToRad(me.Weapons.Max(w => Mathf.Max(w.Def.ArcDegrees, 4f))) : 0.1f;
        FirePrimary = dist < myRange * 0.95f && (nose.AngleTo(aim) < arc || me.Weapons.Any(w => w.Turret));
    }

    void SteerTo(SimShip me, Vector3 target, float throttle)
    {
        var toDir = target - me.Pos;
        // Within 1 unit the ship brakes instead of normalizing a near-zero vector.
        if (toDir.LengthSquared() < 1f) { Input = new FlightInput { Brake = true }; return; }
        Steer(me, toDir.Normalized(), throttle, 0f);
    }

    /// <summary>Rate command as a [-1,1] fraction of the maximum turn rate: the rate from which this
    /// hull's torque authority can still stop on the remaining error (with a 0.7 margin).</summary>
    static float RateCmd(SimShip me, int axis, float err)
    {
        var s = me.Runtime.Stats;
        float torque = axis == 0 ? s.TorqueAuthority.X : axis == 1 ? s.TorqueAuthority.Y : s.TorqueAuthority.Z;
        float inertia = axis == 0 ? s.Inertia.X : axis == 1 ? s.Inertia.Y : s.Inertia.Z;
        // Zero inertia falls back to 1 rad/s².
        float maxAcc = inertia > 0f ? torque / inertia : 1f; // rad/s²
        // This is the fastest rate that can still stop on the error using 70% of the torque: 2
        // rad/s² and 0.5 rad give √1.4 ≈ 1.18 rad/s, then divided by MaxTurnRate.
        float rateFrac = Mathf.Sqrt(2 * maxAcc * 0.7f * Mathf.Abs(err)) * Mathf.Sign(err) / GameFlight.Tuning.MaxTurnRate;
        return Mathf.Clamp(rateFrac, -1f, 1f);
    }

    void Steer(SimShip me, Vector3 dirWorld, float throttle, float strafe)
    {
        if (NavalTactics) { NavalSteer(me, dirWorld, throttle, strafe); return; }
        var inv = me.Basis.Inverse();
        var local = inv * dirWorld;
        // Godot forward is -Z, so both errors are zero dead ahead.
        float yawErr = Mathf.Atan2(-local.X, -local.Z);
        float pitchErr = Mathf.Atan2(local.Y, -local.Z);
        var up = inv * Vector3.Up;
        // The roll error brings world up back to local up, levelling the ship.
        float rollErr = Mathf.Atan2(-up.X, up.Y);
        // Keep translating while turning only slightly; forward thrust fades out as the heading error grows.
        float translate = Mathf.Clamp(1f - (Mathf.Abs(yawErr) + Mathf.Abs(pitchErr)) / 1.2f, 0f, 1f);
        // Rotate is in [-1,1] fractions of the maximum turn rate
        Input = new FlightInput
        {
            Rotate = new(RateCmd(me, 0, pitchErr), RateCmd(me, 1, yawErr), RateCmd(me, 2, rollErr)),
            Translate = new System.Numerics.Vector3(strafe, 0, -throttle * (throttle > 0 ? translate : 1f))
        };
    }

    void NavalSteer(SimShip me, Vector3 dirWorld, float throttle, float lateral)
    {
        // A zero direction gives all-zero orders.
        if (dirWorld.LengthSquared() < 1e-6f) { Input = Telegraphs.Orders(0, 0, 0, 0, 0, 0); return; }
        dirWorld = dirWorld.Normalized();
        var (yawSetpoint, setpointUp) = ShipComputer.SteerOrders(ref me.State, ShipGeometry.N(dirWorld), me.Runtime.Stats, GameFlight.Tuning, 1f);
        // Pitch only when the direction is steeply up or down.
        float pitch = Mathf.Abs(dirWorld.Y) > 0.75f ? Mathf.Sign(dirWorld.Y) * Mathf.Clamp((Mathf.Abs(dirWorld.Y) - 0.75f) / 0.2f, 0f, 1f) : 0f;
        float aimAngle = (me.Basis * Vector3.Forward).AngleTo(dirWorld);
        // Throttle eases with aim error: 0.8 rad off halves it, with a floor of 0.25. Reverse
        // throttle isn't scaled.
        if (throttle > 0f) throttle *= Mathf.Clamp(1f - aimAngle / 1.6f, 0.25f, 1f); // ease off while still turning toward the direction
        // Reverse is capped at half power.
        Input = Telegraphs.Orders(Mathf.Clamp(throttle, -0.5f, 1f), yawSetpoint, pitch, setpointUp, Mathf.Clamp(lateral, -1f, 1f), 0f);
    }

    /// <summary>Main-battery weapon: not a utility, not a missile, not in the utility or point-defence fire group.</summary>
    static bool IsGunWeapon(SimWeapon w) => !w.Utility && w.Def.Guidance != WeaponGuidance.Missile && w.Def.FireGroup is not (FireGroup.Utility or FireGroup.PointDefence);
    /// <summary>Longest reach among the ship's *operational* gun mounts.</summary>
    static float GunRange(SimShip s)
    {
        // This is 0 when no gun mount works, which disables the range-advantage logic.
        float r = 0;
        foreach (var w in s.Weapons)
            if (IsGunWeapon(w) && s.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.IsOperational) r = Mathf.Max(r, w.Def.Range);
        return r;
    }

    void NavalAttack(RaidSim sim, SimShip me, SimShip t)
    {
        _now = sim.Time;
        var guns = me.Weapons.Where(IsGunWeapon).ToList();
        int turretGuns = guns.Count(w => w.Turret);
        int fixedGuns = guns.Count - turretGuns;
        float myGun = guns.Count > 0 ? guns.Max(w => w.Def.ProjectileSpeed) : 1000f;
        float myRange = guns.Count > 0 ? guns.Max(w => w.Def.Range) : 1500f;
        float dist = me.Pos.DistanceTo(t.Pos);
        var aim = RaidSim.Intercept(me.Pos, t.Pos, t.Vel - me.Vel, myGun > 0 ? myGun : 1000f);
        Aim = aim;
        // aim jitter scaled by the target's (relative) acceleration.
        var tAccel = (t.Vel - _lastTargetVel) / (1f / 60f);
        _lastTargetVel = t.Vel;
        _maneuver = Mathf.Lerp(_maneuver, Mathf.Clamp(tAccel.Length() / 25f, 0f, 2.5f), 0.05f);
        JitterRad = Mathf.DegToRad(Profile.AimError) * 0.33f * (0.6f + 0.4f * dist / 500f) * (1f + _maneuver);
        // am I under fire? Shields draining and new hull hits tell me.
        float shield = me.Runtime.ShieldHp;
        // Under fire means a hull hit in the last 0.5 s or a shield drop of more than 0.01 since
        // the last tick, and it holds for 5 s. _lastShield starts at -1, so the first reading is
        // only stored.
        if (sim.Time - me.LastHullDamageAt < 0.5f || (_lastShield >= 0f && shield < _lastShield - 0.01f)) _underFireUntil = sim.Time + 5f;
        _lastShield = shield;
        bool underFire = _underFireUntil > sim.Time;
        // Above difficulty 0.35, every ship uses at least the tier-2 tactics.
        int tier = sim.Difficulty >= 0.35f
            ? Math.Max(2, sim.NpcProfileD.ShipTier)
            : sim.NpcProfileD.ShipTier;
        float hull = me.Runtime.Modules.Values.Sum(m => m.Hp) / Mathf.Max(_maxHp, 1f); // hull fraction left
        // Standoff starts from the generated profile and is bounded by my own gun range.
        float ownPreferred = Profile.PreferredRange;
        float engagement = GunRange(t);
        // When my guns clearly outrange the target's, hold just beyond its reach.
        bool rangeAdvantage = tier >= 2 && engagement > 0 && myRange > engagement * 1.15f;
        if (rangeAdvantage)
            ownPreferred = Mathf.Max(ownPreferred, engagement * 1.08f); // hold the edge of MY envelope — past theirs
        else if (tier >= 2 && me.Runtime.Stats.Mass < t.Runtime.Stats.Mass * 0.5f)
            ownPreferred *= 0.75f; // much lighter than the opponent: close inside their guns — short strike runs
        if (hull < 0.5f) ownPreferred *= 1.35f; // badly damaged: hold off further
        // This cap is applied last, so no modifier above can push the standoff past 90% of my
        // longest gun.
        ownPreferred = Mathf.Min(ownPreferred, myRange * 0.9f);
        NavalPreferredRange = ownPreferred;
        float gap = dist - ownPreferred;
        // With a range advantage the close limit is 0.92, just under the standoff. Against a reach
        // of 1000 the standoff is 1080, and backing off starts at 993.6, just inside their guns.
        bool farOut = dist > ownPreferred * 1.3f, tooClose = dist < ownPreferred * (rangeAdvantage ? 0.92f : 0.6f);
        var to = t.Pos - me.Pos;
        var flat = new Vector3(to.X, 0, to.Z);
        // If the target is straight above or below, the ship falls back to its own nose.
        var flatDir = flat.LengthSquared() > 1f ? flat.Normalized() : me.Basis * Vector3.Forward;
        float angle = 0f;
        Vector3 heading;
        // This branch is also taken with no guns at all.
        if (fixedGuns >= turretGuns)
        {
            // fixed guns: point at the target; under fire, snake around it instead of flying straight in
            heading = aim;
            if (tier >= 2 && underFire)
            {
                bool wideTurrets = turretGuns > 0 && guns.Where(w => w.Turret).All(w => w.Def.ArcDegrees >= 60f);
                float straightFor = wideTurrets ? 3.5f : 3f;
                float angledFor = wideTurrets ? 2.5f : 2f;
                // Snaking alternates a straight leg (3 s, or 3.5 s with wide turrets) and an
                // angled leg (2 s, or 2.5 s), offset by 0.3 s per Id % 3. The side flips at the
                // start of each angled leg.
                if (sim.Time >= _snakeAt)
                {
                    _angled = !_angled;
                    _snakeAt = sim.Time + (_angled ? angledFor : straightFor) + me.Id % 3 * 0.3f;
                    if (_angled) _snake = -_snake;
                }
                // Beyond 1.6× the standoff, the angled heading is kept on straight legs too.
                if (_angled || dist > ownPreferred * 1.6f)
                {
                    angle = (wideTurrets ? 30f : 25f) * _snake;
                    heading = aim.Rotated(Vector3.Up, Mathf.DegToRad(angle)).Normalized();
                }
            }
        }
        else
        {
            // turrets: present the broadside that brings the most guns to bear
            angle = BestTurretAngle(me, guns, to, underFire, farOut);
            heading = flatDir.Rotated(Vector3.Up, Mathf.DegToRad(angle));
            // Elevation is clamped to ±0.6 so the broadside heading never climbs or dives steeply.
            heading = new Vector3(heading.X, Mathf.Clamp(to.Normalized().Y, -0.6f, 0.6f), heading.Z).Normalized();
        }
        // with a loaded missile launcher in range, periodically turn nose-on to launch
        var missile = me.Weapons.FirstOrDefault(w => w.Def.Guidance == WeaponGuidance.Missile && !w.Utility
            && (w.Def.AmmoItemId == null || me.Ammo.GetValueOrDefault(w.Def.AmmoItemId) > 0));
        // The missile window is 5 s out of every 15, phase-shifted by 1.7 s per Id so launchers
        // don't all turn in together.
        if (missile is not null && dist < missile.Def.Range * 0.9f && Mathf.PosMod(sim.Time + me.Id * 1.7f, 15f) < 5f)
        {
            heading = aim;
            angle = 0f;
        }
        NavalAngleDeg = angle;
        // This follows the same approach rule as AttackSteer, but scaled over 1200 and creeping at
        // 0.05 instead of stopping; too close reverses at -0.5.
        float throttle = farOut ? (me.Telemetry.StoppingDistance < gap * 0.7f ? Mathf.Clamp(gap / 1200f, 0.25f, 1f) : 0.05f) : tooClose ? -0.5f : (fixedGuns >= turretGuns ? 0.05f : 0.2f);
        float lateral = 0f;
        if (!farOut && fixedGuns >= turretGuns)
            lateral = (me.Id % 2 == 0 ? 1f : -1f) * (tier >= 2 ? 0.7f : 0.35f);
        NavalSteer(me, heading, throttle, lateral);

        var nose = me.Basis * Vector3.Forward;
        float arc = me.Weapons.Count > 0 ? Mathf.DegToRad(me.Weapons.Max(w => Mathf.Max(w.Def.ArcDegrees, 4f))) : 0.1f;
        // Any turret gun lets the ship fire regardless of the nose. The arc test uses every
        // weapon, missiles included.
        FirePrimary = dist < myRange * 0.95f && (nose.AngleTo(aim) < arc || turretGuns > 0);
    }
}
