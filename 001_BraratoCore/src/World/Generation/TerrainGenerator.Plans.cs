using System;
using System.Collections.Generic;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// The column's answers about itself.
    /// </summary>
    private partial record struct Column
    {
        public void Deconstruct(out int Height, out ushort Top, out ushort? SubTop,
            out ushort Filler, out int FillerDepth, out ushort Rock, out ushort? Plant) =>
            (Height, Top, SubTop, Filler, FillerDepth, Rock, Plant) =
            (this.Height, this.Top, this.SubTop, this.Filler, this.FillerDepth, this.Rock, this.Plant);
    }

    /// <summary>
    /// A market hall's plan, carried from its site's ring to the chunk that will
    /// cut the footprint and print the shops. Reach and Box are in block columns.
    /// </summary>
    private sealed record MarketPlan(MarketHall Hall, MarketSite Site, int Plaza,
        (int West, int North, int East, int South) Reach, (int X, int Z) Box);

    /// <summary>
    /// The site's showcase buildings: the hoist and the conveyor, with the pieces,
    /// footprint and bounds they were planned with.
    /// </summary>
    private sealed record ShowcasePlan(HoistShowcase Hoist, ConveyorShowcase Conveyor,
        IReadOnlyDictionary<(int X, int Z), SquarePiece> Pieces,
        IReadOnlyList<ColumnArea> Footprint, ColumnArea? Bounds);

    /// <summary>
    /// A showcase site: where its feet come down, the two sightlines, and its
    /// distance from the spawn.
    /// </summary>
    private readonly record struct ShowcaseSite(BlockPos Feet, (int X, int Y) Along,
        (int X, int Y) Across, double Distance);

    /// <summary>
    /// The site's showcase candidates, ranged ring by ring outward from the spawn.
    /// Rings are cached once walked. Holds its own context but makes none of the
    /// decisions: the caller says how a candidate is made and whether it fits.
    /// </summary>
    private sealed partial class ShowcaseSites(TerrainGenerator generator, SquarePlan plan)
    {
        private readonly List<List<ShowcaseSite>> _rings = [];
        private readonly Dictionary<(int X, int Z), RiverFlow> _flows = [];
        private readonly Dictionary<(int X, int Z), bool> _water = [];
        private readonly Dictionary<(int X, int Z), bool> _bank = [];
        private readonly (int X, int Z) _from = generator.SpawnBase;

        /// <summary>
        /// Floor rather than integer division keeps negative columns in the right ring cell: -1
        /// gives -1, not 0.
        /// </summary>
        private (int X, int Z) Home =>
            ((int)System.Math.Floor(_from.X / 8d), (int)System.Math.Floor(_from.Z / 8d));

        private int LastRing
        {
            get
            {
                (int west, int north, int east, int south) = plan.Reach;
                int reach = System.Math.Max(
                    System.Math.Max(System.Math.Abs(_from.X - west), System.Math.Abs(east - _from.X)),
                    System.Math.Max(System.Math.Abs(_from.Z - north), System.Math.Abs(south - _from.Z)));
                // A reach of 20 columns gives 20 / 8 + 1 = 3.
                return reach / 8 + 1;
            }
        }

        /// <summary>
        /// The fitting candidate nearest the spawn, or null where none fits. Rings
        /// stop once none of their sites can beat the best distance found.
        /// </summary>
        public T? Nearest<T>(Func<ShowcaseSite, T> make, Func<T, bool> fits) where T : class
        {
            T? best = null;
            // MaxValue lets the first fitting site win and keeps every ring open until one fits.
            double bestDistance = double.MaxValue;
            // Ring r is walked only while 8*r - 13 is within the best distance, taken as the least
            // distance any site in that ring can have. Rings 0 and 1 are always walked; with a
            // best of 10, the loop stops before ring 3, whose bound is 11.
            for (int ring = 0; ring <= LastRing && 8 * ring - 8 - 5 <= bestDistance; ring++)
            {
                foreach (ShowcaseSite site in Ring(ring))
                {
                    // Ties are skipped too, so an earlier site keeps its place and make is never
                    // called for a site that cannot win.
                    if (site.Distance >= bestDistance) continue;

                    T candidate = make(site);
                    if (!fits(candidate)) continue;

                    // Only a fitting candidate lowers the bound, so sites that do not fit never
                    // cut the search short.
                    bestDistance = site.Distance;
                    best = candidate;
                }
            }

            return best;
        }
    }
}
