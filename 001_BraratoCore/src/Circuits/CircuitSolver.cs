/*
 * Computes node voltages for a grid of block fixtures and writes each fixture's volts, amps,
 * battery charge, lamp brightness and relay state back onto it. Solve turns the fixtures into
 * numbered terminal nodes joined by conductances, plus source entries for charged batteries.
 * SolveNodes splits these into connected islands, solves only islands that hold a source, and
 * reuses cached results for islands that have not changed. SolveNetwork runs sparse elimination on
 * one island's nodal equations. Lever and relay contact states are read while the network is
 * built, so a relay that closes during one Solve only conducts on the next.
 */
using System.Runtime.InteropServices;
using Brarato.Core.Elements;
using Brarato.Core.World;

namespace Brarato.Core.Circuits;

public sealed class CircuitSolver
{
    private ElementTable _elements;

    public const double BatteryVolts = 6.0;
    public const double BatteryOhms = 0.3;
    public const double BatteryWh = 20.0;
    public const double LampOhms = 6.0;
    public const double LampRatedWatts = 6.0;
    public const double CoilOhms = 24.0;
    /// <summary>
    /// With CoilOhms at 24, a coil needs at least 2.4 V across it to close its relay.
    /// </summary>
    public const double PullInAmps = 0.1;
    public const double RudaneWireOhms = 0.085;
    /// <summary>
    /// Used for every face-to-face contact and for a closed lever or relay contact.
    /// </summary>
    const double ContactOhms = 0.001;
    /// <summary>
    /// An island with more points than this is not solved, and its fixtures are zeroed as dead.
    /// </summary>
    public const int MaxNetworkPoints = 512;
    /// <summary>
    /// Added to every diagonal in SolveNetwork so that no pivot starts at zero.
    /// </summary>
    const double LeakSiemens = 1e-9;

    /// <summary>
    /// Holds the previous call's per-island results, keyed by each island's first point. The whole
    /// dictionary is replaced on every call, so islands that disappear are dropped.
    /// </summary>
    Dictionary<(BlockPos Position, int Terminal), Solved> _solved;

    public CircuitSolver(ElementTable elements)
    {
        _elements = elements;
        _solved = new();
    }

    /// <summary>
    /// Returns 8.5 divided by the first form's relative conductivity, with that value floored at
    /// 0.01; a missing value counts as 0.01. For example, relative 100 gives 0.085 (the rudane
    /// value) and a missing value gives 850.
    /// </summary>
    public double WireOhms(string? material)
    {
        if (material == null) return RudaneWireOhms;
        var conductivity = _elements.BySymbol(material).Forms[0].Conductivity;
        return conductivity.Kind == ConductivityKind.Superconductor
            ? 1e-6
            : (8.5 / Math.Max(0.01, conductivity.Relative ?? 0.01));
    }

