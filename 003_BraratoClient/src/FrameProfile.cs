/*
 * Keeps a record of a whole run and prints it at the end. Record is called once a frame. It keeps
 * the frame's length, adds draw call, object and network figures, and notes which garbage
 * collection ran since the last call. It also writes a line for every frame over ListedMs and
 * checks, at least a tenth of a second apart, how near the player the undrawn columns come. Print
 * sends a summary and up to 40 of those lines to GD.Print. Network time, its message and the
 * player's column come from callbacks given to the constructor.
 */
namespace Brarato.Client;

using Godot;
using Brarato.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// What a whole run of the game cost, kept so that a run can be shown afterwards: how long every
/// frame took, and for each slow frame what the network, the renderer, the engine and the garbage
/// collector took inside it.
/// </summary>
public sealed class FrameProfile
{
    private readonly List<double> _frames = [];
    private readonly List<string> _hitches = [];
    /// <summary>
    /// Counts for the three generations at construction, so Print reports only collections made
    /// during the run.
    /// </summary>
    private readonly int[] _collections = [ GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2) ];
    private readonly TimeSpan _pausedBefore = GC.GetTotalPauseDuration();
    /// <summary>
    /// _paused moves on every Record, giving the pause inside one frame. _pausedBefore keeps the
    /// construction value for the run's total.
    /// </summary>
    private TimeSpan _paused = GC.GetTotalPauseDuration();
    private int _lastGen0 = GC.CollectionCount(0);
    private int _lastGen2 = GC.CollectionCount(2);
    private ChunkRenderer _renderer;
    private Func<double> _pollMs;
    private Func<string> _slowestMessage;
    private Func<(int X, int Z)> _playerColumn;
    private double _elapsed;
    private double _drawCalls;
    private double _objects;
    private int _gapSamples;
    private int _gapFrames;
    private double _nearestGap = double.MaxValue;
    private double _gapSum;
    private double _sinceGapLook;
    private double _pollSum;
    private double _worstPoll;
    private double _worstPollAt;
    private string _worstPollMessage = "";

    public FrameProfile(ChunkRenderer renderer, Func<double> pollMs, Func<string> slowestMessage, Func<(int X, int Z)> playerColumn)
    {
        _renderer = renderer;
        _pollMs = pollMs;
        _slowestMessage = slowestMessage;
        _playerColumn = playerColumn;
    }

    /// <summary>
    /// A frame past HitchMs counts as a hitch; every frame past ListedMs is listed with what went on in it.
    /// </summary>
    private const double HitchMs = 34;
    private const double ListedMs = 20;

    /// <summary>
    /// How many columns around the player are looked at for land drawn as far land instead of chunks.
    /// </summary>
    private const int GapRadius = 8;

    public void Record(double delta)
    {
        double Ms = delta * 1000;
        _elapsed += delta;
        _frames.Add(Ms);
        _drawCalls += Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        _objects += Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
        _pollSum += _pollMs();
        // The callback is called again rather than stored, so each read takes its current value.
        // The worst poll is kept with its time into the run and the message that came with it.
        if (_pollMs() > _worstPoll)
        {
            (_worstPoll, _worstPollAt, _worstPollMessage) = (_pollMs(), _elapsed, _slowestMessage());
        }

        TimeSpan totalPause = GC.GetTotalPauseDuration();
        double gcMs = (totalPause - _paused).TotalMilliseconds;
        _paused = totalPause;
        int gen0 = GC.CollectionCount(0);
        int gen2 = GC.CollectionCount(2);
        // A gen2 rise wins over gen0. A gen1 collection also raises the gen0 count, so "gen0/1"
        // covers both.
        var gc = gen2 > _lastGen2 ? "gen2" : gen0 > _lastGen0 ? "gen0/1" : "";
        (_lastGen0, _lastGen2) = (gen0, gen2);

        // Every frame over ListedMs is listed, not only those over HitchMs. The line is built now,
        // while the renderer's and engine's figures are those read at this call.
        if (Ms > ListedMs)
        {
            _hitches.Add(string.Create(CultureInfo.InvariantCulture,
                $"  {_elapsed,6:0.00} s  {Ms,5:0} ms   network {_pollMs(),5:0.0} ms {_slowestMessage()}   " +
                $"renderer {_renderer.LastFrameWorkMs,5:0.0} ms ({_renderer.LastFrameUploads} uploads, {_renderer.LastFrameRedrawn} redrawn at once; " +
                $"trees {_renderer.LastFrameTreeMs:0.0} ms, {_renderer.LastFrameTreeSteps} parts, slowest {_renderer.LastFrameSlowestTreeStep})" +
                $"   process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000,5:0.0} ms   physics {Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000,5:0.0} ms" +
                $"   GC {gcMs:0.0} ms {gc}   waiting {_renderer.Waiting}"));
        }

        _sinceGapLook += delta;
        // The clock is reset to 0, not lowered by 0.1, so looks are at least a tenth of a second
        // apart and drift with frame lengths.
        if (_sinceGapLook >= 0.1)
        {
            _sinceGapLook = 0;
            // _gapSamples counts every look and _gapFrames only those that found a gap, and Print
            // gives their ratio as a share of the time.
            _gapSamples++;
            if (NearestGapMetres() is var gap && gap is not null)
            {
                _gapFrames++;
                _gapSum += gap.Value;
                _nearestGap = Math.Min(_nearestGap, gap.Value);
            }
        }
    }

    /// <summary>
    /// How far the nearest column around the player is that has no chunks drawn in it, or null when
    /// every column within reach is drawn.
    /// </summary>
    private double? NearestGapMetres()
    {
        IReadOnlySet<(int X, int Z)> drawn = _renderer.DrawnColumns();
        var (playerX, playerZ) = _playerColumn();
        double? nearest = null;
        // Walks the 17 by 17 square of offsets, keeping only those inside the circle of radius
        // GapRadius.
        for (int dz = -GapRadius; dz <= GapRadius; dz++)
        {
            for (int dx = -GapRadius; dx <= GapRadius; dx++)
            {
                int distance2 = dx * dx + dz * dz;
                if (distance2 <= GapRadius * GapRadius && !drawn.Contains((playerX + dx, playerZ + dz)))
                {
                    // One column less than the distance, at 32 * 0.5 metres a column, never below
                    // 0. An offset of (3, 4) is 5 columns away and gives (5 - 1) * 16 = 64 m,
                    // while the player's own column and its direct neighbours give 0.
                    double metres = Math.Max(0, Math.Sqrt(distance2) - 1) * 32 * 0.5;
                    nearest = Math.Min(nearest ?? double.MaxValue, metres);
                }
            }
        }

        return nearest;
    }

    public void Print()
    {
        // Returning on an empty run also keeps sorted[^1] and the divisions by the frame count
        // from failing.
        if (_frames.Count is 0)
        {
            return;
        }

        var sorted = _frames.Order().ToList();
        // Unlike FrameCosts, the position is truncated: with 4 frames the median is sorted[1], the
        // lower middle, and with 100 frames 99% is sorted[98].
        double At(double share) => sorted[Math.Clamp((int)(share * (sorted.Count - 1)), 0, sorted.Count - 1)];
        var paused = GC.GetTotalPauseDuration() - _pausedBefore;
        // The far land radius prints as GapRadius * 32 * 0.5 = 128 m, and its share counts looks,
        // not frames.
        GD.Print(string.Join('\x0A',
            string.Create(CultureInfo.InvariantCulture,
                $"Frame profile over {_elapsed:0.0} s, {_frames.Count} frames ({_frames.Count / _elapsed:0} per second):"),
            string.Create(CultureInfo.InvariantCulture,
                $"  frame time: median {At(0.5):0.0} ms, 95% {At(0.95):0.0} ms, 99% {At(0.99):0.0} ms, slowest {sorted[^1]:0} ms"),
            string.Create(CultureInfo.InvariantCulture,
                $"  uneven: {_frames.Count(f => f > 2 * At(0.5))} frames over twice the median, {_frames.Count(f => f > 10)} over 10 ms;" +
                $" hitches: {_frames.Count(f => f > ListedMs)} over {ListedMs:0} ms (a frame missed), {_frames.Count(f => f > HitchMs)} over {HitchMs:0} ms, {_frames.Count(f => f > 50)} over 50 ms, {_frames.Count(f => f > 100)} over 100 ms"),
            string.Create(CultureInfo.InvariantCulture,
                $"  garbage collections: {GC.CollectionCount(0) - _collections[0]} gen0, {GC.CollectionCount(1) - _collections[1]} gen1, {GC.CollectionCount(2) - _collections[2]} gen2, paused {paused.TotalMilliseconds:0} ms in all"),
            string.Create(CultureInfo.InvariantCulture,
                $"  drawn: {_drawCalls / _frames.Count:0} draw calls and {_objects / _frames.Count:0} objects a frame"),
            string.Create(CultureInfo.InvariantCulture,
                $"  reading the server's messages: {_pollSum / _frames.Count:0.00} ms a frame on average, {_worstPoll:0.0} ms at most (at {_worstPollAt:0.00} s, {_worstPollMessage})"),
            _gapFrames is 0
                ? string.Create(CultureInfo.InvariantCulture, $"  far land in place of chunks within {GapRadius * 32 * 0.5f:0} m: never")
                : string.Create(CultureInfo.InvariantCulture, $"  far land in place of chunks within {GapRadius * 32 * 0.5f:0} m: {_gapFrames * 100.0 / _gapSamples:0}% of the time, nearest {_nearestGap:0} m, on average {_gapSum / _gapFrames:0} m off")));
        // Only the first 40 listed frames are printed, in the order they happened, though all are
        // kept.
        GD.Print("Hitches:\n" + (_hitches.Count is 0 ? "  none" : string.Join('\x0A', _hitches.Take(40))));
    }
}
