using Brarato.Core;

namespace Brarato.Game.Sim;

/// <summary>Camera constraint for walking in the hull: the eye stays inside the body's
/// sealed region (interior plus doorway cubes), treated per axis -- so looking up can't
/// push you out through the ceiling and a doorway lets you actually leave.</summary>
public static class InteriorView
{
	const float Cell = 2.5f;
	public const float WallMargin = 0.35f;
	public const float EyeHeight = 1.6f;
	public const float NearPlane = 0.05f; // camera near plane - the cull must not eat it

	public static Godot.Vector3 ClampEye(InteriorGrid g, Int3 bodyCell, Godot.Vector3 eye,
		float margin = WallMargin)
	{
		var cell = InteriorGrid.CellOf(eye);
		// An eye in a solid or unreachable cell is clamped against the body's own cell, which
		// pulls it back inside.
		if (!g.IsWalkable(cell) || !g.Connected(bodyCell, cell)) cell = bodyCell;
		var min = new Godot.Vector3(cell.X, cell.Y, cell.Z) * Cell;
		var max = min + Godot.Vector3.One * Cell;
		for (int a = 0; a < 3; a++)
		{
			// Sealed side: plain margin clamp. An open side is a passage: the eye may
			// cross the face by up to a FULL CELL, but no further -- so a doorway between
			// two big rooms can never become a teleport to the far end.
			float lo = g.Connected(cell, cell + Step(a, -1)) ? min[a] - Cell + margin : min[a] + margin;
			float hi = g.Connected(cell, cell + Step(a, +1)) ? max[a] + Cell - margin : max[a] - margin;
			eye[a] = Godot.Mathf.Min(Godot.Mathf.Max(eye[a], lo), hi);
		}
		// Corners where both flat sides are open but the diagonal cell is not: push the
		// eye off the jutting corner along one axis so you slide past rather than clip it.
		foreach (int sx in new[] { -1, 1 })
		foreach (int sz in new[] { -1, 1 })
		{
			// Only the four horizontal diagonals are checked; vertical edges are left to the
			// per-axis clamp above.
			var corner = cell + new Int3(sx, 0, sz);
			if (g.Connected(cell, corner)) continue;
			if (!g.Connected(cell, cell + new Int3(sx, 0, 0))) continue;
			if (!g.Connected(cell, cell + new Int3(0, 0, sz))) continue;
			float cx = sx > 0 ? max.X : min.X, cz = sz > 0 ? max.Z : min.Z;
			float dx = (eye.X - cx) * sx, dz = (eye.Z - cz) * sz; // inward-ness per axis
			// An eye a full margin clear of either face plane cannot touch this corner.
			if (dx <= -margin || dz <= -margin) continue; // corner not near this eye
			// Push back along the axis with the smaller overshoot, the shorter move; on a tie Z
			// moves.
			if (dx + margin < dz + margin) eye.X = cx - sx * margin;
			else eye.Z = cz - sz * margin;
		}
		return eye;
	}

	/// <summary>Distance from p to the nearest solid surface - for sanity asserts.</summary>
	public static float Clearance(InteriorGrid g, Int3 bodyCell, Godot.Vector3 p)
	{
		var cell = InteriorGrid.CellOf(p);
		// -1 flags a point outside the body's reachable walkable cells.
		if (!g.IsWalkable(cell) || !g.Connected(bodyCell, cell)) return -1;
		var min = new Godot.Vector3(cell.X, cell.Y, cell.Z) * Cell;
		var max = min + Godot.Vector3.One * Cell;
		// Stays float.MaxValue when every side is open and no corner juts.
		float d = float.MaxValue;
		for (int a = 0; a < 3; a++)
		{
			if (!g.Connected(cell, cell + Step(a, -1))) d = Godot.Mathf.Min(d, p[a] - min[a]);
			if (!g.Connected(cell, cell + Step(a, +1))) d = Godot.Mathf.Min(d, max[a] - p[a]);
		}
		foreach (int sx in new[] { -1, 1 })
		foreach (int sz in new[] { -1, 1 })
		{
			var corner = cell + new Int3(sx, 0, sz);
			if (g.Connected(cell, corner)) continue;
			if (!g.Connected(cell, cell + new Int3(sx, 0, 0))) continue;
			if (!g.Connected(cell, cell + new Int3(0, 0, sz))) continue;
			var c = new Godot.Vector2(sx > 0 ? max.X : min.X, sz > 0 ? max.Z : min.Z);
			// Corner distance is horizontal only, matching the corner push in ClampEye.
			d = Godot.Mathf.Min(d, new Godot.Vector2(p.X, p.Z).DistanceTo(c));
		}
		return d;
	}

	static Int3 Step(int axis, int d) => axis == 0 ? new Int3(d, 0, 0)
		: axis == 1 ? new Int3(0, d, 0) : new Int3(0, 0, d);
}