    public void Solve(IReadOnlyDictionary<BlockPos, Fixture> fixtures, double seconds)
    {
        Dictionary<(BlockPos, int), int> nodes = new();
        List<(int A, int B, double G)> conductances = [], sources = [];
        foreach (var fixture in fixtures.Values.Where(f => f.IsElectrical))
        {
            // Only the positive x, y and z faces are checked, so each touching pair is linked
            // once, from the fixture on the negative side.
            for (int direction = 1; direction < 6; direction += 2)
            {
                int out_ = fixture.TerminalFacing(direction);
                var (dx, dy, dz) = Fixture.Directions[direction];
                if (out_ < 0 || !fixtures.TryGetValue(fixture.Position.Offset(dx, dy, dz), out Fixture neighbor))
                    continue;
                else
                {
                    int in_ = neighbor.TerminalFacing(Fixture.Opposite(direction));
                    if (in_ < 0) continue;
                    else
                    {
                        // Each wire adds half its resistance to the link. Two rudane wires
                        // therefore join through 0.0425 + 0.0425 + 0.001 = 0.086 ohm.
                        double total = HalfOhms(fixture) + HalfOhms(neighbor) + ContactOhms;
                        conductances.Add((NodeOf(fixture.Position, out_), NodeOf(neighbor.Position, in_), 1 / total));
                    }
                }
            }

            // Terminal 0 is registered for every electrical fixture, even an isolated one, so the
            // dead check below can always look it up.
            int node = NodeOf(fixture.Position, 0);
            switch (fixture.Kind)
            {
                case FixtureKind.Battery:
                    int pole = NodeOf(fixture.Position, 1);
                    conductances.Add((node, pole, 1 / BatteryOhms));
                    // A battery with no charge stays in the network, but only as its internal
                    // resistance.
                    if (fixture.ChargeWh > 0) sources.Add((pole, node, BatteryWh));
                    break;
                case FixtureKind.Lamp:
                    conductances.Add((node, NodeOf(fixture.Position, 1), 1 / LampOhms));
                    break;
                case FixtureKind.Lever:
                    if (!fixture.On) break;
                    conductances.Add((node, NodeOf(fixture.Position, 1), 1 / ContactOhms));
                    break;
                case FixtureKind.Relay:
                    conductances.Add((NodeOf(fixture.Position, 2), NodeOf(fixture.Position, 3), 1 / CoilOhms));
                    // The contacts join terminals 0 and 1 while the coil uses 2 and 3, so the two
                    // are separate circuits inside one block.
                    if (fixture.Closed) conductances.Add((node, NodeOf(fixture.Position, 1), 1 / ContactOhms));
                    break;
            }
        }

        (BlockPos Position, int Terminal)[] points = new (BlockPos Position, int Terminal)[nodes.Count];
        foreach (var ((position, terminal), index) in nodes) points[index] = (position, terminal);
        double[] volts = SolveNodes(points, conductances, sources, out var dead);

        // A fixture is dead when its terminal 0 lies in an island too large to solve. Fixtures in
        // islands with no source are not dead; they simply read 0 V.
        foreach (var fixture in fixtures.Values.Where(f => f.IsElectrical))
            if (dead.Contains(nodes[(fixture.Position, 0)]))
            {
                fixture.Volts = 0;
                fixture.Amps = 0;
                fixture.Brightness = 0;
                fixture.Closed = false;
            }
            else
            {
                double v = VoltsAt(fixture.Position, 1) - VoltsAt(fixture.Position, 0);
                switch (fixture.Kind)
                {
                    case FixtureKind.Battery:
                        double emf = fixture.ChargeWh > 0 ? BatteryVolts : 0;
                        // With a charged battery at v = 5.7 V, amps are (6 - 5.7) / 0.3 = 1 A, and
                        // over 60 seconds the charge drops by 6 * 1 * 60 / 3600 = 0.1 Wh. Negative
                        // amps never add charge.
                        double amps = (emf - v) / BatteryOhms;
                        fixture.Volts = v;
                        fixture.Amps = amps;
                        fixture.ChargeWh = Math.Max(0, fixture.ChargeWh - emf * Math.Max(0, amps) * seconds / 3600);
                        break;
                    case FixtureKind.Lamp:
                        fixture.Volts = v;
                        fixture.Amps = Math.Abs(v) / LampOhms;
                        // Brightness is dissipated power over rated power, clamped to 0..1. At 6 V
                        // this is 36 / 6 / 6 = 1, and at 3 V it is 0.25.
                        double brightness = Math.Clamp(v * v / LampOhms / LampRatedWatts, 0, 1);
                        fixture.Brightness = brightness < 1e-6 ? 0 : brightness;
                        break;
                    case FixtureKind.Lever:
                        fixture.Volts = v;
                        fixture.Amps = fixture.On ? Math.Abs(v) / ContactOhms : 0;
                        break;
                    case FixtureKind.Relay:
                        double coil = VoltsAt(fixture.Position, 3) - VoltsAt(fixture.Position, 2);
                        fixture.Volts = coil;
                        fixture.Amps = coil / CoilOhms;
                        // The test uses the size of the coil current, so either coil polarity
                        // closes the relay.
                        fixture.Closed = Math.Abs(fixture.Amps) >= PullInAmps;
                        break;
                    default:
                        // Reports the potential of terminal 0 relative to its island's reference
                        // node.
                        fixture.Volts = VoltsAt(fixture.Position, 0);
                        break;
                }
            }

        int NodeOf(BlockPos position, int terminal)
        {
            if (!nodes.TryGetValue((position, terminal), out int index)) nodes[(position, terminal)] = index = nodes.Count;
            return index;
        }

        // Reads a voltage without creating a node, so a terminal that was never registered reads 0
        // V.
        double VoltsAt(BlockPos position, int terminal) =>
            nodes.TryGetValue((position, terminal), out int index) ? volts[index] : 0;
    }

    double HalfOhms(Fixture fixture) => fixture.Kind == FixtureKind.Wire ? WireOhms(fixture.Material) / 2 : 0;

