/*
 * Builds a ShipGrid, a ShipInterior and an InteriorGrid for each shipped blueprint, plus an
 * optional owner fixture. It then drives a simulated walker with CrewMotor.Step at 1/60 s ticks
 * and compares where the walker ends up with the grid's connectivity, shell quads, passages and
 * blockers. Counters and first-example labels build up across all blueprints in one pass, and the
 * Report calls at the end turn them into results. A separate pass over starter_gunship_bastion
 * seals the room behind each passage and checks both the walker and RaidSim.CrewMoveValid, sealed
 * and unsealed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>
/// Checks the interior of every shipped blueprint: adjacent walkable cells whose room face is open or a
/// door must be linked, free of shell panels and walkable through; room-model props must block the walker;
/// doors into a sealed room must block both the walker and the server; and every walkable cell must be
/// reachable from the pilot seat.
/// </summary>
public static class DoorwayTests
{
	public static void Run(TestRunner t)
	{
		// The counters are summed over every blueprint. Most labels keep only the first example,
		// or stop growing past a length cap, so the report message stays bounded.
		int doorways = 0, withPanel = 0, notLinked = 0, geomMismatch = 0;
		string geomLabel = string.Empty;
		int sealed_ = 0, walkerDoor = 0, collisionBlocked = 0, walkerPassed = 0, notReachable = 0, propsTried = 0, propsEntered = 0;
		string collisionLabel = string.Empty, unreachable = string.Empty, propsLabel = string.Empty, caveat = string.Empty, sealedLabel = string.Empty;
		var all = GameData.Content.Blueprints.Values.Select(b => (b.Id, b.Blueprint)).ToList();
		// The fixture is optional. If the file is missing, the owner_latest branch never runs and
		// caveat stays empty in the report.
		string fixturePath = ProjectSettings.GlobalizePath("res://tests/fixtures/owner/owner_latest.json");
		if (System.IO.File.Exists(fixturePath))
		{
			all.Add(("owner_latest", BraratoJson.Deserialize<Blueprint>(System.IO.File.ReadAllText(fixturePath))!));
		}
		foreach (var kv in all)
		{
			string id = kv.Item1;
			Blueprint bp = kv.Item2;
			ShipGrid grid = new(bp, GameData.Modules);
			ShipInterior interior = new(grid);
			InteriorGrid g = new(grid);
			HashSet<(Int3, Int3)> geometry = new HashSet<(Int3, Int3)>(InteriorShellGeometry.Build(g).Select((ShellQuad q) => (q.Cell, q.Dir)));
			HashSet<(Int3, Int3)> passages = new HashSet<(Int3, Int3)>(InteriorPassages.Of(g, (Int3 c) => grid.TryGetSlotAt(c, out int i) ? i : -1).Select((Passage p) => (p.A, p.B)));
			HashSet<Int3> walkable = new HashSet<Int3>(interior.WalkableCells());
			foreach (Aabb box in g.Blockers)
			{
				// The column comes from the box centre. The level is then recomputed from the box
				// bottom: a box at Y=2.4 gives floor((2.4+0.3)/2.5)=floor(1.08)=1.
				Int3 c = InteriorGrid.CellOf(new Vector3(box.GetCenter().X, box.Position.Y + 0.2f, box.GetCenter().Z));
				c = new Int3(c.X, Mathf.FloorToInt((box.Position.Y + 0.3f) / 2.5f), c.Z);
				Vector3 at = InteriorGrid.FloorPos(c) + new Vector3(0f, 0.02f, 0f);
				Vector3 to = new Vector3(box.GetCenter().X, at.Y, box.GetCenter().Z) - at;
				// A box is skipped if its cell is not walkable, if its centre is within 0.05 of
				// the start point horizontally, or if the start point itself already counts as
				// blocked when probed from 100 units above.
				if (!g.Walkable.Contains(c) || to.Length() < 0.05f || g.BlockedMove(at + Vector3.Up * 100f, at))
				{
					continue;
				}
				propsTried++;
				// The yaw uses atan2(-x, -z) of the direction to the box, the same form the
				// doorway and sealed-door walks use for their directions.
				CrewState s = new CrewState { LocalPos = at, Grounded = true, Yaw = Mathf.Atan2(-to.X, -to.Z) };
				bool entered = false;
				// 150 ticks of 1/60 s is 2.5 s of sprinting.
				for (int i = 0; i < 150; i++)
				{
					Vector3 before = s.LocalPos;
					CrewInput input = default;
					input.Move = new Vector2(0, 1);
					input.Yaw = s.Yaw;
					input.Sprint = true;
					CrewMotor.Step(ref s, in input, g, 1f / 60f);
					// A tick counts as entering the prop when the move from the previous position
					// to the new one is blocked but the move back to the clear start point is not.
					// In that case the walker's new position is inside a collider.
					entered |= g.BlockedMove(before + Vector3.Up * 100f, s.LocalPos) && !g.BlockedMove(before + Vector3.Up * 100f, at);
				}
				if (!entered)
				{
					continue;
				}
				propsEntered++;
				propsLabel = propsLabel.Length == 0 ? $" e.g. {kv.Item1} box {box.Position} {box.Size}" : propsLabel;
			}
			InteriorSeat pilot = g.Seats.FirstOrDefault(x => x.Station == CrewStation.Pilot);
			// This is a breadth-first search over g.Walkable using g.Connected. Each dequeue scans
			// every walkable cell, so the cost grows with the square of the cell count.
			HashSet<Int3> seen = new() { pilot.Cell };
			Queue<Int3> queue = new(seen);
			while (queue.Count > 0)
			{
				Int3 cur = queue.Dequeue();
				foreach (Int3 w in g.Walkable.Where(next => !seen.Contains(next) && g.Connected(cur, next)))
				{
					seen.Add(w);
					queue.Enqueue(w);
				}
			}
			// Slots that the validator already reports on unreachable decks, or as pods, are
			// expected to be unreachable. Their cells are left out of the count.
			HashSet<int> expectedUnreachable = new HashSet<int>(
				ShipValidator.UnreachableDecks(grid).SelectMany((deck) => deck.Item2)
					.Concat(ShipValidator.Pods(grid)));
			bool WalkableSlot(Int3 w) => grid.TryGetSlotAt(w, out int i) && expectedUnreachable.Contains(i);
			int unreachableHere = g.Walkable.Count(w => !seen.Contains(w) && !WalkableSlot(w));
			Func<Int3, bool> unreachTest = (Int3 w) => !seen.Contains(w) && !WalkableSlot(w);
			// The fixture passes only when the validator warns and every sealed module id is
			// turret_station or corridor. Otherwise it adds at least 1. The local count is then
			// zeroed so the line after does not add it a second time.
			if (id == "owner_latest")
			{
				var sealedSeen = g.Walkable.Where((Int3 w) => !seen.Contains(w) && !WalkableSlot(w)).Select((Int3 w) => grid.TryGetSlotAt(w, out int i) ? grid.Modules[i].Definition.Id : "?").ToHashSet();
				bool warns = ShipValidator.Validate(bp, GameData.Modules).Has("unreachable_crew_station");
				caveat = $" owner_latest (expected fixture): sealed {string.Join(",", sealedSeen)}, Core validator warns {warns} (builder shows it)";
				notReachable += warns && sealedSeen.IsSubsetOf(new[] { "turret_station", "corridor" }) ? 0 : Math.Max(1, unreachableHere);
				unreachableHere = 0;
			}
			notReachable += unreachableHere;
			// The list stops growing once it reaches 400 characters, and it names at most 4
			// distinct module ids per blueprint.
			if (unreachableHere > 0 && unreachable.Length < 400)
			{
				unreachable += $" {kv.Item1}: {unreachableHere} cells ({string.Join(",", g.Walkable.Where(unreachTest).Select((Int3 w) => grid.TryGetSlotAt(w, out int i) ? grid.Modules[i].Definition.Id : "?").Distinct().Take(4))});";
			}
			foreach (Int3 c in walkable)
			{
				// Stepping only in +X and +Z visits each unordered pair of adjacent cells once.
				foreach (Int3 dir in new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) })
				{
					Int3 o = c + dir;
					if (!walkable.Contains(o))
					{
						continue;
					}
					// A face the room model makes a wall is skipped, unless the interior still
					// links the two cells.
					if (interior.Rooms.Face(c, Directions.FromInt3(dir)) == FaceMode.Wall && !interior.Neighbors(c).Contains(o))
					{
						continue;
					}
					bool linked = g.Connected(c, o);
					bool walked;
					// Any adjacent walkable pair that reaches this point without an interior link
					// counts as sealed. The doorway check requires this count to be zero.
					if (!interior.Neighbors(c).Contains(o))
					{
						sealed_++;
						if (sealedLabel.Length == 0)
						{
							grid.TryGetSlotAt(c, out int slot);
							grid.TryGetSlotAt(o, out int other);
							sealedLabel = $" sealed e.g. {kv.Item1} {grid.Modules[slot].Definition.Id}{c}|{grid.Modules[other].Definition.Id}{o}";
						}
						continue;
					}
					grid.TryGetSlotAt(c, out int fromSlot);
					grid.TryGetSlotAt(o, out int toSlot);
					Vector3 from = InteriorGrid.FloorPos(c) + new Vector3(0f, 0.02f, 0f);
					CrewState s = new CrewState { LocalPos = from, Grounded = true, Yaw = Mathf.Atan2(-dir.X, -dir.Z) };
					// 90 ticks is 1.5 s of sprinting. The walker counts as through when the cell
					// 0.3 above its final position differs from the start cell.
					for (int i = 0; i < 90; i++)
					{
						CrewInput input = default;
						input.Move = new Vector2(0, 1);
						input.Yaw = s.Yaw;
						input.Sprint = true;
						CrewMotor.Step(ref s, in input, g, 1f / 60f);
					}
					walked = InteriorGrid.CellOf(s.LocalPos + new Vector3(0f, 0.3f, 0f)) != c;
					// When the grid does not link the pair, a solid wall is expected, so the
					// walker must not have crossed.
					if (!linked)
					{
						collisionBlocked++;
						walkerPassed += walked ? 1 : 0;
						if (walked && collisionLabel.Length == 0)
						{
							collisionLabel = $" e.g. {kv.Item1} {grid.Modules[fromSlot].Definition.Id}{c}|{grid.Modules[toSlot].Definition.Id}{o}";
						}
						continue;
					}
					doorways++;
					// This counts a mismatch when the face being Door disagrees with the pair
					// appearing in passages. If g.Rooms is null, the comparison is false, so any
					// listed passage counts as a mismatch.
					walkerDoor += (g.Rooms?.Face(c, Directions.FromInt3(dir)) == FaceMode.Door) != passages.Contains((c, o)) ? 1 : 0;
					// The shell panel may belong to either side: cell c facing dir, or cell o
					// facing the opposite way.
					bool panel = geometry.Contains((c, dir)) || geometry.Contains((o, new Int3(-dir.X, -dir.Y, -dir.Z)));
					bool connectedReverse = g.Connected(o, c);
					// Two cells in the same module count as walked through even if the walker
					// stopped.
					walked |= fromSlot == toSlot;
					withPanel += panel ? 1 : 0;
					notLinked += connectedReverse ? 0 : 1;
					geomMismatch += walked ? 0 : 1;
					if (!panel && connectedReverse && walked)
					{
						continue;
					}
					// Failure details are appended until the label passes 900 characters.
					if (geomLabel.Length < 900)
					{
						geomLabel += $" ||first: {kv.Item1} {c}->{o} panel={panel} linked={connectedReverse} walked={walked} stopped at {s.LocalPos} by {string.Join(" ", g.Blockers.Where(bb => bb.Grow(0.4f).HasPoint(s.LocalPos + new Vector3(0f, 1f, 0f))).Select(bb => $"[{bb.Position} {bb.Size}]"))} modules {grid.Modules[fromSlot].Definition.Id}/{grid.Modules[toSlot].Definition.Id}";
					}
				}
			}
		}
		// The check needs at least one doorway, so an empty content set cannot pass.
		t.Report("interior.doorways_open", doorways > 0 && withPanel == 0 && notLinked == 0 && geomMismatch == 0 && sealed_ == 0 && walkerDoor == 0,
			$"{doorways} doorways in all blueprints: {withPanel} with a shell panel, {notLinked} not linked, {geomMismatch} not walkable through{geomLabel}; adjacent walkable room faces NOT connected: {sealed_}{sealedLabel}; faces where the sliding door disagrees with Core rooms (Door = door, Open = none): {walkerDoor}");
		// The check also needs at least one prop attempt, so a ship set without props fails.
		t.Report("interior.collision", collisionBlocked + doorways > 0 && walkerPassed == 0 && propsTried > 0 && propsEntered == 0,
			$"{collisionBlocked} module faces without a door slot in a room model (solid wall; Core alone would connect them), walker passed {walkerPassed}{collisionLabel}; props walked into: {propsTried}, entered {propsEntered}{propsLabel}; floors: the walker stands on the cell floor (CrewMotor), walls = Core ShipRooms faces (one door per room pair), props = room-model colliders (RoomColliders)");
		int sealedTested = 0, sealedPassed = 0, unsealedBlocked = 0;
		// Indexing the dictionary throws if this blueprint is missing from the content.
		Blueprint bastion = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
		ShipGrid sgrid = new ShipGrid(bastion, GameData.Modules);
		foreach (Passage pp in InteriorPassages.Of(new InteriorGrid(sgrid), (Int3 c) => sgrid.TryGetSlotAt(c, out int i) ? i : -1))
		{
			sgrid.TryGetSlotAt(pp.B, out int roomSlot);
			// Each passage is tried twice, first with the room behind it sealed and then unsealed.
			bool[] sealLevels = new[] { true, false };
			for (int sl = 0; sl < sealLevels.Length; sl++)
			{
				bool seal = sealLevels[sl];
				// Only the slot at pp.B is sealed, and only while seal is true.
				InteriorGrid sg = new InteriorGrid(sgrid) { SlotSealed = (int slot) => seal && slot == roomSlot };
				Vector3 dirP = new Vector3(pp.B.X - pp.A.X, 0f, (float)(pp.B.Z - pp.A.Z));
				CrewState s = new CrewState { LocalPos = InteriorGrid.FloorPos(pp.A) + new Vector3(0f, 0.02f, 0f), Grounded = true, Yaw = Mathf.Atan2(-dirP.X, -dirP.Z) };
				for (int i = 0; i < 90; i++)
				{
					CrewInput input = default;
					input.Move = new Vector2(0, 1);
					input.Yaw = s.Yaw;
					input.Sprint = true;
					CrewMotor.Step(ref s, in input, sg, 1f / 60f);
				}
				bool walked = InteriorGrid.CellOf(s.LocalPos + new Vector3(0f, 0.3f, 0f)) != pp.A;
				// The server check tests a move from 0.3 before the passage floor to 0.3 past it,
				// along the passage direction.
				Vector3 toA = pp.Floor - dirP * 0.3f + new Vector3(0f, 0.02f, 0f), toB = pp.Floor + dirP * 0.3f + new Vector3(0f, 0.02f, 0f);
				bool valid = RaidSim.CrewMoveValid(sg, toA, toB, 1f);
				if (seal)
				{
					sealedTested++;
					// A sealed door fails if either the walker or the server lets the crew
					// through. An unsealed door fails if either one blocks.
					sealedPassed += walked || valid ? 1 : 0;
					continue;
				}
				unsealedBlocked += walked && valid ? 0 : 1;
			}
		}
		t.Report("interior.sealed_doors", sealedTested > 0 && sealedPassed == 0 && unsealedBlocked == 0, $"{sealedTested} doors of starter_gunship_bastion with the room behind sealed: walker/server passed {sealedPassed}; unsealed blocked {unsealedBlocked}");
		t.Report("interior.reachable", notReachable == 0, $"walkable cells not reachable from the pilot seat through door slots: {notReachable}{unreachable};{caveat}");
	}
}
