/*
 * Wait predicates and one flight measurement for the systems tests. The short checks read a ship's
 * NPC brain state, the mothership's drones-out count or the sim's carried-dock link, returning
 * true once a condition holds. The two hold functions place the lead ship back at a fixed position
 * on every call before answering. PeakSpin builds a sim with ShipA crewed by P1 and a fighter
 * crewed by P3, can dock ShipB to ShipA, flies ShipA with assist off, and reports its peak spin
 * and final speed.
 */
using System;
using System.Runtime.InteropServices;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests.Systems
{
	public static partial class SystemsTests
	{
		private static bool IsSearching(SimShip ship) => ship.Brain.State == NpcState.Search;

		private static bool IsPatrolling(SimShip ship) => ship.Brain.State == NpcState.Patrol;

		// Keeps the lead pinned at its position every tick; never satisfies the wait.
		private static bool HoldLead(SimShip lead, Vector3 pos)
		{
			Place(lead, pos, Vector3.Zero);
			return false;
		}

		// Keeps the lead pinned until the escort has engaged the attacker.
		private static bool HoldLeadUntilEscortAttacks(SimShip lead, Vector3 pos, SimShip escort, SimShip attacker)
		{
			Place(lead, pos, Vector3.Zero);
			// Holding ends only when the escort is attacking this particular attacker; an attack
			// on any other target keeps the lead pinned.
			return escort.Brain.State == NpcState.Attack && escort.Brain.AttackTarget == attacker.Id;
		}

		private static bool IsAttacking(SimShip ship) => ship.Brain.State == NpcState.Attack;

		private static bool AllDronesIn(RaidSim sim, SimShip mothership) => sim.DronesOut(mothership) == 0;

		private static bool IsCarriedDocked(RaidSim sim, SimShip dart)
		{
			return sim.Carried.TryGetValue(dart.Id, out var link) && link.Docked;
		}

		// Flies ShipA (optionally with ShipB docked to it) with flight assist off and returns
		// the peak world angular velocity; speed receives the final linear speed.
		private static float PeakSpin(Guid party, bool docked, out float speed, bool flip = false)
		{
			var bp = CarrierBp();
			var crew = new System.Collections.Generic.List<CrewAssignment>(1);
			// SetCount sizes the list to one, so AsSpan can write the single assignment in place;
			// without it the span would be empty.
			CollectionsMarshal.SetCount(crew, 1); var cs = CollectionsMarshal.AsSpan(crew);
			cs[0] = new CrewAssignment(P1, CrewStation.Pilot);
			var fighter = Starter("starter_fighter_dart");
			var fctrl = new System.Collections.Generic.List<CrewAssignment>(1);
			CollectionsMarshal.SetCount(fctrl, 1); var fs = CollectionsMarshal.AsSpan(fctrl);
			fs[0] = new CrewAssignment(P3, CrewStation.Pilot);

			var sim = NewSim(bp, crew, fighter, fctrl, party, party, null);
			sim.JoinLocal(P1);
			var cA = sim.ShipByShipId(ShipA);
			var cB = sim.ShipByShipId(ShipB);
			Place(cA, new Vector3(-40000f, 0, 0), Vector3.Zero);
			Place(cB, new Vector3(-40000f, 0, 3000f), Vector3.Zero);
			if (docked)
				sim.DockAtStart(cB, cA);
			cA.Assist = FlightAssist.Off;

			float peak = 0f;
			// With flip there are 600 ticks: ticks 0 to 119 rotate about +Y, ticks 120 to 239
			// rotate back about -Y, and ticks 240 to 599 thrust along -Z, which is 360 ticks.
			// Without flip, all 360 ticks are thrust.
			for (int t = 0; t < (flip ? 600 : 360); t++)
			{
				cA.Input = flip && t < 240
					? new PilotCmd { Rotate = t < 120 ? new Vector3(0, 1, 0) : new Vector3(0, -1, 0) }
					: new PilotCmd { Translate = new Vector3(0, 0, -1) };
				sim.Step();
				// The maximum is taken on every tick, so a brief spike counts even if the spin
				// later dies down.
				peak = Mathf.Max(peak, cA.AngVelWorld.Length());
			}
			speed = cA.Vel.Length();
			return peak;
		}
	}
}