    double[] SolveNodes(
        (BlockPos Position, int Terminal)[] points,
        List<(int A, int B, double G)> conductances,
        List<(int A, int B, double Emf)> sources,
        out HashSet<int> dead)
    {
        (BlockPos Position, int Terminal)[] points1 = points;
        int count = points1.Length;
        double[] solution = new double[count];
        dead = [];
        // With no nodes or no charged battery, every voltage is 0 and the cache is emptied.
        if (count == 0 || sources.Count == 0)
        {
            _solved.Clear();
            return solution;
        }

        int[] parent = Enumerable.Range(0, count).ToArray();
        // Sources need no union step, because each battery's internal conductance already joins
        // its two terminals.
        foreach ((int A, int B, double G) in conductances) parent[H(A)] = H(B);
        HashSet<int> cold = sources.Select(s => H(s.A)).ToHashSet();
        Dictionary<int, (List<int> Map, List<(int A, int B, double G)> Edges, List<(int A, int B, double Emf)> Sources)>
            islands = new();
        int[] local = new int[count];
        // Nodes are visited in ascending order, so each island's Map is sorted. Its first entry is
        // the lowest global node, which serves as both the cache key and the 0 V reference.
        for (int n = 0; n < count; n++)
        {
            int root = H(n);
            if (!cold.Contains(root)) continue;

            if (!islands.TryGetValue(root, out var island))
            {
                island = ([], [], []);
                islands[root] = island;
            }

            local[n] = island.Map.Count;
            island.Map.Add(n);
        }

        foreach ((int A, int B, double G) in conductances)
            if (islands.TryGetValue(H(A), out var island))
                island.Edges.Add((local[A], local[B], G));
        foreach ((int A, int B, double Emf) in sources)
            islands[H(A)].Sources.Add((local[A], local[B], Emf));

        Dictionary<(BlockPos, int), Solved> cache = [];
        foreach (var (map, edges, srcs) in islands.Values)
        {
            if (map.Count > MaxNetworkPoints)
            {
                dead.UnionWith(map);
                continue;
            }

            var correspondences = map.Select(m => points1[m]).ToArray();
            // A cached result is reused only when the points, edges and sources match element by
            // element and in order. Any change, including a renumbering, forces a fresh solve.
            if (!_solved.TryGetValue(correspondences[0], out var previous) ||
                !previous.Points.AsSpan().SequenceEqual(correspondences) ||
                !previous.Joints.AsSpan().SequenceEqual(CollectionsMarshal.AsSpan(edges)) ||
                !previous.Sources.AsSpan().SequenceEqual(CollectionsMarshal.AsSpan(srcs)))
                previous = new(correspondences, edges.ToArray(), srcs.ToArray(),
                    SolveNetwork(map.Count, edges, srcs));

            cache[correspondences[0]] = previous;
            for (int index = 0; index < map.Count; index++) solution[map[index]] = previous.Volts[index];
        }

        _solved = cache;
        return solution;

        // Finds the root with path halving, pointing each visited node at its grandparent.
        int H(int m)
        {
            while (parent[m] != m) m = parent[m] = parent[parent[m]];
            return m;
        }
    }

    static double[] SolveNetwork(int count, List<(int A, int B, double G)> conductances,
        List<(int A, int B, double Emf)> sources)
    {
        var solution = new double[count];
        var diagonal = new double[count];
        var demand = new double[count];
        var off = new Dictionary<int, double>[count];
        for (int n = 0; n < count; n++)
        {
            diagonal[n] = LeakSiemens;
            off[n] = new();
        }

        // Parallel conductances between the same pair add together, and self-loops are skipped.
        foreach ((int a, int b, double g) in conductances)
        {
            if (a == b) continue;
            diagonal[a] += g;
            diagonal[b] += g;
            off[a][b] = off[a].GetValueOrDefault(b) - g;
            off[b][a] = off[b].GetValueOrDefault(a) - g;
        }

        foreach ((int supply, int sink, double emf) in sources)
        {
            demand[supply] += emf;
            demand[sink] -= emf;
        }

        // Grounds node 0: it loses its couplings and is never queued, so its voltage stays 0.
        foreach (int neighbor in off[0].Keys) off[neighbor].Remove(0);
        var processed = new bool[count];
        var order = new List<(int Node, Dictionary<int, double> Neighbors)>(count);
        var queue = new PriorityQueue<int, int>();
        for (int n = 1; n < count; n++) queue.Enqueue(n, off[n].Count);
        while (queue.TryDequeue(out int node, out int priority))
        {
            // Queue entries can be stale. An entry counts only when its priority still equals the
            // node's current degree.
            if (processed[node] || priority != off[node].Count) continue;
            processed[node] = true;
            var adjacency = off[node];
            foreach ((int m, double g) in adjacency)
            {
                // Folds the row of node into neighbour m. This updates the diagonal and demand of
                // m, removes node from the couplings of m and adds fill-in couplings to the other
                // neighbours of node; m is then re-queued with its new degree.
                double pivot = g / diagonal[node];
                diagonal[m] -= pivot * g;
                demand[m] -= pivot * demand[node];
                var peers = off[m];
                peers.Remove(node);
                foreach ((int other, double h) in adjacency)
                    if (other != m)
                    {
                        ref double entry = ref CollectionsMarshal.GetValueRefOrAddDefault(peers, other, out _);
                        entry = entry - pivot * h;
                    }
                queue.Enqueue(m, peers.Count);
            }

            // Nothing changes this map after node is eliminated, so it holds exactly the
            // later-eliminated neighbours needed for back-substitution.
            order.Add((node, adjacency));
        }

        // Working in reverse order means every neighbour's voltage is already known. A pivot near
        // zero gives 0 V instead of a division.
        for (int k = order.Count - 1; k >= 0; k--)
        {
            var (node, adjacency) = order[k];
            double rhs = demand[node];
            foreach ((int m, double g) in adjacency) rhs -= g * solution[m];
            solution[node] = Math.Abs(diagonal[node]) < 1e-15 ? 0 : rhs / diagonal[node];
        }

        return solution;
    }

    /// <summary>
    /// Stores one island's inputs and resulting voltages, compared by content on the next call.
    /// </summary>
    private sealed record Solved(
        (BlockPos Position, int Terminal)[] Points,
        (int A, int B, double G)[] Joints,
        (int Supply, int Sink, double Emf)[] Sources,
        double[] Volts);
}
