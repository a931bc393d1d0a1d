using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

public static class InteriorOpenFaces
{
	/// <summary>+X and +Z passages between walkable cells of different modules whose
	/// shared face the hull leaves open. Deduped via the walkable loop.</summary>
	public static List<Passage> Of(InteriorGrid g, System.Func<Int3, int> moduleOf)
	{
		var passages = new List<Passage>();
		// Grids whose rooms aren't ShipRooms yield no passages.
		if (g.Rooms is not ShipRooms rooms) return passages;
		// Fixed Y, X, Z order keeps the list deterministic; probing only +X and +Z from each cell
		// visits every pair once.
		foreach (var a in g.Walkable.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
			foreach (var dir in new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) })
			{
				var b = a + dir;
				if (!g.IsWalkable(b) || moduleOf(a) == moduleOf(b)) continue;
				if (rooms.Face(a, Directions.FromInt3(dir)) != FaceMode.Open) continue;
				var axis = new Godot.Vector3(dir.X, dir.Y, dir.Z);
				passages.Add(new Passage(a, b, InteriorGrid.FloorPos(a) + axis * 1.25f, axis));
			}
		return passages;
	}
}
