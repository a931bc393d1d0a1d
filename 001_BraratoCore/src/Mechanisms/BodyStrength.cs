using Brarato.Core.Circuits;
using Brarato.Core.World;
namespace Brarato.Core.Mechanisms;

/// <summary>The rigid-body strength check (ASSEMBLY_AND_BUILD.md). Every member of a shape must be able to bear the weight it hangs — structurally, by rigid transmission through the other members to ground. The load path is the shape tree rooted at the tied member; a failing member fractures and the shape falls apart along the fracture. Over `Fixture.Directions` plus every OuterFace (centre-integrity rule M1, whitepaper §7.4 Rule 2). The co-parent cut decision (§A.4) is the caller's — this checks one configuration.</summary>
public static class BodyStrength
{
    /// <summary>Evaluate the rigid-body strength check for the shape's load path rooted at `tied`. `kgAt` is the full physics mass (frame + MaxSupportedMassKg) per member, `bearsN` is `Material.BearsLoadN` (MIN over the piece's OuterFaces). Returns the pieces that fracture, each with the members it leaves behind (mounted lists the builder machine — always on the falling side); empty when every member bears its hang. When the tied member itself fails, it is the single fractured piece and everything hanging from it goes with it. A piece not in `members` yields empty.</summary>
    public static IReadOnlyList<(BlockPos Piece, IReadOnlyList<BlockPos> Mounted)> Check(IReadOnlyList<BlockPos> members, Func<BlockPos, double> kgAt, Func<BlockPos, double> bearsN, BlockPos tied)
    {
        // Duplicate members collapse here. Members not reachable from tied through
        // Fixture.Directions never join the flood, so they are neither weighed nor checked.
        var set = members.ToHashSet();
        if (!set.Contains(tied)) return Array.Empty<(BlockPos, IReadOnlyList<BlockPos>)>();
        // Load-path tree rooted at the tied member: parent/children over flood-fill; the flood order is a preorder (each child after its parent), so reversing it visits every child before its parent — the hang accumulation sweeps leaves-to-root in O(n).
        var order = new List<BlockPos> { tied };
        var parent = new Dictionary<BlockPos, BlockPos>();
        var children = new Dictionary<BlockPos, List<BlockPos>> { [tied] = new() };
        for (int i = 0; i < order.Count; i++)
            foreach (var (dx, dy, dz) in Fixture.Directions)
            {
                var n = order[i].Offset(dx, dy, dz);
                // Seeding children with tied makes ContainsKey the visited test, so each member
                // gets exactly one parent.
                if (!set.Contains(n) || children.ContainsKey(n)) continue;
                parent[n] = order[i];
                children[n] = new List<BlockPos>();
                children[order[i]].Add(n);
                order.Add(n);
            }
        // Rigid transmission: each member hangs its own draw plus everything bolted on beneath it.
        var hangs = new Dictionary<BlockPos, double>();
        for (int i = order.Count - 1; i >= 0; i--)
        {
            double own = kgAt(order[i]);
            // NaN, infinite or negative masses count as zero. Example: a 10 kg member holding two
            // 5 kg leaves hangs 20 kg.
            hangs[order[i]] = (double.IsFinite(own) ? Math.Max(0, own) : 0) + children[order[i]].Sum(c => hangs[c]);
        }
        // Kilograms become newtons at 9.81, so that 20 kg needs more than 196.2 N of bearing.
        // Subtree lists only descendants, never the piece itself.
        if (hangs[tied] * 9.81 > Bears(tied)) return [(tied, Subtree(tied))];
        List<BlockPos> Subtree(BlockPos piece)
        {
            var list = new List<BlockPos>(); var q = new Queue<BlockPos>(children[piece]);
            while (q.Count > 0) { var c = q.Dequeue(); list.Add(c); foreach (var x in children[c]) q.Enqueue(x); }
            return list;
        }
        var broken = new List<(BlockPos Piece, IReadOnlyList<BlockPos> Mounted)>();
        var covered = new HashSet<BlockPos>();
        // Flood order checks a parent before its children, so once a branch falls, covered skips
        // the pieces beneath it.
        foreach (var piece in order.Skip(1))
        {
            var par = parent[piece];
            if (covered.Contains(piece) || hangs[piece] * 9.81 <= Math.Min(Bears(par), Bears(piece))) continue;
            // Simultaneous failure is the weaker joint going; only its strictly-downstream pieces go with it — a stronger piece above survives, rigid-transmitting to ground its own way.
            var breaking = Bears(piece) <= Bears(par) ? piece : par;
            var mounted = Subtree(breaking);
            broken.Add((breaking, mounted));
            covered.Add(breaking); covered.UnionWith(mounted);
        }
        return broken;
        // A NaN bearing counts as zero, so any positive hang breaks it, while a zero hang against
        // zero bearing holds.
        double Bears(BlockPos piece) { double b = bearsN(piece); return double.IsNaN(b) ? 0 : b; }
    }
}
