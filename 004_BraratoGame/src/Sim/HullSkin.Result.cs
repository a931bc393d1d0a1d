/*
 * Holds the result of a hull skin build: the placed pieces, sets of cells and cell-face pairs,
 * many counters, timings and notes, and a Hash that fingerprints the pieces regardless of their
 * list order. Panel gets value equality, hashing and deconstruction over eight of its members, so
 * panels can serve as set or dictionary keys and be unpacked in one step. Mod pairs a placed
 * module with its hull rule and carries the bounds, centre and basis worked out for it.
 */
using System.Globalization;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;
public static partial class HullSkin
{
    /// <summary>Surface zone of a hull point; the out flag says whether the point is skipped or supported.</summary>
    private delegate byte ClassifyFn(Vector3 p, out bool flag);

    /// <summary>
    /// The collection fields are readonly only as references, so the builder fills them in place
    /// and cannot swap them for new instances.
    /// </summary>
    public sealed class Result
    {
        public readonly List<HullPiece> Pieces = new();
        public readonly HashSet<(Int3, Int3)> Exposed = new();
        public readonly HashSet<Int3> KeepOut = new();
        public readonly HashSet<Int3> Occupied = new();
        public readonly HashSet<(Int3, Int3)> OpenFaces = new();
        public readonly HashSet<Int3> Walkable = new();
        public readonly HashSet<Int3> ShapeOpen = new();
        public readonly List<(Int3 C, Int3 F)> Windows = new();
        public float ChamferScale = 1f;
        public int Shoulders;
        public int Missing;
        public int BowRows;
        public int Mounts;
        public int Fairings;
        public int Envelope;
        public double EnvelopeMs;
        public readonly List<string> EnvNotes = new();
        public int ShellRings;
        public int ShellCutouts;
        public int ShellPanels;
        public int ShellFins;
        public int ShellWings;
        public int ShellAppendagePods;
        public int ShellBrushOn, ShellBrushOff, ShellBrushShaped;
        public readonly HashSet<string> Pending = new();
        public int SectionCount;
        public int WidthSteps;
        public int Necks;
        public int Gaps;
        public int SpineRuns;
        public int KeelRuns;
        public int Protrusions;
        public double Milliseconds;
        /// <summary>The lofted shell's stations, front to back.</summary>
        public readonly List<EnvStation> EnvProfile = new();
        /// <summary>Z of the front cells' face, where the spine starts.</summary>
        public float EnvSpineZ;
        public int EnvStations;
        /// <summary>Half width of a bow lofted ahead of the front cells; 0 for none.</summary>
        public float EnvBowHalf;
        /// <summary>Whether every station is centred on the ship's centre line.</summary>
        public bool BaseHexSpineAligned;
        /// <summary>Whether every front cell's forward face is skinned, with no opening.</summary>
        public bool NoseWalledCell;
        public float NoseBack, NoseDiscBack, NoseDoorPierced, NoseMaxExtentHalf;
        public int BaylineCount;
        /// <summary>The frames standing in for the skin at openings.</summary>
        public readonly List<HullPiece> ProxyPieces = new();
        /// <summary>Per door (as <see cref="ShipDoors.Doors"/> keys them), the frame at it.</summary>
        public readonly Dictionary<int, DoorProxy> DoorProxyAt = new();
        /// <summary>
        /// These keep their defaults, the plain palette entry and "cells", unless a build assigns
        /// other values.
        /// </summary>
        public string Metal = XrayPalette.Plain;
        public string CenterlineMethod = "cells";
        public int ProcPieceCount;
        public int MissingUv2;
        /// <summary>Pieces whose Kind starts with the given kind prefix.</summary>
        public int Count(string kindPrefix)
        {
            // The match is ordinal, so case and culture both count, and an empty prefix counts
            // every piece.
            return Pieces.Count(p => p.Kind.StartsWith(kindPrefix, StringComparison.Ordinal));
        }
        /// <summary>Deterministic fingerprint of the skin.</summary>
        public ulong Hash()
        {
            // 64-bit FNV-1a style: start from the offset basis, then for each char XOR it in and
            // multiply by the prime, letting the ulong wrap. Sorting the keys first keeps the hash
            // the same whatever order Pieces is in. Two pieces with the same name and rounded
            // transform each add their key, so duplicates still change the result.
            ulong h = 1469598103934665603ul;
            foreach (string key in Pieces.Select(p => p.Name + "|" + Round(p.Xform)).OrderBy(s => s, StringComparer.Ordinal))
                foreach (char c in key) { h = (h ^ c) * 1099511628211ul; }
            return h;
        }
        private static string Round(Transform3D t)
        {
            // Only the origin and the Basis.X and Basis.Y vectors go in, and Basis.Z is left out.
            // Each value is rounded to three places and written with the invariant culture, so the
            // hash does not depend on the locale. For example, 1.23456 becomes "1.235" and 2.0
            // becomes "2".
            return string.Join(",", new[]{ t.Origin.X, t.Origin.Y, t.Origin.Z, t.Basis.X.X, t.Basis.X.Y, t.Basis.X.Z, t.Basis.Y.X, t.Basis.Y.Y, t.Basis.Y.Z }.Select(v => MathF.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture)));
        }
    }
    private readonly partial struct Panel : IEquatable<Panel>
    {
        public override int GetHashCode()
        {
            // Each field's hash is folded in with the multiplier -1521134295, and the int
            // arithmetic wraps on overflow in the default unchecked context. The fields are the
            // same ones Equals compares.
            int h = EqualityComparer<int>.Default.GetHashCode(I);
            h = h * -1521134295 + EqualityComparer<int>.Default.GetHashCode(L);
            h = h * -1521134295 + EqualityComparer<int>.Default.GetHashCode(J);
            h = h * -1521134295 + EqualityComparer<int>.Default.GetHashCode(G);
            h = h * -1521134295 + EqualityComparer<float>.Default.GetHashCode(D);
            h = h * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(Zone);
            h = h * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Slit);
            return h * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Side);
        }
        public override bool Equals(object? obj)
        {
            return obj is Panel other && Equals(other);
        }
        public bool Equals(Panel other)
        {
            // D goes through the float comparer, so two NaN values count as equal, which keeps
            // Equals in step with GetHashCode.
            return I == other.I && L == other.L && J == other.J && G == other.G
                && EqualityComparer<float>.Default.Equals(D, other.D)
                && Zone == other.Zone && Slit == other.Slit && Side == other.Side;
        }
        /// <summary>
        /// Lets a panel be split into its eight values with positional deconstruction, in the same
        /// order the hash uses.
        /// </summary>
        public void Deconstruct(out int I, out int L, out int J, out int G, out float D, out byte Zone, out bool Slit, out int Side)
        {
            I = this.I;
            L = this.L;
            J = this.J;
            G = this.G;
            D = this.D;
            Zone = this.Zone;
            Slit = this.Slit;
            Side = this.Side;
        }
    }
    private sealed class Mod
    {
        public required PlacedModuleInfo Info;
        public required HullModuleRule Rule;
        public Vector3 Lo;
        public Vector3 Hi;
        public Vector3 Center;
        public Basis R;
        /// <summary>
        /// Read through Info.Definition each time it is accessed, so it is never stored apart from
        /// Info.
        /// </summary>
        public string Id { get { return Info.Definition.Id; } }
    }
}
