/*
 * Runs one long carrier scenario in the simulation and reports each check through the runner. The
 * checks cover shield-gated docking, carrying a docked dart through manoeuvres, gate shot
 * absorption, hangar walking, launch, extraction, ejection when the carrier is destroyed, burn
 * torque and medbay healing. The first simulation is reused across the dock, carry, gate, walk,
 * launch and extract checks, so each step starts from the state the previous one left, and
 * reordering them breaks their preconditions. The destroyed-carrier and medbay checks each build a
 * fresh simulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests.Systems;

public static partial class SystemsTests
{
    private static void CarrierTest(TestRunner t)
    {
        // The same party is passed as attacker and defender party, so the carrier and the dart are
        // placed in one party.
        var party = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000c1");
        var sim = NewSim(CarrierBp(), new List<CrewAssignment> { new(P1, CrewStation.Pilot) }, Starter("starter_fighter_dart"),
                         new List<CrewAssignment> { new(P3, CrewStation.Pilot) },
                         attackerParty: party, defenderParty: party);
        SimPlayer p1 = sim.JoinLocal(P1), p3 = sim.JoinLocal(P3);
        var carrier = sim.ShipByShipId(ShipA);
        SimShip dart = sim.ShipByShipId(ShipB);
        Place(carrier, new Vector3(-40_000f, 0, 0));
        // Dart 150 m out in front of the bay door.
        var bay = carrier.Runtime.Stats.HangarBays[0];
        // The bay's door direction is rotated into world space by the carrier's basis; the dart is
        // placed 150 m along it from the bay's world point.
        var approach = (carrier.Basis * ShipGeometry.V(Directions.ToVector3(bay.Door))).Normalized();
        Place(dart, sim.BayWorld(carrier, bay) + approach * 150f);
        Run(sim, 0.2f);
        // Solo masses are read before docking; the docked flight mass must equal their sum within
        // 1 (the report divides by 1000 to print tonnes). For example, 40,000 + 5,000 must give
        // 45,000 ± 1.
        float mCarrier = carrier.Runtime.Stats.Mass, mDart = dart.Runtime.Stats.Mass;

        // Shield gate off: the dock request is accepted at once; gate on, then guided docking.
        sim.PlayerAction(p1, ActionKind.ShieldGate, 0, 0);
        sim.PlayerAction(p3, ActionKind.RequestDock, carrier.Id, 0);
        bool dockAccepted = sim.Carried.ContainsKey(dart.Id);
        sim.PlayerAction(p1, ActionKind.ShieldGate, 0, 1);
        bool docked = RunUntil(sim, 60f, () => sim.Carried.TryGetValue(dart.Id, out var link) && link.Docked);
        float mDocked = sim.FlightStatsOf(carrier).Mass;
        t.Report("systems.carrier.dock", dockAccepted && docked && Mathf.IsEqualApprox(mDocked, mCarrier + mDart, 1f) && Offset(sim, carrier, dart) < 0.1f,
            $"shield gate (no door) → accepted at once={dockAccepted}; guided docking from 150 m → docked={docked} in {sim.Time:0} s; carrier flies with {mDocked / 1000f:0.0} t (= {mCarrier / 1000f:0.0} + {mDart / 1000f:0.0})");

        // The docked dart rides along through a flip and a forward burn without drifting or damage.
        System.Numerics.Vector3 inertiaSolo = carrier.Runtime.Stats.Inertia, inertiaDocked = sim.FlightStatsOf(carrier).Inertia;
        carrier.Assist = FlightAssist.Full;
        float maxOffset = 0f, maxSpin = 0f;
        float dartHp0 = TotalHp(dart), carrierHp0 = TotalHp(carrier);
        // Steps 0–119 yaw one way, 120–239 yaw back, and 240–599 translate along -Z with full
        // assist. The largest bay offset and angular speed across all 600 steps are recorded.
        for (int i = 0; i < 600; i++)
        {
            carrier.Input = new PilotCmd
            {
                Rotate = i < 120 ? new Vector3(0f, 1f, 0f) : i < 240 ? new Vector3(0f, -1f, 0f) : Vector3.Zero,
                Translate = i >= 240 ? new Vector3(0f, 0f, -1f) : Vector3.Zero,
            };
            sim.Step();
            maxOffset = Mathf.Max(maxOffset, Offset(sim, carrier, dart));
            maxSpin = Mathf.Max(maxSpin, carrier.AngVelWorld.Length());
        }
        carrier.Input = default;
        // Rigid-body velocity of the bay point is v + ω × r, with r from the carrier's centre to
        // the bay; a carried dart must move within 0.5 m/s of it.
        Vector3 bayPointVel = carrier.Vel + carrier.AngVelWorld.Cross(sim.BayWorld(carrier, bay) - carrier.Pos);
        bool carried = maxOffset < 0.1f && maxSpin < 3f && dart.Vel.DistanceTo(bayPointVel) < 0.5f
                       && TotalHp(dart) >= dartHp0 - 1f && TotalHp(carrier) >= carrierHp0 - 1f;
        t.Report("systems.carrier.carry", carried,
            $"flip + 6 s burn: carrier {carrier.Vel.Length():0} m/s, max bay offset {maxOffset:0.000} m, max spin {maxSpin:0.00} rad/s, dart vs bay point velocity {dart.Vel.DistanceTo(bayPointVel):0.00} m/s, no collision damage ({dartHp0:0}→{TotalHp(dart):0}); inertia {inertiaSolo} → docked {inertiaDocked}");

        // A shot at the gate face is absorbed while the gate is on and lands once it is off.
        var gateBay = carrier.Runtime.Stats.HangarBays[0];
        var doorDir = (carrier.Basis * ShipGeometry.V(Directions.ToVector3(gateBay.Door))).Normalized();
        // Half the bay's extent, with cells scaled by 2.5, is projected on the door axis to reach
        // the gate face. For example, SizeCells (2,2,4) with a door along z gives 4·2.5·0.5 = 5.
        // The (0.6, 0.4, 0) shift keeps the hit point off the exact centre.
        float faceDepth = Mathf.Abs((ShipGeometry.V(gateBay.SizeCells) * 2.5f * 0.5f).Dot(ShipGeometry.V(Directions.ToVector3(gateBay.Door))));
        Vector3 gateFace = sim.BayWorld(carrier, gateBay) + doorDir * faceDepth + carrier.Basis * new Vector3(0.6f, 0.4f, 0f);
        var shooter = sim.Ships.Values.First(s => s.IsNpc && !s.IsDebris);
        // Hit points are summed over the bay module and the shield, so an absorbed shot leaves the
        // sum unchanged and a landed one lowers it.
        float hpBefore = carrier.Runtime.Modules[gateBay.Slot].Hp + carrier.Runtime.ShieldHp;
        int ripples0 = sim.ShieldRipples;
        sim.ApplyHit(carrier, gateBay.Slot, 120f, DamageType.Kinetic, shooter, gateFace);
        float hpGateOn = carrier.Runtime.Modules[gateBay.Slot].Hp + carrier.Runtime.ShieldHp;
        sim.PlayerAction(p1, ActionKind.ShieldGate, 0, 0);
        sim.ApplyHit(carrier, gateBay.Slot, 120f, DamageType.Kinetic, shooter, gateFace);
        float hpGateOff = carrier.Runtime.Modules[gateBay.Slot].Hp + carrier.Runtime.ShieldHp;
        sim.PlayerAction(p1, ActionKind.ShieldGate, 0, 1);
        // Ripples must rise by exactly one across both hits, so only the gate-on hit may produce
        // one.
        t.Report("systems.carrier.shield_gate", sim.ShieldRipples == ripples0 + 1 && Mathf.IsEqualApprox(hpBefore, hpGateOn) && hpGateOff < hpGateOn,
            $"gate on: shot at the gate face absorbed (ripple events {sim.ShieldRipples - ripples0}, bay hp {hpBefore:0} → {hpGateOn:0}); gate off: hit lands ({hpGateOn:0} → {hpGateOff:0})");

        // Crew walk from the docked ship into the carrier hangar and back.
        sim.LeaveSeat(p3, dart, "request");
        // The same HangarWalk action toggles: the first call moves p3 to the carrier and the
        // second back to the dart.
        sim.PlayerAction(p3, ActionKind.HangarWalk, 0, 0);
        bool toHangar = p3.ShipEntity == carrier.Id;
        sim.PlayerAction(p3, ActionKind.HangarWalk, 0, 0);
        bool toDart = p3.ShipEntity == dart.Id;
        t.Report("systems.carrier.walk", toHangar && toDart, $"docked ship → carrier hangar={toHangar}; hangar → docked ship={toDart}");

        // Launch is refused while the carrier spins and allowed once it is still.
        carrier.Assist = FlightAssist.Full;
        // Angular velocity is written straight into the flight state to simulate a spinning
        // carrier.
        carrier.State.AngularVelocity = ShipGeometry.N(new Vector3(0f, 1f, 0f));
        var pilotSeat = dart.Interior.Seats.First(s => s.Station == CrewStation.Pilot);
        sim.PlayerAction(p3, ActionKind.Sit, pilotSeat.Slot, 0);
        // If the first Sit did not make P3 the pilot, p3 is unseated, stood grounded at the seat's
        // local position, and the Sit is retried.
        if (dart.Pilot != P3)
        {
            p3.SeatSlot = -1;
            p3.Crew = new CrewState { LocalPos = pilotSeat.LocalPos, Grounded = true };
            sim.PlayerAction(p3, ActionKind.Sit, pilotSeat.Slot, 0);
        }
        sim.PlayerAction(p3, ActionKind.Launch, 0, 0);
        // While spinning, Launch must leave the dart in Carried; both velocities are then zeroed
        // and the sim runs briefly before the second launch.
        bool spinRefused = sim.Carried.ContainsKey(dart.Id);
        carrier.State.AngularVelocity = default;
        carrier.State.LinearVelocity = default;
        Run(sim, 0.2f);
        dart.Assist = FlightAssist.Off;
        sim.PlayerAction(p3, ActionKind.Launch, 0, 0);
        bool launched = !sim.Carried.ContainsKey(dart.Id);
        float hpLaunch = TotalHp(dart);
        Run(sim, 4f);
        float launchOffset = Offset(sim, carrier, dart);
        // Mass is compared with == here, so the carrier's flight mass must return exactly to its
        // solo stats mass after launch.
        t.Report("systems.carrier.launch", spinRefused && launched && launchOffset > 20f && TotalHp(dart) >= hpLaunch - 1f
                 && sim.FlightStatsOf(carrier).Mass == carrier.Runtime.Stats.Mass,
            $"spinning → refused={spinRefused}; launched={launched}; {launchOffset:0} m out of the bay after 4 s, hp {hpLaunch:0}→{TotalHp(dart):0}; carrier mass back to {sim.FlightStatsOf(carrier).Mass / 1000f:0.0} t");

        // Extraction: the docked ship cannot jump alone; carrier, carried ship and its pilot survive.
        Place(dart, sim.BayWorld(carrier, bay));
        bool dockedAtStart = sim.DockAtStart(dart, carrier);
        var gate = sim.World.Gates[0];
        Place(carrier, gate.Pos);
        Run(sim, 0.1f);
        sim.PlayerAction(p3, ActionKind.Extract, 0, 0);
        // Extract from the docked dart's pilot must not set Extracting; the carrier's pilot then
        // extracts for both.
        bool jumpAloneRefused = !dart.Extracting;
        sim.PlayerAction(p1, ActionKind.Extract, 0, 0);
        Run(sim, 4f); sim.Finish("systems");
        var cr = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == ShipA);
        var cradled = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == ShipB);
        var pilot3 = sim.Result?.Players.FirstOrDefault(p => p.PlayerId == P3);
        // Carrier, carried dart and P3 must all survive, and the result must hold three objective
        // outcomes.
        t.Report("systems.carrier.extract", dockedAtStart && jumpAloneRefused
                 && cr?.Outcome == ShipOutcome.Survived && cradled?.Outcome == ShipOutcome.Survived && pilot3?.Outcome == PlayerOutcome.Survived
                 && sim.Result?.Objectives?.Count == 3,
            $"docked jump alone refused={jumpAloneRefused}; carrier {cr?.Outcome}, carried {cradled?.Outcome}, carried pilot {pilot3?.Outcome}; objective outcomes {sim.Result?.Objectives?.Count}");

        // Destroyed carrier: a ship docked from the manifest is ejected, damaged, with its own velocity.
        var sim2 = NewSim(CarrierBp(), new List<CrewAssignment> { new(P1, CrewStation.Pilot) }, Starter("starter_fighter_dart"),
                          new List<CrewAssignment> { new(P3, CrewStation.Pilot) },
                          attackerParty: party, defenderParty: party);
        // Registering ShipB as docked in ShipA under this raid before anyone joins makes the dart
        // start docked instead of flying free.
        ManifestExtras.Set(sim2.Manifest.RaidId, new List<ManifestDocked> { new(ShipB, ShipA, null) });
        sim2.JoinLocal(P1);
        sim2.JoinLocal(P3);
        var carrier2 = sim2.ShipByShipId(ShipA);
        var dart2 = sim2.ShipByShipId(ShipB);
        // The carrier is given 30 m/s along x, so an ejected dart that only inherited carrier
        // velocity would fail the >10 m/s check below.
        Place(carrier2, new Vector3(-40_000f, 0, 0), new Vector3(30f, 0, 0));
        Run(sim2, 0.5f);
        bool manifestDocked = sim2.Carried.TryGetValue(dart2.Id, out var link2) && link2.Docked && Offset(sim2, carrier2, dart2) < 0.1f;
        float maxHp = dart2.Runtime.Modules.Values.Sum(m => m.MaxHp);
        sim2.DestroyShip(carrier2, null);
        Run(sim2, 0.2f);
        // Damage is the lost fraction of total module hit points. For example, 700 left of 1000
        // gives 0.3, which passes the >0.1 threshold.
        float hullDamage = 1f - dart2.Runtime.Modules.Values.Sum(m => m.Hp) / maxHp;
        t.Report("systems.carrier.destroyed", manifestDocked && !sim2.Carried.ContainsKey(dart2.Id) && sim2.Ships.ContainsKey(dart2.Id) && hullDamage > 0.1f
                 && dart2.Vel.DistanceTo(new Vector3(30f, 0, 0)) > 10f,
            $"manifest docked at start={manifestDocked}; carrier destroyed → ejected, hull damage {hullDamage:P0} (Core 20–45 % per module), eject speed rel {dart2.Vel.DistanceTo(new Vector3(30f, 0, 0)):0} m/s");

        // An off-centre docked dart must not make a decoupled burn spin the carrier.
        float wSolo = BurnTorque(false, out float vSolo, false);
        float wDocked = BurnTorque(true, out float vDocked, false);
        float wFlipSolo = BurnTorque(false, out float vFlip, true);
        float wFlipDocked = BurnTorque(true, out vFlip, true);
        t.Report("systems.carrier.burn_torque", wDocked < 0.05f && vDocked > 1f,
            $"6 s decoupled forward burn: max |ω| undocked {wSolo:0.0000} rad/s ({vSolo:0} m/s), with an off-centre docked dart {wDocked:0.0000} rad/s ({vDocked:0} m/s); flip+burn max |ω| undocked {wFlipSolo:0.00}, docked {wFlipDocked:0.00}");

        // A medbay heals crew out of combat.
        var medBp = Starter("starter_gunship_bastion");
        // A medbay is attached to the gunship blueprint, and null parties are passed for this run.
        AddAdjacent(medBp, "medbay");
        var sim3 = NewSim(medBp, new List<CrewAssignment> { new(P1, CrewStation.Pilot) }, Starter("starter_fighter_dart"),
                          new List<CrewAssignment> { new(P3, CrewStation.Pilot) },
                          attackerParty: null, defenderParty: null);
        SimPlayer crew = sim3.JoinLocal(P1);
        Place(sim3.ShipByShipId(ShipA), new Vector3(-40_000f, 0, 0));
        // Suit hit points start at 50 and must exceed 55 after 15 s, which needs an average
        // healing rate above 1/3 HP/s.
        crew.SuitHp = 50f;
        Run(sim3, 15f);
        t.Report("systems.medbay", crew.SuitHp > 55f,
            $"crew hp 50 → {crew.SuitHp:0} after 15 s out of combat (Core CrewComfort.Heal, rate {sim3.ShipByShipId(ShipA).Runtime.Stats.CrewHealRate} HP/s)");
    }
}
