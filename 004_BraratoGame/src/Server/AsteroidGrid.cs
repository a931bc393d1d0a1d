/*
 * Buckets asteroids once, at construction, into 500-unit cubic cells keyed by floored coordinates.
 * Later moves are never re-bucketed. Near returns every asteroid in the 3x3x3 block of cells
 * around a point and caches that array per cell. NearFine narrows the result to a 100-unit cell:
 * it keeps only asteroids whose surface comes within 60 units of that cell, and it caches the
 * result under a packed 64-bit key.
 */
using System.Linq;
using Godot;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core;
using Brarato.Core.Gameplay;
using Asteroid = Brarato.Game.Sim.Asteroid;
using Brarato.Core.Ships;
using Brarato.Core.World;

namespace Brarato.Game.Server;

public sealed class AsteroidGrid
{
	const float CellSize = 500;
	const float FineCell = 100;
	readonly Dictionary<(int, int, int), List<Asteroid>> _cells = new(); readonly Dictionary<(int, int, int), Asteroid[]> _nearCache = new();
	readonly Dictionary<long, Asteroid[]> _fineCache = new();
	public AsteroidGrid(IEnumerable<Asteroid> asteroids)
	{
		foreach (var a in asteroids) { (_cells.TryGetValue(Key(a.Pos), out var l) ? l : _cells[Key(a.Pos)] = new()).Add(a); }
	}
	/// <summary>
	/// Floor rounds toward negative infinity, not toward zero: X = -1 gives -1/500 = -0.002, which
	/// floors to cell -1, so points on either side of 0 land in different cells.
	/// </summary>
	static (int, int, int) Key(Vector3 p) => (Mathf.FloorToInt(p.X / CellSize), Mathf.FloorToInt(p.Y / CellSize), Mathf.FloorToInt(p.Z / CellSize));
	/// <summary>3x3x3 cell block around p — callers filter by their own radius.</summary>
	public Asteroid[] Near(Vector3 p) => _nearCache.TryGetValue(Key(p), out var c) ? c : _nearCache[Key(p)] = Gather(Key(p)).ToArray();
	public Asteroid[] NearFine(Vector3 p)
	{
		var fx = Mathf.FloorToInt(p.X / FineCell);
		var fy = Mathf.FloorToInt(p.Y / FineCell);
		var fz = Mathf.FloorToInt(p.Z / FineCell);
		// Each fine coordinate is masked to 21 bits and packed as x<<42 | y<<21 | z. The uint cast
		// keeps fz from sign-extending into the upper bits.
		var key = ((long)(fx & 0x1FFFFF) << 42) | ((long)(fy & 0x1FFFFF) << 21) | (uint)(fz & 0x1FFFFF);
		if (!_fineCache.TryGetValue(key, out var c))
		{
			// The box spans [f*100, f*100+100) on each axis; for example, X = 250 gives fx = 2 and
			// a box from 200 to 300.
			var box = new Aabb(new Vector3(fx, fy, fz) * FineCell, Vector3.One * FineCell);
			// The test is made against the box's nearest point, so an asteroid counts if its
			// radius plus 60 reaches any part of the fine cell.
			c = Near(box.GetCenter()).Where(a => DistToBox(a.Pos, box) < a.Radius + 60).ToArray();
			_fineCache[key] = c;
		}
		return c;
	}
	/// <summary>
	/// Clamping p into the box gives the box's closest point, so the distance is zero when p is
	/// inside the box.
	/// </summary>
	static float DistToBox(Vector3 p, Aabb b) => p.DistanceTo(p.Clamp(b.Position, b.End));
	IEnumerable<Asteroid> Gather((int, int, int) key)
	{
		var (x, y, z) = key;
		for (var dx = -1; dx <= 1; dx++)
		for (var dy = -1; dy <= 1; dy++)
		for (var dz = -1; dz <= 1; dz++)
			if (_cells.TryGetValue((x + dx, y + dy, z + dz), out var c)) foreach (var a in c) yield return a;
	}
}
