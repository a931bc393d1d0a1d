/*
 * Decides whether a reported mining progress value counts as a new hit on a block. IsHit remembers
 * the last fraction for each block and only counts a rise. It refuses hits in chunks that arrived
 * less than a second ago and on blocks changed within the last quarter second. ChunkArrived and
 * BlockChanged record those times, and ColumnUnloaded drops the per-column state.
 */
namespace Brarato.Core.World;

public sealed class MiningHits
{
    public const double ArrivalSeconds = 1.0;
    public const double LandingSeconds = 0.25;

    private readonly Dictionary<BlockPos, float> _known = new();
    private readonly Dictionary<ChunkPos, double> _arrived = new();
    private readonly Dictionary<BlockPos, double> _changed = new();

    public void ChunkArrived(ChunkPos chunk, double now) => _arrived[chunk] = now;

    public void BlockChanged(BlockPos position, double now)
    {
        _known.Remove(position);
        _changed[position] = now;

        // Above 256 entries, times old enough to no longer affect IsHit are pruned.
        if (_changed.Count <= 256) return;
        foreach (var stale in _changed.Where(c => now - c.Value >= LandingSeconds).Select(c => c.Key).ToList())
            _changed.Remove(stale);
    }

    public void ColumnUnloaded(int x, int z)
    {
        foreach (var position in _known.Keys.Where(p => p.Chunk.X == x && p.Chunk.Z == z).ToList())
            _known.Remove(position);
        foreach (var chunk in _arrived.Keys.Where(c => c.X == x && c.Z == z).ToList())
            _arrived.Remove(chunk);
    }

    public bool IsHit(BlockPos position, float fraction, double now)
    {
        // Unseen blocks count as 0, so any positive first fraction can be a hit; the new value is
        // stored before the checks, so reporting the same value again returns false.
        var seen = _known.GetValueOrDefault(position);
        if (fraction > 0) _known[position] = fraction;
        else _known.Remove(position);

        if (fraction <= seen) return false;
        if (_arrived.TryGetValue(position.Chunk, out var arrived) && now - arrived < ArrivalSeconds) return false;
        return !_changed.TryGetValue(position, out var changed) || now - changed >= LandingSeconds;
    }
}
