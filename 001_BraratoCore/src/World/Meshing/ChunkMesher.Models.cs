using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.Display;
using Brarato.Core.World;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    /// <summary>Which natural part a face belongs to, for the shaders.</summary>
    public enum NaturalPart
    {
        /// <summary>
        /// Implicit values run from Berry = 0 to Reed = 14; reordering renumbers every later
        /// member.
        /// </summary>
        Berry, Cap, Stem, Gills, Crystal, Stone, Cane, Blade, Bulb, Flesh,
        Rubber, Moss, Bloom, Glass, Reed,
    }
}
