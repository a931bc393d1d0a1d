using System;
using System.Runtime.CompilerServices;
using Godot;
using Int3 = Brarato.Core.Int3;

namespace Brarato.Game.Sim;

public static class CrewGravity
{
    /// <summary>
    /// Weak tables tie each provider to its grid's lifetime, so registering one never keeps a
    /// discarded grid alive. Registering again replaces the earlier function.
    /// </summary>
    static readonly ConditionalWeakTable<InteriorGrid, Func<Vector3, float>> Providers = new();
    static readonly ConditionalWeakTable<InteriorGrid, Func<Vector3, Vector3>> Drifts = new();

    public static void Register(InteriorGrid grid, Func<Vector3, float> scale) => Providers.AddOrUpdate(grid, scale);
    public static void RegisterDrift(InteriorGrid grid, Func<Vector3, Vector3> drift) => Drifts.AddOrUpdate(grid, drift);
    /// <summary>
    /// A grid with no provider has full gravity (1) and no drift.
    /// </summary>
    public static float Scale(InteriorGrid grid, Vector3 feet)
        => Providers.TryGetValue(grid, out var f) ? f(feet) : 1f;
    public static Vector3 Drift(InteriorGrid grid, Vector3 feet)
        => Drifts.TryGetValue(grid, out var f) ? f(feet) : Vector3.Zero;

    /// Move a weightless drifter by its air-current vector, unless it is
    /// climbing. The destination must pass `CrewMotor.Free` and must not be
    /// a blocked move.
    public static void ApplyDrift(ref CrewState s, InteriorGrid grid, float dt)
    {
        var d = Drift(grid, s.LocalPos);
        // A drift shorter than 0.001 units per second counts as still air. A climbing body ignores
        // drift.
        if (d.LengthSquared() < 1e-6f || s.Climb > 0) return;
        Int3Home(s.LocalPos, out var home);
        var next = s.LocalPos + d * dt;
        if (!CrewMotor.Free(grid, home, next)) return;
        if (grid.BlockedMove(s.LocalPos, next)) return;
        s.LocalPos = next;
    }

    static void Int3Home(Vector3 feet, out Int3 home)
    {
        // The feet are lifted 0.3 before the cell lookup. Plan and Step use the same lift, so all
        // three agree on which cell a body stands in.
        home = InteriorGrid.CellOf(feet + new Vector3(0f, 0.3f, 0f));
    }
}

/// Walks a body through an interior grid along a planned way of waypoints.
public sealed class InteriorWalker
{
    InteriorGrid _grid;
    readonly System.Collections.Generic.List<Vector3> _way;
    int _stuck;
    public InteriorWalker(InteriorGrid grid) { _grid = grid; _way = new System.Collections.Generic.List<Vector3>(); }
    public bool Done => _way.Count == 0;

    /// Lay down a way from where the body stands to `target` — a breadth-first
    /// search over walkable, connected cells. False when `target` is unreachable.
    public bool Plan(Vector3 feet, Vector3 target)
    {
        _way.Clear();
        var start = InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0));
        var goal = InteriorGrid.CellOf(target + new Vector3(0, 0.3f, 0));
        // The start is its own parent. This marks it visited and ends the walk back from the goal.
        var parent = new System.Collections.Generic.Dictionary<Int3, Int3> { [start] = start };
        var queue = new System.Collections.Generic.Queue<Int3>();
        queue.Enqueue(start);
        // Only the four level neighbours are searched, so a goal on another floor is never reached
        // and Plan returns false.
        var dirs = new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) };
        while (queue.Count > 0 && !parent.ContainsKey(goal))
        {
            var c = queue.Dequeue();
            foreach (var d in dirs)
            {
                var n = c + d;
                if (parent.ContainsKey(n) || !_grid.IsWalkable(n) || !_grid.Connected(c, n)) continue;
                parent[n] = c;
                queue.Enqueue(n);
            }
        }
        // When the start and goal share a cell, the way holds only the target point.
        if (!parent.ContainsKey(goal)) return false;
        var cells = new System.Collections.Generic.List<Int3>();
        for (var c = goal; c != start; c = parent[c]) cells.Add(c);
        cells.Reverse();
        float feetY = feet.Y;
        foreach (var c in cells)
        {
            var f = InteriorGrid.FloorPos(c);    // keep the body's own height
            _way.Add(new Vector3(f.X, feetY, f.Z));
        }
        _way.Add(new Vector3(target.X, feetY, target.Z));
        return true;
    }

    public Vector3 Step(Vector3 feet, float step)
    {
        while (_way.Count > 0)
        {
            var target = _way[0];
            var toT = target - feet; toT.Y = 0;
            float d = toT.Length();
            // A waypoint within one step is taken exactly, so the body never overshoots it.
            if (d <= step)
            {
                _way.RemoveAt(0);
                // A waypoint may already be underneath this body. Consuming it
                // must not read as a move.
                if (d > 1e-4f) return new Vector3(target.X, feet.Y, target.Z);
                continue;
            }
            // Straight at the waypoint, along either axis, diagonally off it,
            // then sideways. The first move that actually clears something wins.
            var dir = toT / d;
            // The side vector is dir turned a quarter turn in the floor plane. For dir (0.6, 0,
            // 0.8), side is (-0.8, 0, 0.6).
            var side = new Vector3(-dir.Z, 0, dir.X);
            foreach (var want in new[] { dir, new Vector3(dir.X, 0, 0), new Vector3(0, 0, dir.Z),
                         (dir + side).Normalized(), (dir - side).Normalized(), side, -side })
            {
                // An axis-only candidate is zero when dir runs along the other axis, so it is
                // skipped.
                if (want.LengthSquared() < 1e-4f) continue;
                var next = feet + want.Normalized() * step;
                var home = InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0));
                if (!_grid.BlockedMove(feet, next) && CrewMotor.Free(_grid, home, next))
                {
                    // Only a move straight at the waypoint resets the count. Every detour adds
                    // one.
                    _stuck = want == dir ? 0 : _stuck + 1;
                    // Ninety sidesteps in a row where the straight line was
                    // blocked: a standoff the sidestep can chatter on forever.
                    // Skip to the next waypoint instead.
                    if (_stuck >= 90) break;
                    return next;
                }
            }
            // Reached when no candidate moved or the detour limit broke out. The found move is
            // dropped and the next waypoint is tried from the same spot.
            _stuck = 0;
            _way.RemoveAt(0);   // boxed in this frame: move on rather than stall
        }
        return feet;
    }
}
