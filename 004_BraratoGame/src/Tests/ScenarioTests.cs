/*
 * Runs RaidSim scenarios end to end and reports each outcome to a TestRunner as a named check with
 * a detail string. NewSim builds a fresh sim from a fixed manifest: three players and two starter
 * ships, a gunship crewed by P1 and P3 and a prospector flown by P2. The scenarios then drive the
 * sim with Run or Step, reposition ships with Place, and inspect ships, players and the final
 * RaidResult. Each scenario creates its own sim, so the fixed GUIDs are the only state they share.
 * Run(TestRunner) is the entry point: it calls every scenario and several other scenario classes
 * in a fixed order, awaiting the async ones. SpawnCensus and HitRate are internal so that other
 * scenario classes can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Scenario tests that need a live <see cref="RaidSim"/>: NPC combat resolution, battle debris,
/// collisions, timeout and outage-spool resend. No Godot node tree — RaidSim is pure C#.
/// </summary>
public static class ScenarioTests
{
    /// <summary>
    /// Fixed ids let every fresh sim, and its RaidResult rows, be searched for the same players and
    /// ships. P1 to P3 are players, and Gunship and Prospector are the manifest ship ids.
    /// </summary>
    static readonly System.Guid P1 = System.Guid.Parse("cccccccc-0000-0000-0000-000000000001");
    static readonly System.Guid P2 = System.Guid.Parse("cccccccc-0000-0000-0000-000000000002");
    static readonly System.Guid P3 = System.Guid.Parse("cccccccc-0000-0000-0000-000000000003");
    static readonly System.Guid Gunship = System.Guid.Parse("dddddddd-0000-0000-0000-00000000000a");
    static readonly System.Guid Prospector = System.Guid.Parse("dddddddd-0000-0000-0000-00000000000b");

    /// <summary>
    /// Run and HitRate turn seconds into step counts with this, so 2 s becomes about 120 Step
    /// calls. Eva also passes it to the crew and EVA motors.
    /// </summary>
    const float Tick = 1f / 60f;

    /// <summary>
    /// Returns a Clone of the content blueprint, because AddAdjacent adds modules to whatever
    /// blueprint it is given.
    /// </summary>
    static Blueprint Starter(string id) => GameData.Content.Blueprints[id].Blueprint.Clone();

    /// <summary>Adds a module on the first free cell adjacent to the fit (validator-gated).</summary>
    static void AddAdjacent(Blueprint bp, string moduleId)
    {
        // Tries every existing module and every direction in order, and the first candidate that
        // passes validation wins.
        foreach (PlacedModule p in bp.Modules.ToList())
            foreach (Direction d in Directions.All)
            {
                // Each candidate is tried on a throwaway clone, so a rejected spot leaves bp
                // unchanged. Only overlap and disconnected findings block a spot; any other
                // finding is ignored.
                Blueprint trial = bp.Clone();
                // A candidate sits two grid units from an existing module along one direction, for
                // example (2,0,0) for a module at the origin and +X.
                trial.Add(moduleId, p.Position + Directions.ToInt3(d) * 2, 0);
                ValidationReport report = ShipValidator.Validate(trial, GameData.Modules);
                bool blocked = report.Has("overlap") || report.Has("disconnected");
                if (!blocked) { bp.Add(moduleId, p.Position + Directions.ToInt3(d) * 2, 0); return; }
            }
        // This is reached only when every neighbour of every module is blocked.
        throw new System.InvalidOperationException("no free spot for " + moduleId);
    }

    /// <summary>
    /// Builds the shared scenario manifest and adds salvage_tool to the prospector's blueprint.
    /// Raid and seed are the same on every call but raidId is new. minutes and difficulty go
    /// straight into the manifest, and FastExtraction shortens extraction so that flows finish
    /// within seconds.
    /// </summary>
    static RaidSim NewSim(int minutes = 25, float difficulty = 1f)
    {
        Blueprint gunship = Starter("starter_gunship_bastion");
        Blueprint dart = Starter("starter_prospector");
        AddAdjacent(dart, "salvage_tool");
        System.Guid raidId = System.Guid.NewGuid();
        // Order() sorts the raid keys, so the chosen raid does not depend on dictionary order.
        string raid = GameData.Content.Raids.Keys.Order().First();
        const long seed = 4242;
        RaidSim sim = new(new RaidManifest(raidId, raid, seed, "local",
            [
                new ManifestPlayer(P1, "Ace", null),
                new ManifestPlayer(P2, "Scav", null),
                new ManifestPlayer(P3, "Wrench", null),
            ],
            [
                new ManifestShip(Gunship, P1, "Bastion", gunship, new Dictionary<int, float>(),
                    [new ItemStack("repair_kit", 2), new ItemStack("jump_fuel_cell", 2)],
                    [new ItemStack("ammo_autocannon", 300)],
                    [
                        new CrewAssignment(P1, CrewStation.Pilot),
                        new CrewAssignment(P3, CrewStation.Engineer),
                    ]),
                new ManifestShip(Prospector, P2, "Scrapper", dart, new Dictionary<int, float>(),
                    [new ItemStack("jump_fuel_cell", 2)], new List<ItemStack>(),
                    [new CrewAssignment(P2, CrewStation.Pilot)]),
            ],
            System.DateTimeOffset.UtcNow, minutes, difficulty), Encoding.UTF8.GetBytes("scenario"), null)
        {
            // Fast extraction for scenario sims so the flow completes in seconds
            FastExtraction = true,
        };
        // Move NPC spawns far away from the raid insertion area so tests that
        // place their own NPCs aren't disturbed by the raid's.
        // Skip any player-controlled ships — those stay at their insertion point.
        foreach (SimShip ss in sim.Ships.Values.Where(s => s.IsNpc))
            ss.State.Position = ShipGeometry.N(new Vector3(60000, 0, 60000) + Vector3.One * ss.Id * 400f);
        // Player ships keep their insertion points. Each NPC ends up at (60000, 0, 60000) plus
        // Id*400 on every axis, so Id 5 lands at (62000, 2000, 62000) and distinct Ids do not
        // stack.
        return sim;
    }

    /// <summary>
    /// Destroys the ship of the first seated player and follows its crew. It checks spawn
    /// protection before the kill and that the crew eject alive. Then one crew member gives up and
    /// is killed at once, and any others are killed when their oxygen runs out. Finally the ship
    /// must be Lost and every crew member Killed in the result.
    /// </summary>
    static void ShipLoss(TestRunner t)
    {
        // ── Scenario 1: EVA ejection — humans eject on destruction and survive ──
        // NewSim() itself moves every NPC to (60000+, 60000+) so none are near
        // the raid spawn.
        RaidSim sim = NewSim(25, difficulty: 1f);
        sim.JoinLocal(P1);
        sim.JoinLocal(P2);
        sim.JoinLocal(P3);
        // Which ship this picks depends on player order. crew then collects everyone seated on
        // that ship.
        SimPlayer seated = sim.Players.Values.First(p => p.ShipEntity != 0);
        SimShip gun = sim.Ships[seated.ShipEntity];
        System.Guid lostShip = gun.ShipId;
        Place(gun, new Vector3(0, 5000f, 0));
        List<SimPlayer> crew = sim.Players.Values.Where(p => p.ShipEntity == gun.Id).ToList();
        // Read before any step, so ProtectedUntil must already be at least 14.99 when the ship
        // spawns.
        bool protectedBeforeKill = gun.ProtectedUntil >= 14.99f;
        // Measures the generated spawn points rather than the NPC ships NewSim moved, so it checks
        // world generation. With no NPC spawns it is float.MaxValue, which passes the 3199 m
        // check.
        float nearestNpcSpawnToRaid = sim.World.NpcSpawns.Count == 0 ? float.MaxValue :
            sim.World.NpcSpawns.Min(n => sim.World.PlayerSpawns.Min(s => s.DistanceTo(n.Pos)));
        sim.DestroyShip(gun, null);
        // Ejected means still alive (Outcome null) and no longer aboard (ShipEntity 0). An empty
        // crew fails this check.
        bool ejected = crew.Count > 0 && crew.All(p => p.Outcome == null && p.ShipEntity == 0);
        Run(sim, 2f);
        // Oxygen is read after 2 s and must already be below 90, showing it drains while in EVA.
        float oxygenAfterShort = crew.Count > 0 ? crew[0].Oxygen : 0f;
        // Give-up kills immediately; oxygen exhaustion kills after ~90 s.
        sim.PlayerAction(crew[0], ActionKind.LeaveRaid, 0, 0);
        bool giveUpKilled = crew[0].Outcome == PlayerOutcome.Killed;
        // Starts true, so with a single crew member only the give-up path is checked.
        bool oxygenOut = true;
        if (crew.Count > 1)
        {
            // Fast-forward — drains the rest of the 90 s budget.
            Run(sim, 90f);
            oxygenOut = crew[1].Outcome == PlayerOutcome.Killed;
        }
        // Finish produces Result. The lookups below use ?. so a missing result or row turns the
        // check false.
        sim.Finish("scenario");
        bool shipLost = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == lostShip)?.Outcome == ShipOutcome.Lost;
        bool killed = crew.All(p => sim.Result?.Players.FirstOrDefault(r => r.PlayerId == p.PlayerId)?.Outcome == PlayerOutcome.Killed);
        t.Report("scenario.ship_loss_eva",
            ejected && oxygenAfterShort < 90f
            && giveUpKilled && oxygenOut && shipLost && killed && protectedBeforeKill
            && nearestNpcSpawnToRaid >= 3199f,
            $"crew {crew.Count} ejected={ejected}; oxygen after 2 s {oxygenAfterShort:0.0} s; give-up → killed={giveUpKilled}; " +
            $"oxygen out → killed={oxygenOut}; result ship={sim.Result?.Ships.FirstOrDefault(s => s.ShipId == lostShip)?.Outcome} " +
            $"players killed={killed}; spawn protection={protectedBeforeKill}; nearest NPC spawn {nearestNpcSpawnToRaid:0} m");
    }

    /// <summary>Landmark salvage: salvaging the richest site yields its table items into the ship, the site runs
    /// empty and gives nothing more, and the loot lands in the raid result.</summary>
    static void LandmarkSalvage(TestRunner t)
    {
        // P1 also joins, although only P2's prospector does the salvaging.
        RaidSim sim = NewSim(25, difficulty: 1f);
        sim.JoinLocal(P1);
        SimPlayer p2 = sim.JoinLocal(P2);
        SimShip prospector = sim.ShipByShipId(Prospector)!;
        if (sim.World.SalvageSites.Count == 0)
        {
            t.Report("scenario.landmark_salvage", false, "no salvage sites generated");
            return;
        }
        // Picks the site with the most charges, so the run salvages as many items as possible.
        SalvageSite site = sim.World.SalvageSites.OrderByDescending(s => s.Charges).First();
        Vector3 anchor = sim.World.Pois.First(o => o.Id == site.PoiId).Pos;
        // Points from the POI anchor out to the site. If the two coincide, the normalized zero
        // vector fails the 0.5 length test and Up is used instead.
        Vector3 owner = site.Pos - anchor;
        Vector3 dir = (owner.Normalized()).LengthSquared() < 0.5f ? Vector3.Up : owner.Normalized();
        // Parks the prospector just outside the site: site radius plus ship radius plus 40 m.
        Place(prospector, site.Pos + dir * (site.Radius + prospector.Radius + 40f));
        // A ProtectedUntil of 1e9 keeps the ship protected for the whole run.
        prospector.ProtectedUntil = 1e9f;
        // Copies the cargo so the gain can be measured as a per-item difference later.
        Dictionary<string, int> before = prospector.Cargo.ToDictionary(kv => kv.Key, kv => kv.Value);

        // A site is addressed by its id plus 1<<24 (16777216), so site 3 becomes 16777219. The
        // same key indexes SiteCharges below.
        int target = (1 << 24) + site.Id;
        sim.PlayerAction(p2, ActionKind.Salvage, target, 0);
        // Allows 4 s per charge plus 3 s, so a 5-charge site gets 23 s.
        Run(sim, site.Charges * 4f + 3f);
        // Keeps only items whose count rose, mapped to the size of the rise.
        Dictionary<string, int> gained = prospector.Cargo
            .Where(kv => kv.Value > before.GetValueOrDefault(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value - before.GetValueOrDefault(kv.Key));
        // The site counts as exhausted only if its SiteCharges entry is exactly 0 and the ship has
        // cleared its salvage target. A missing entry reads as -1 and fails.
        bool exhausted = sim.SiteCharges.GetValueOrDefault(target, -1) == 0 && prospector.SalvageTarget == 0;
        sim.PlayerAction(p2, ActionKind.Salvage, target, 0);
        Run(sim, 5f);
        // A second salvage order on the empty site must not change the total gain.
        bool noMoreAfter = prospector.Cargo.Where(kv => kv.Value > before.GetValueOrDefault(kv.Key))
            .Sum(kv => kv.Value - before.GetValueOrDefault(kv.Key)) == gained.Values.Sum();
        sim.Finish("scenario");
        ShipRaidResult? res = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == Prospector);
        // Every gained item must appear in the result cargo with at least the gained count.
        bool inResult = res != null && gained.All(g => res.Cargo.Any(c => c.ItemId == g.Key && c.Count >= g.Value));
        t.Report("scenario.landmark_salvage",
            gained.Count > 0 && exhausted && noMoreAfter && inResult,
            $"{sim.World.SalvageSites.Count} sites; {sim.World.Pois.First(o => o.Id == site.PoiId).Kind} site {site.Id} " +
            $"({site.TableId}, {site.Charges} charges): got {string.Join(", ", gained.Select(g => $"{g.Key}×{g.Value}"))}; " +
            $"exhausted={exhausted}; no more after={noMoreAfter}; in RaidResult={inResult}");
    }

    /// <summary>Difficulty scales the NPC budget: an easy raid fields one or two low-tier NPCs far from the insertion,
    /// a hard raid fields more, and a swarm nest raid fields its own tier and hulls.</summary>
    static void DifficultyBudget(TestRunner t)
    {
        (int easyCount, float easyNearest, int easyTier, _, int easyHeaviest) = SpawnCensus(0.05f);
        (int hardCount, float hardNearest, int hardTier, _, _) = SpawnCensus(1.0f);
        (int nestCount, _, int nestTier, int nestLightest, _) = SpawnCensus(1.0f, "swarm_nest");
        // Easy raids must field one or two NPCs, at least 5000 m from the insertion, at tier 1
        // with hull rank 0. The hard raid must field more NPCs than the easy one. The nest must
        // field tier 3 NPCs whose lightest hull rank is 2.
        bool ok = easyCount >= 1 && easyCount <= 2 && easyNearest >= 5000f && hardCount > easyCount
            && easyTier == 1 && easyHeaviest == 0 && nestTier == 3 && nestCount > 0 && nestLightest == 2;
        t.Report("scenario.difficulty_budget", ok,
            $"difficulty 0.05: {easyCount} NPCs (tier {easyTier}, hull rank ≤ {easyHeaviest}), nearest {easyNearest:0} m " +
            $"from the insertion; difficulty 1.0: {hardCount} NPCs (tier {hardTier}), nearest {hardNearest:0} m; " +
            $"swarm nest 1.0: {nestCount} NPCs tier {nestTier}, lightest hull rank {nestLightest} (2 = heaviest)");
    }

    /// <summary>
    /// Reuses NewSim's manifest but builds a fresh RaidSim from it. NPCs therefore stay at their
    /// generated positions, and FastExtraction is left unset.
    /// </summary>
    static RaidSim NewSimKeepNpcs(float difficulty) =>
        new(NewSim(25, difficulty).Manifest, Encoding.UTF8.GetBytes("scenario"), null);

    /// <summary>
    /// The prospector's only crew member leaves and the ship is abandoned. The gunship's pilot
    /// leaves while the engineer stays aboard. Both leavers become Left and the engineer keeps a
    /// null outcome. Both ships remain in the sim without a pilot, and the messages returned differ
    /// by case.
    /// </summary>
    static void LeaveRaid(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        SimPlayer ace = sim.JoinLocal(P1);
        SimPlayer scav = sim.JoinLocal(P2);
        SimPlayer wrench = sim.JoinLocal(P3);
        SimShip prospector = sim.ShipByShipId(Prospector)!;
        SimShip gunship = sim.ShipByShipId(Gunship)!;
        string solo = sim.LeaveRaid(scav);
        string crewed = sim.LeaveRaid(ace);
        bool outcomes = scav.Outcome == PlayerOutcome.Left && ace.Outcome == PlayerOutcome.Left && wrench.Outcome == null;
        bool shipsStay = sim.Ships.ContainsKey(prospector.Id) && sim.Ships.ContainsKey(gunship.Id)
            && prospector.Pilot == null && gunship.Pilot == null;
        sim.Finish("scenario");
        ShipOutcome? prospectorOutcome = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == Prospector)?.Outcome;
        PlayerOutcome? scavOutcome = sim.Result?.Players.FirstOrDefault(p => p.PlayerId == P2)?.Outcome;
        // Compares with Ordinal, so the message wording must match in case as well.
        bool messages = solo.Contains("Abandoned", StringComparison.Ordinal) && crewed.Contains("stays with its crew", StringComparison.Ordinal);
        t.Report("scenario.leave_raid",
            outcomes && shipsStay && prospectorOutcome == ShipOutcome.Abandoned && scavOutcome == PlayerOutcome.Left && messages,
            $"solo: '{solo}'; crewed: '{crewed}'; result prospector={prospectorOutcome}, scav={scavOutcome}; ships stay={shipsStay}");
    }

    /// <summary>
    /// Fits a dispenser to a second prospector placed 3000 m from the scenario prospector. It fires
    /// 12 homing projectiles at it and requests one salvo. That salvo must launch 4 flares from 4
    /// cartridges and decoy some but not all of the 12. A request on the next step is blocked by
    /// cooldown, and a ship without a dispenser launches nothing.
    /// </summary>
    static void Flares(TestRunner t)
    {
        Blueprint bp = Starter("starter_prospector");
        AddAdjacent(bp, "countermeasure_dispenser");
        RaidSim sim = NewSim(25, 1f);
        SimShip shooter = sim.ShipByShipId(Prospector)!;
        // The new ship is given no cartridges by default, so they are set by hand on the next
        // line.
        SimShip flarer = sim.CreateShip(bp, null, shooter.Pos + new Vector3(0, 0, 3000f), Quaternion.Identity);
        flarer.Ammo["flare_cartridge"] = 12;
        bool dispenser = flarer.Weapons.Any(w => w.Def.FireGroup == FireGroup.Countermeasure);
        for (int k = 0; k < 12; k++)
        {
            // The projectiles go straight into the list, spread in X from -120 m to +100 m in 20 m
            // steps. Each starts 600 m back in Z and homes on the flarer.
            sim.Projectiles.Add(new SimProjectile
            {
                Id = sim.NewId(), Owner = shooter.Id, Pos = flarer.Pos + new Vector3((k - 6) * 20f, 0, -600f),
                Vel = new Vector3(0, 0, 200f), Damage = 1f, Type = DamageType.Explosive, Life = 30f,
                Homing = flarer.Id, Kind = 1, Seeker = 0.55f,
            });
        }
        // FlareRequest is consumed by the next Step, so it is set again before each salvo attempt.
        flarer.FlareRequest = true;
        sim.Step();
        int flares = sim.Flares.Count;
        int cartridges = flarer.Ammo.GetValueOrDefault("flare_cartridge");
        int decoyed = sim.MissilesDecoyed;
        flarer.FlareRequest = true;
        sim.Step();
        // Both the flare count and the cartridge count must be unchanged from the first salvo.
        bool cooldown = sim.Flares.Count == flares && flarer.Ammo.GetValueOrDefault("flare_cartridge") == cartridges;
        shooter.FlareRequest = true;
        sim.Step();
        bool noDispenser = sim.Flares.Count == flares;
        t.Report("scenario.flares",
            dispenser && flares == 4 && cartridges == 8 && decoyed > 0 && decoyed < 12 && cooldown && noDispenser,
            $"dispenser={dispenser}; salvo: {flares} flares, cartridges 12→{cartridges}; missiles decoyed {decoyed}/12; " +
            $"cooldown blocks a second salvo={cooldown}; ship without dispenser launches nothing={noDispenser}");
    }

    /// <summary>
    /// Puts all three players in one party. A living player cannot spectate. A dead one cycles
    /// between living squadmates, moves on when the watched player dies, and stops when nobody is
    /// left. Watching holds a player Index, and 0 is treated as watching no one.
    /// </summary>
    static void SpectateSquad(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        sim.JoinLocal(P1);
        sim.JoinLocal(P2);
        sim.JoinLocal(P3);
        List<SimPlayer> squad = sim.Players.Values.OrderBy(p => p.Index).ToList();
        System.Guid party = System.Guid.NewGuid();
        foreach (SimPlayer p in squad)
            p.PartyId = party;
        SimPlayer dead = squad[0];
        SimPlayer living = squad[1];
        sim.Spectate(living, 0);
        // Spectating while alive must leave Watching at 0.
        bool livingRejected = living.Watching == 0;
        sim.KillPlayer(dead, "scenario");
        sim.Spectate(dead, 0);
        ushort first = dead.Watching;
        sim.Spectate(dead, 0);
        ushort second = dead.Watching;
        // Two calls must land on two different living squadmates.
        bool cycles = first != 0 && second != 0 && first != second;
        SimPlayer watched = squad.First(p => p.Index == dead.Watching);
        sim.KillPlayer(watched, "scenario");
        // UpdateSpectator must report a change and move away from the killed player.
        bool advanced = sim.UpdateSpectator(dead) && dead.Watching != 0 && dead.Watching != watched.Index;
        bool follows = dead.ViewPos == squad.First(p => p.Index == dead.Watching).ViewPos;
        sim.KillPlayer(squad.First(p => p.Index == dead.Watching), "scenario");
        // With all three players now dead, UpdateSpectator must return false and clear Watching.
        bool stopped = !sim.UpdateSpectator(dead) && dead.Watching == 0;
        t.Report("scenario.spectate_squad", livingRejected && cycles && advanced && follows && stopped,
            $"living rejected={livingRejected}; cycle {first}→{second}; watched killed → advanced={advanced}; view follows={follows}; none left → stop={stopped}");
    }

    /// <summary>
    /// Runs five HitRate setups and splits them into two checks: one for how hit rate scales with
    /// difficulty, one for how accurate corsairs are against parked and jinking targets. The axiom
    /// run fires from 1200 m.
    /// </summary>
    static void Gunnery(TestRunner t)
    {
        (float parked, int parkedShots, float parkedRange) = HitRate(false, 1f, "free_corsairs", 500f);
        (float jinking, int jinkingShots, float jinkingRange) = HitRate(true, 1f, "free_corsairs", 500f);
        (float axiom, int axiomShots, float axiomRange) = HitRate(false, 1f, "axiom_collective", 1200f);
        (float easy, int easyShots, float easyRange) = HitRate(false, 0.1f, "free_corsairs", 500f);
        (float mid, int midShots, float midRange) = HitRate(false, 0.5f, "free_corsairs", 500f);
        // At difficulty 0.1 the rate must lie between 2 % and 12 % over more than 10 shots and be
        // under half the rate at 1.0. The rate at 0.5 must exceed the rate at 0.1.
        t.Report("scenario.npc_gunnery_difficulty",
            easy >= 0.02f && easy <= 0.12f && easyShots > 10 && easy < parked * 0.5f && mid > easy,
            $"parked target hit rate by difficulty: 0.1 → {easy:P0} of {easyShots} shots (avg {easyRange:0} m), " +
            $"0.5 → {mid:P0} of {midShots} ({midRange:0} m), 1.0 → {parked:P0} of {parkedShots} ({parkedRange:0} m); target ~5-10 % at 0.1");
        // A parked target must be hit 20 % to 50 % of the time over more than 30 shots. Jinking
        // must cut that below 80 % of the parked rate, and axiom lasers must stay at or below 45
        // %.
        t.Report("scenario.npc_gunnery",
            parked >= 0.2f && parked <= 0.5f && parkedShots > 30 && jinking < parked * 0.8f && jinkingShots > 10
            && axiom <= 0.45f && axiomShots > 10,
            $"corsair vs parked target: {parked:P0} of {parkedShots} shots (avg {parkedRange:0} m); vs jinking target: {jinking:P0} of {jinkingShots} shots (avg {jinkingRange:0} m); target 25-40 % / clearly lower; " +
            $"axiom lasers on hard at 1200 m: {axiom:P0} of {axiomShots} shots (avg {axiomRange:0} m, target ≤ 45 %)");
    }

    /// <summary>
    /// Advances the sim by whole steps and stops early once the sim has ended, so timeouts cannot
    /// overrun.
    /// </summary>
    static void Run(RaidSim sim, float seconds)
    {
        int steps = Mathf.CeilToInt(seconds / Tick);
        for (int i = 0; i < steps && !sim.Ended; i++) sim.Step();
    }

    /// <summary>
    /// Teleports a ship by writing its physics state through ShipGeometry.N. Angular velocity is
    /// cleared and the optional velocity defaults to zero. InvalidateXform is called last, after
    /// the whole state is written.
    /// </summary>
    static void Place(SimShip s, Vector3 pos, Vector3 vel = default)
    {
        s.State.Position = ShipGeometry.N(pos);
        s.State.LinearVelocity = ShipGeometry.N(vel);
        s.State.AngularVelocity = default;
        s.InvalidateXform();
    }

    /// <summary>
    /// Runs the scenarios in this fixed order, mixing in the other scenario classes, all reporting
    /// to the same runner. Only RangeTests and Spool are awaited.
    /// </summary>
    public static async Task Run(TestRunner t)
    {
        Combat(t);
        Gunnery(t);
        ShipLoss(t);
        SpectateSquad(t);
        LandmarkSalvage(t);
        DifficultyBudget(t);
        BalanceScenarios.Run(t);
        BaseScenarios.Run(t);
        NavalScenarios.Run(t);
        await RangeTests.Run(t);
        GunneryScenarios.Run(t);
        LeaveRaid(t);
        Flares(t);
        NpcFight(t);
        LootSalvageRepairExtract(t);
        Eva(t);
        Collisions(t);
        Timeout(t);
        await Spool(t);
    }

    /// <summary>
    /// Covers three checks on one sim. Two NPCs must attack a pre-damaged target. A hit cut at one
    /// chosen slot must detach a wreck while the ship survives. Killing an NPC must add a kill and
    /// drop loot.
    /// </summary>
    static void Combat(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        SimShip target = sim.ShipByShipId(Prospector)!;
        Place(target, new Vector3(0, 5000f, 0));
        Vector3 at = target.Pos;
        // The swarm NPC spawns 450 m ahead in -Z and a corsair at (500, 0, -500) m. Only the
        // swarm's states are checked.
        SimShip npc = sim.SpawnNpc(new NpcSpawn(9001, "vesper_swarm", "patrol", at + new Vector3(0, 0, -450f), 0));
        sim.SpawnNpc(new NpcSpawn(9003, "free_corsairs", "patrol", at + new Vector3(500f, 0, -500f), 0));
        // Takes every module down to 25 % hp so that 60 s of fire can plausibly destroy one.
        foreach (ModuleState module in target.Runtime.Modules.Values.ToList())
            target.Runtime.ApplyDamage(module.Slot, module.Hp * 0.75f, DamageType.Kinetic);
        int destroyedBefore = sim.ModulesDestroyed;
        Run(sim, 60f);
        // Needs more than 5 hits, plus either a newly destroyed module or the target gone from the
        // sim.
        bool fired = sim.HitsApplied > 5 && (sim.ModulesDestroyed > destroyedBefore || !sim.Ships.ContainsKey(target.Id));
        t.Report("scenario.combat_fire", fired && npc.Brain.Visited.Contains(NpcState.Attack),
            $"npc states {string.Join(",", npc.Brain.Visited)}; npc weapons {npc.Weapons.Count} (utility {npc.Weapons.Count(w => w.Utility)}), " +
            $"shots {npc.ShotsFired}, dist {npc.Pos.DistanceTo(target.Pos):0} m; target hp {target.Runtime.Modules.Values.Sum(m => m.Hp):0}/{target.Runtime.Stats.TotalMaxHp:0}; " +
            $"destroyed modules {sim.ModulesDestroyed}; hits {sim.HitsApplied}; shield {target.Runtime.ShieldHp:0}/{target.Runtime.Stats.ShieldCapacity:0}; " +
            $"npc ω {npc.State.AngularVelocity.Length():0.00} nose err {Mathf.RadToDeg((npc.Basis * Vector3.Forward).AngleTo(npc.Brain.Aim ?? Vector3.Forward)):0.0}° " +
            $"speed {npc.Vel.Length():0} target speed {target.Vel.Length():0.0}; turrets {npc.Weapons.Count(w => w.Turret)}");

        SimShip ship = sim.ShipByShipId(Gunship)!;
        Place(ship, new Vector3(3000f, 0, 3000f));
        int cut = -1;
        // Each slot is tried on a throwaway ShipRuntime built from the current hp. The first slot
        // whose loss detaches modules without destroying the ship or losing the core is chosen.
        foreach (int slot in ship.Runtime.Modules.Keys)
        {
            ShipRuntime trial = new(ship.Blueprint, GameData.Modules, ship.Runtime.SnapshotHp());
            if (trial.ApplyDamage(slot, 1e9f, DamageType.Kinetic).Detached.Count > 0 && !trial.IsDestroyed && !trial.CoreLost)
            {
                cut = slot;
                break;
            }
        }
        int debrisBefore = sim.Ships.Count(s => s.Value.IsDebris);
        int detachmentsBefore = sim.Detachments;
        int modulesBefore = ship.Runtime.Modules.Count;
        // Hits the chosen slot with up to 50 explosive hits of 5000 until it is gone. If no slot
        // qualified, cut stays -1 and the check fails.
        if (cut >= 0)
            for (int i = 0; i < 50 && ship.Runtime.Modules.ContainsKey(cut); i++)
                sim.ApplyHit(ship, cut, 5000f, DamageType.Explosive, null, ship.Pos);
        // Finds the wreck as a debris ship whose name contains the source ship's name.
        SimShip? wreck = sim.Ships.Values.FirstOrDefault(s => s.IsDebris && s.Name.Contains(ship.Name));
        t.Report("scenario.detach_wreck", cut >= 0 && sim.Detachments > detachmentsBefore && wreck != null && sim.Ships.ContainsKey(ship.Id),
            $"cut slot {cut}: ship {modulesBefore}→{ship.Runtime.Modules.Count} modules, wreck {(wreck != null ? wreck.Runtime.Modules.Count : 0)} modules, " +
            $"debris {debrisBefore}→{sim.Ships.Count(s => s.Value.IsDebris)}");

        // The first NPC may have died in the combat phase, so a corsair is spawned 2500 m away in
        // its place.
        if (!sim.Ships.ContainsKey(npc.Id))
            npc = sim.SpawnNpc(new NpcSpawn(9201, "free_corsairs", "patrol", target.Pos + new Vector3(0, 400f, -2500f), 0));
        int containersBefore = sim.Containers.Count;
        int killsBefore = sim.NpcKills;
        // Always hits the NPC's first remaining module, with target as the attacker, for at most
        // 400 hits.
        for (int i = 0; i < 400 && sim.Ships.ContainsKey(npc.Id); i++)
            sim.ApplyHit(npc, npc.Runtime.Modules.Keys.First(), 3000f, DamageType.Explosive, target, npc.Pos);
        t.Report("scenario.npc_kill_loot",
            !sim.Ships.ContainsKey(npc.Id) && sim.NpcKills == killsBefore + 1 && sim.Containers.Count > containersBefore,
            $"npc destroyed={!sim.Ships.ContainsKey(npc.Id)} kills {killsBefore}→{sim.NpcKills} containers {containersBefore}→{sim.Containers.Count} war={sim.War.Count}");
    }

    /// <summary>
    /// Spawns two NPCs of different factions 900 m apart, far from the insertion, and gives them 20
    /// s to reach Attack. The corsair is then damaged heavily, and within 2 s it must have visited
    /// Retreat or been destroyed.
    /// </summary>
    static void NpcFight(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        Vector3 at = new(-20000f, 0, 20000f);
        SimShip corsair = sim.SpawnNpc(new NpcSpawn(9101, "free_corsairs", "patrol", at, 0));
        SimShip swarm = sim.SpawnNpc(new NpcSpawn(9102, "vesper_swarm", "patrol", at + new Vector3(0, 0, 900f), 0));
        float start = corsair.Pos.DistanceTo(swarm.Pos);
        Run(sim, 20f);
        bool engaged = corsair.Brain.Visited.Contains(NpcState.Attack) && swarm.Brain.Visited.Contains(NpcState.Attack);
        float corsairHp = corsair.Runtime.Modules.Values.Sum(m => m.Hp);
        float swarmHp = sim.Ships.ContainsKey(swarm.Id) ? swarm.Runtime.Modules.Values.Sum(m => m.Hp) : 0f;
        if (sim.Ships.ContainsKey(corsair.Id))
        {
            // Hits every non-pilot module for 80 % of its MaxHp. The ContainsKey check skips
            // modules that earlier hits have already removed.
            foreach (ModuleState module in corsair.Runtime.Modules.Values.Where(m => !m.Definition.IsPilotStation).ToList())
                if (corsair.Runtime.Modules.ContainsKey(module.Slot))
                    sim.ApplyHit(corsair, module.Slot, module.MaxHp * 0.8f, DamageType.Energy, swarm, corsair.Pos);
            Run(sim, 2f);
        }
        bool retreated = corsair.Brain.Visited.Contains(NpcState.Retreat) || !sim.Ships.ContainsKey(corsair.Id);
        t.Report("scenario.npc_fight", engaged && retreated,
            $"start {start:0} m; corsair states {string.Join(",", corsair.Brain.Visited)}; swarm states {string.Join(",", swarm.Brain.Visited)}; " +
            $"hp after 20 s {corsairHp:0}/{swarmHp:0}; projectiles {sim.Projectiles.Count}");
    }

    /// <summary>
    /// Runs five checks in sequence on one sim, so cargo builds up for the final result check. The
    /// ships are moved 30 km from the insertion first.
    /// </summary>
    static void LootSalvageRepairExtract(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        SimPlayer ace = sim.JoinLocal(P1);
        SimPlayer scav = sim.JoinLocal(P2);
        SimPlayer wrench = sim.JoinLocal(P3);
        SimShip gunship = sim.ShipByShipId(Gunship)!;
        SimShip prospector = sim.ShipByShipId(Prospector)!;
        Place(gunship, new Vector3(-30000f, 0, 0));
        Place(prospector, new Vector3(-30000f, 0, 2000f));

        SimContainer crate = new() { Id = sim.NewId(), Pos = gunship.Pos + new Vector3(0, 0, 40f), Label = "test crate" };
        crate.Items.Add(new ItemAmount("steel_plate", 5));
        sim.Containers[crate.Id] = crate;
        // Loot goes into Ace's ship, the gunship. The container must end up removed or empty.
        sim.PlayerAction(ace, ActionKind.TakeLoot, crate.Id, 0, new Vector3(5f, 0, 0));
        t.Report("scenario.loot",
            gunship.Cargo.GetValueOrDefault("steel_plate") == 5 && (!sim.Containers.ContainsKey(crate.Id) || crate.Items.Count == 0),
            $"gunship cargo steel_plate={gunship.Cargo.GetValueOrDefault("steel_plate")}, container items left={crate.Items.Count}");

        SimContainer far = new() { Id = sim.NewId(), Pos = prospector.Pos + new Vector3(450f, 0, 0), Label = "far crate" };
        far.Items.Add(new ItemAmount("copper_wire", 3));
        sim.Containers[far.Id] = far;
        float distanceBefore = far.Pos.DistanceTo(prospector.Pos);
        // The tractor runs for 15 s and must at least halve the 450 m gap before an order with
        // target 0 releases it.
        sim.PlayerAction(scav, ActionKind.Tractor, far.Id, 0);
        Run(sim, 15f);
        float distanceAfter = far.Pos.DistanceTo(prospector.Pos);
        sim.PlayerAction(scav, ActionKind.Tractor, 0, 0);
        sim.PlayerAction(scav, ActionKind.TakeLoot, far.Id, 0, new Vector3(3f, 0, 0));
        t.Report("scenario.tractor",
            distanceAfter < distanceBefore * 0.5f && prospector.Cargo.GetValueOrDefault("copper_wire") == 3,
            $"container distance {distanceBefore:0} → {distanceAfter:0} m in 15 s, then looted copper_wire={prospector.Cargo.GetValueOrDefault("copper_wire")}");

        // A fresh fighter is marked as debris and faction debris so that it can be salvaged, 60 m
        // from the prospector.
        SimShip wreck = sim.CreateShip(Starter("starter_fighter_dart"), null, prospector.Pos + new Vector3(0, 0, 60f), Quaternion.Identity);
        wreck.IsDebris = true;
        wreck.Faction = "debris";
        int wreckModules = wreck.Runtime.Modules.Count;
        int cargoBefore = prospector.Cargo.Values.Sum();
        sim.PlayerAction(scav, ActionKind.Salvage, wreck.Id, 0);
        Run(sim, 13f);
        // Counts the total item increase, whatever items it is, and at least 2 are required after
        // 13 s.
        int salvaged = prospector.Cargo.Values.Sum() - cargoBefore;
        t.Report("scenario.salvage", salvaged >= 2,
            $"salvaged {salvaged} items in 13 s; wreck modules {wreckModules}→{(sim.Ships.ContainsKey(wreck.Id) ? wreck.Runtime.Modules.Count : 0)}; " +
            $"cargo {string.Join(",", prospector.Cargo.Select(kv => $"{kv.Key}={kv.Value}"))}");

        // Picks a non-pilot module with MaxHp over 200 and hits it for 30 % of MaxHp until its hp
        // is at or below 60 %. If every hit lands in full at MaxHp 400, that is 400 → 280 → 160.
        ModuleState hurt = gunship.Runtime.Modules.Values.First(m => !m.Definition.IsPilotStation && m.Definition.MaxHp > 200f);
        for (int i = 0; i < 40 && gunship.Runtime.Modules[hurt.Slot].Hp > hurt.MaxHp * 0.6f; i++)
            sim.ApplyHit(gunship, hurt.Slot, hurt.MaxHp * 0.3f, DamageType.Kinetic, null, gunship.Pos);
        float hpBefore = gunship.Runtime.Modules[hurt.Slot].Hp;
        int kits = gunship.Cargo.GetValueOrDefault("repair_kit");
        // A single Repair action must raise hp at once and use exactly one repair kit.
        sim.PlayerAction(wrench, ActionKind.Repair, hurt.Slot, 0);
        float hpAfter = gunship.Runtime.Modules[hurt.Slot].Hp;
        t.Report("scenario.engineer_repair",
            wrench.SeatStation == CrewStation.Engineer && hpAfter > hpBefore && gunship.Cargo.GetValueOrDefault("repair_kit") == kits - 1,
            $"engineer seated={wrench.SeatStation}; {hurt.Definition.Name} hp {hpBefore:0}→{hpAfter:0}/{hurt.MaxHp:0}; kits {kits}→{gunship.Cargo.GetValueOrDefault("repair_kit")}");

        // The prospector is moved onto the first gate, and with FastExtraction 4 s is enough to
        // extract.
        Gate gate = sim.World.Gates[0];
        Place(prospector, gate.Pos);
        sim.PlayerAction(scav, ActionKind.Extract, 0, 0);
        Run(sim, 4f);
        sim.Finish("scenario");
        ShipRaidResult? prospectorResult = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == Prospector);
        ShipRaidResult? gunshipResult = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == Gunship);
        // The prospector must be Extracted, and its result cargo must hold at least the salvaged
        // items plus the 3 copper_wire.
        bool extracted = prospectorResult != null && prospectorResult.Outcome == ShipOutcome.Extracted
            && prospectorResult.Cargo.Any(c => c.ItemId == "copper_wire")
            && prospectorResult.Cargo.Sum(c => c.Count) >= salvaged + 3;
        // The gunship did not extract, but its looted steel_plate must still appear in its result
        // row.
        t.Report("scenario.cargo_in_result",
            extracted && gunshipResult != null && gunshipResult.Cargo.Any(c => c.ItemId == "steel_plate"),
            $"prospector {prospectorResult?.Outcome} cargo [{string.Join(",", prospectorResult?.Cargo.Select(c => $"{c.ItemId}={c.Count}") ?? Array.Empty<string>())}]; " +
            $"gunship {gunshipResult?.Outcome} cargo [{string.Join(",", gunshipResult?.Cargo.Select(c => $"{c.ItemId}={c.Count}") ?? Array.Empty<string>())}]; " +
            $"players {string.Join(",", sim.Result?.Players.Select(p => p.Outcome) ?? Array.Empty<PlayerOutcome>())}");
    }

    /// <summary>
    /// Leaves the seat and walks 120 client-side steps, each sent with a rising Seq, and none may
    /// be rejected. Then a jump into a wall and a float upward must both be ignored. Finally the
    /// player exits through an airlock from a moving, spinning ship, flies back and boards again.
    /// </summary>
    static void Eva(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        SimPlayer ace = sim.JoinLocal(P1);
        SimShip gun = sim.ShipByShipId(Gunship)!;
        Place(gun, new Vector3(0, 0, -30000f), new Vector3(0, 0, -40f));
        sim.PlayerAction(ace, ActionKind.LeaveSeat, 0, 0);
        uint seq = 1;
        int rejectedBefore = sim.CrewMovesRejected;
        for (int i = 0; i < 120; i++)
        {
            CrewMotor.Step(ref ace.Crew, new CrewInput { Move = new Vector2(0, 1f), Yaw = 0f }, gun.Interior, Tick);
            sim.PlayerCrew(ace, new CrewCmd { Seq = ++seq, ShipEntity = gun.Id, LocalPos = ace.Crew.LocalPos, LocalVel = ace.Crew.LocalVel });
            sim.Step();
        }
        int rejected = sim.CrewMovesRejected - rejectedBefore;
        Vector3 here = ace.Crew.LocalPos;
        // Probes 0.5, 1 and 1.5 m steps along ±X and ±Z and takes the first whose cell, raised 0.3
        // m, is not walkable. First throws if every probe is walkable.
        Vector3 wall = Enumerable.Range(1, 3)
            .SelectMany(k => new[]
            {
                here + new Vector3(k * 0.5f, 0, 0), here - new Vector3(k * 0.5f, 0, 0),
                here + new Vector3(0, 0, k * 0.5f), here - new Vector3(0, 0, k * 0.5f),
            })
            .First(p => !gun.Interior.IsWalkable(InteriorGrid.CellOf(p + new Vector3(0, 0.3f, 0))));
        // Seq is jumped ahead so the command is newer than the last one. The check expects the
        // position to stay where it was.
        sim.PlayerCrew(ace, new CrewCmd { Seq = ++seq + 5, ShipEntity = gun.Id, LocalPos = wall });
        bool wallBlocked = ace.Crew.LocalPos.DistanceTo(here) < 0.01f;
        Vector3 up = here + new Vector3(0, 1.4f, 0);
        sim.PlayerCrew(ace, new CrewCmd { Seq = ++seq + 10, ShipEntity = gun.Id, LocalPos = up });
        bool floatBlocked = ace.Crew.LocalPos.DistanceTo(here) < 0.01f;
        t.Report("scenario.crew_validation", rejected == 0 && wallBlocked && floatBlocked,
            $"120 legit moves rejected={rejected}; wall skip blocked={wallBlocked}; float-up blocked={floatBlocked}; " +
            $"total accepted={sim.CrewMovesAccepted} rejected={sim.CrewMovesRejected}");

        // The player is put on the floor of the first airlock cell, and the ship gets -40 m/s and
        // 0.2 rad/s spin before exit.
        Int3 airlock = gun.Interior.Entries.First();
        ace.Crew.LocalPos = InteriorGrid.FloorPos(airlock) + new Vector3(0, 0.02f, 0);
        gun.State.LinearVelocity = ShipGeometry.N(new Vector3(0, 0, -40f));
        gun.State.AngularVelocity = ShipGeometry.N(new Vector3(0, 0.2f, 0));
        sim.PlayerAction(ace, ActionKind.Airlock, 0, 0);
        bool outside = ace.ShipEntity == 0;
        // The tolerance of 0.2 × ship radius + 0.5 m/s allows for spin at the airlock, which sits
        // away from the ship's centre.
        float velocityError = (ace.EvaVel - gun.Vel).Length();
        float shipSpeed = gun.Vel.Length();
        Run(sim, 2f);
        float drifted = ace.EvaPos.DistanceTo(gun.Xform * InteriorGrid.CellCenter(airlock));
        uint evaSeq = 1000;
        // Steers back for up to 5400 steps until within 3 m of the door. Thrust is a wanted
        // approach velocity, capped at 15 m/s or half the distance, minus the current relative
        // velocity, then limited to length 1. At 20 m with no relative motion that means a wanted
        // 10 m/s, clipped to thrust 1.
        for (int i = 0; i < 5400 && ace.EvaPos.DistanceTo(gun.Xform * InteriorGrid.CellCenter(airlock)) > 3f; i++)
        {
            Vector3 door = gun.Xform * InteriorGrid.CellCenter(airlock);
            Vector3 relativeVel = ace.EvaVel - gun.Vel;
            Vector3 toDoor = door - ace.EvaPos;
            Vector3 thrust = (toDoor.LimitLength(Mathf.Min(15f, toDoor.Length() * 0.5f)) - relativeVel).LimitLength(1f);
            Vector3 pos = ace.EvaPos;
            Vector3 vel = ace.EvaVel;
            EvaMotor.Step(ref pos, ref vel, Basis.Identity, thrust, false, Tick);
            sim.PlayerCrew(ace, new CrewCmd { Seq = ++evaSeq, ShipEntity = 0, LocalPos = pos, LocalVel = vel });
            sim.Step();
        }
        float back = ace.EvaPos.DistanceTo(gun.Xform * InteriorGrid.CellCenter(airlock));
        // Boarding is only checked through ShipEntity, so back is reported but not tested.
        sim.PlayerAction(ace, ActionKind.Airlock, gun.Id, 0);
        bool boarded = ace.ShipEntity == gun.Id;
        t.Report("scenario.eva", outside && shipSpeed > 30f && velocityError < 0.2f * gun.Radius + 0.5f && boarded,
            $"eva={outside} inherited velocity error {velocityError:0.00} m/s (ship {shipSpeed:0} m/s); 2 s later {drifted:0.0} m from airlock " +
            $"(ship brakes when unmanned), flew back to {back:0.0} m; boarded again={boarded}");
    }

    /// <summary>
    /// Rams the prospector at -60 m/s into the gunship from a 20 m gap, then drives the gunship at
    /// -50 m/s into the largest asteroid from 30 m. Each case needs new contacts and reduced speed.
    /// The ships must also lose hull hp, and the gunship's centre must stay outside 90 % of the
    /// rock radius.
    /// </summary>
    static void Collisions(TestRunner t)
    {
        RaidSim sim = NewSim(25, 1f);
        SimShip gunship = sim.ShipByShipId(Gunship)!;
        SimShip prospector = sim.ShipByShipId(Prospector)!;
        Place(gunship, new Vector3(40000f, 0, 0));
        Place(prospector, new Vector3(40000f + gunship.Radius + prospector.Radius + 20f, 0, 0), new Vector3(-60f, 0, 0));
        float hpBefore = gunship.Runtime.Modules.Values.Sum(m => m.Hp) + prospector.Runtime.Modules.Values.Sum(m => m.Hp);
        int contactsBefore = sim.CollisionsResolved;
        Run(sim, 3f);
        float hpAfter = gunship.Runtime.Modules.Values.Sum(m => m.Hp) + prospector.Runtime.Modules.Values.Sum(m => m.Hp);
        bool slowed = prospector.Vel.X > -60f;
        t.Report("scenario.collision_ship", sim.CollisionsResolved > contactsBefore && slowed && hpAfter < hpBefore,
            $"contacts {sim.CollisionsResolved - contactsBefore}; rammer vx -60→{prospector.Vel.X:0.0} m/s; hull hp {hpBefore:0}→{hpAfter:0}");

        Asteroid rock = sim.World.Asteroids.OrderByDescending(a => a.Radius).First();
        Place(gunship, rock.Pos + new Vector3(rock.Radius + gunship.Radius + 30f, 0, 0), new Vector3(-50f, 0, 0));
        int rockContactsBefore = sim.CollisionsResolved;
        Run(sim, 3f);
        float centre = gunship.Pos.DistanceTo(rock.Pos);
        t.Report("scenario.collision_asteroid",
            sim.CollisionsResolved > rockContactsBefore && gunship.Vel.X > -50f && centre > rock.Radius * 0.9f,
            $"contacts {sim.CollisionsResolved - rockContactsBefore}; vx -50→{gunship.Vel.X:0.0}; hull center {centre - rock.Radius:0.0} m outside rock surface (r {rock.Radius:0})");
    }

    /// <summary>
    /// A one-minute raid is run for 61 s with Scav disconnected since time 0. Every ship must end
    /// Abandoned or Stranded, P1 must be Killed and P2 Left. CheckpointReady must fire at least
    /// once, and cp keeps the last checkpoint.
    /// </summary>
    static void Timeout(TestRunner t)
    {
        RaidSim sim = NewSim(1, 1f);
        sim.JoinLocal(P1);
        SimPlayer scav = sim.JoinLocal(P2);
        sim.JoinLocal(P3);
        scav.Connected = false;
        scav.DisconnectedAt = 0d;
        int checkpoints = 0;
        RaidCheckpoint? cp = null;
        sim.CheckpointReady += c =>
        {
            checkpoints++;
            cp = c;
        };
        Run(sim, 61f);
        RaidResult? result = sim.Result;
        bool ok = result != null
            && result.Ships.All(s => s.Outcome is ShipOutcome.Abandoned or ShipOutcome.Stranded)
            && result.Players.First(p => p.PlayerId == P1).Outcome == PlayerOutcome.Killed
            && result.Players.First(p => p.PlayerId == P2).Outcome == PlayerOutcome.Left;
        t.Report("scenario.timeout", ok && checkpoints >= 1,
            $"ended={sim.Ended} at {sim.Time:0} s; ships {string.Join(",", result?.Ships.Select(s => s.Outcome) ?? Array.Empty<ShipOutcome>())}; " +
            $"players {string.Join(",", result?.Players.Select(p => p.Outcome) ?? Array.Empty<PlayerOutcome>())}; checkpoints {checkpoints} (elapsed {cp?.ElapsedSeconds})");
    }

    /// <summary>
    /// Posts a result to a port where nothing listens, which must fail, and spools it to a
    /// {RaidId}.json file. A local HttpListener then stands in as the API while FlushSpool runs.
    /// The body must contain the raid id, carry the configured X-Server-Key, and the spool file
    /// must be gone afterwards.
    /// </summary>
    static async Task Spool(TestRunner t)
    {
        RaidResult result = new(System.Guid.NewGuid(), System.Guid.NewGuid(), new List<ShipRaidResult>(), new List<PlayerRaidResult>(),
            new List<WarContribution>(), new RaidStats(1, 0, 0, 0, 0), null, false);
        InternalApi down = new("http://localhost:59998", "k", "scenario", "any");
        bool firstPost = await down.Result(result);
        InternalApi.Spool(result);
        string file = Path.Combine(InternalApi.SpoolDir, $"{result.RaidId}.json");
        bool spooled = File.Exists(file);
        const int port = 5299;
        using System.Net.HttpListener listener = new();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        string? received = null;
        string? key = null;
        // The loop answers every request with 200 and {"applied":true}. It records body and key
        // only when the path contains the raid id.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                System.Net.HttpListenerContext ctx = await listener.GetContextAsync();
                using StreamReader reader = new(ctx.Request.InputStream);
                string body = await reader.ReadToEndAsync();
                if (ctx.Request.Url!.AbsolutePath.Contains(result.RaidId.ToString()))
                {
                    received = body;
                    key = ctx.Request.Headers["X-Server-Key"];
                }
                ctx.Response.StatusCode = 200;
                byte[] reply = Encoding.UTF8.GetBytes("{\"applied\":true}");
                await ctx.Response.OutputStream.WriteAsync(reply);
                ctx.Response.Close();
            }
        });
        InternalApi up = new($"http://localhost:{port}", "spool-key", "scenario", "any");
        // Stop runs only after FlushSpool has completed, so every request it sent has been
        // answered.
        await up.FlushSpool();
        listener.Stop();
        bool resent = (received?.Contains(result.RaidId.ToString(), StringComparison.OrdinalIgnoreCase) ?? false) && !File.Exists(file);
        t.Report("scenario.spool_resend", !firstPost && spooled && resent && key == "spool-key",
            $"post during outage ok={firstPost}; spooled={spooled}; resent after recovery={resent} (X-Server-Key={key}); spool file left={File.Exists(file)}");
    }

    /// <summary>
    /// Counts NPCs, meaning ships with a Brain, at generated positions. It returns their number,
    /// the distance of the nearest one to the first player spawn, the profile's ship tier, and the
    /// lowest and highest TierRank. With no NPCs the distance is float.MaxValue and both ranks are
    /// -1.
    /// </summary>
    internal static (int Count, float Nearest, int Tier, int MinRank, int MaxRank) SpawnCensus(float d, string? raid = null)
    {
        RaidSim sim = raid == null ? NewSimKeepNpcs(d) : BalanceScenarios.SoloSim(raid, d, 25, true, 3);
        List<SimShip> npcs = sim.Ships.Values.Where(s => s.Brain != null).ToList();
        Vector3 insertion = sim.World.PlayerSpawns[0];
        List<int> ranks = npcs.Select<SimShip, int>(BalanceScenarios.TierRank).ToList();
        return (npcs.Count,
            npcs.Count == 0 ? float.MaxValue : npcs.Min(s => s.Pos.DistanceTo(insertion)),
            sim.NpcProfileD.ShipTier,
            ranks.DefaultIfEmpty(-1).Min(),
            ranks.DefaultIfEmpty(-1).Max());
    }

    /// <summary>
    /// Places a still target and one NPC range metres away with no missiles, so only guns count.
    /// After 59 settling steps it fires for up to 40 s. The rate is the sim-wide HitsApplied
    /// increase divided by the NPC's shots, so 30 hits over 100 shots gives 0.3, and 0 shots gives
    /// 0.
    /// </summary>
    internal static (float Rate, int Shots, float Range) HitRate(bool evade, float difficulty = 1f, string faction = "free_corsairs", float range = 500f)
    {
        RaidSim sim = NewSim(25, difficulty);
        SimShip target = sim.ShipByShipId(Prospector)!;
        Place(target, new Vector3(0, 5000f, 0));
        target.ProtectedUntil = 0f;
        SimShip npc = sim.SpawnNpc(new NpcSpawn(9101, faction, "patrol", target.Pos + new Vector3(0, 0, -range), 0));
        npc.Ammo["missile_standard"] = 0;
        for (int i = 0; i < 59; i++)
        {
            target.State.LinearVelocity = default;
            sim.Step();
        }
        int hitsBefore = sim.HitsApplied;
        long shotsBefore = npc.ShotsFired;
        float distance = 0f;
        int steps = Mathf.CeilToInt(40f / Tick), taken = 0;
        for (int k = 0; k < steps && !sim.Ended && sim.Ships.ContainsKey(target.Id) && sim.Ships.ContainsKey(npc.Id); k++)
        {
            if (evade)
            {
                float time = k * Tick;
                // Evasion is a ±60 m/s X square wave from the sign of sin(1.75t) plus a 35 m/s
                // vertical sine.
                target.State.LinearVelocity = ShipGeometry.N(new Vector3(MathF.Sign(MathF.Sin(time * 1.75f)) * 60f, MathF.Sin(time * 1.1f) * 35f, 0f));
            }
            else
            {
                target.State.LinearVelocity = default;
            }
            target.State.AngularVelocity = default;
            sim.Step();
            distance += npc.Pos.DistanceTo(target.Pos);
            taken++;
        }
        long shots = npc.ShotsFired - shotsBefore;
        // Average range divides by Math.Max(1, taken), so a loop that ends at once still returns 0
        // rather than dividing by zero.
        return (shots > 0 ? (float)(sim.HitsApplied - hitsBefore) / shots : 0f, (int)shots, distance / Math.Max(1, taken));
    }
}
