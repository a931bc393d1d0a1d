/*
 * Immutable record holding two read-only position lists: counter and stands.
 */
namespace Brarato.Core.World.Generation;

public sealed record MarketStallPlace(
    IReadOnlyList<BlockPos> Counter,
    IReadOnlyList<BlockPos> Stands);
