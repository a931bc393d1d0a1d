/*
 * Adds up, frame by frame, what a run costs and turns the sums into one line of text. Record is
 * called once a frame and adds each figure to a running total. The properties and Describe divide
 * those totals by the frame count. Collection counts and pause time are taken at construction, so
 * Describe reports only what happened since then.
 */
namespace Brarato.Client;

using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

/// <summary>
/// What a frame costs on average over a run: time on the graphics card and on the main thread,
/// draw calls, triangles, objects and memory.
/// </summary>
public sealed class FrameCosts
{
    /// <summary>
    /// Running sums with one entry per Record call, divided only when read; physics, chunks, trees,
    /// server, shadow and triangle sums are read only by Describe.
    /// </summary>
    private double _gpu, _render, _process, _physics, _renderer, _trees, _poll, _drawCalls, _shadowCalls, _triangles, _shadowTriangles, _objects;
    /// <summary>
    /// Every frame's length in milliseconds, kept whole so the median and the slow tail can be
    /// found by sorting.
    /// </summary>
    private readonly List<double> _frames = [];
    /// <summary>
    /// Counts at construction, subtracted in Describe so only collections during the run are
    /// reported.
    /// </summary>
    private readonly int _gen0 = GC.CollectionCount(0), _gen2 = GC.CollectionCount(2);
    private readonly TimeSpan _pausedBefore = GC.GetTotalPauseDuration();

    /// <summary>The game's clock has to be emptied at the start, or the first sample would count everything since the game opened.</summary>
    public FrameCosts() => ProcessClock.TakePhysicsMs();

    public int Frames => _frames.Count;
    public double Seconds { get; private set; }
    /// <summary>
    /// Math.Max(1, Frames) makes the averages 0 rather than NaN before the first Record.
    /// </summary>
    public double GpuMs => _gpu / Math.Max(1, Frames);
    public double RenderMs => _render / Math.Max(1, Frames);
    public double ProcessMs => _process / Math.Max(1, Frames);

    /// <summary>The middle frame and the one 99 frames out of a hundred are faster than, kept whole because they make the unevenness visible, which the averages do not.</summary>
    public double MedianMs => At(0.5);
    public double SlowestPercentMs => At(0.99);
    public double WorstMs => _frames.Count is 0 ? 0 : _frames.Max();
    /// <summary>
    /// Shadow draw calls are counted in with the visible ones here, while Describe shows them
    /// apart.
    /// </summary>
    public double DrawCalls => (_drawCalls + _shadowCalls) / Math.Max(1, Frames);

    /// <summary>
    /// Takes the frame's delta in seconds, and every figure read is added to its sum, so a frame
    /// without a call is missing from every average.
    /// </summary>
    public void Record(double delta, Rid viewport, ChunkRenderer renderer, double pollMs)
    {
        Seconds += delta;
        _frames.Add(delta * 1000);
        _gpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewport);
        // Main thread drawing time is the viewport's CPU render time plus the frame setup time,
        // summed as one figure.
        _render += RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewport) + RenderingServer.GetFrameSetupTimeCpu();
        _process += ProcessClock.ProcessMs;
        _physics += ProcessClock.TakePhysicsMs();
        _renderer += renderer.LastFrameWorkMs;
        _trees += renderer.LastFrameTreeMs;
        _poll += pollMs;
        _drawCalls += RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.DrawCallsInFrame);
        _shadowCalls += RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Shadow, RenderingServer.ViewportRenderInfo.DrawCallsInFrame);
        _triangles += RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.PrimitivesInFrame);
        _shadowTriangles += RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Shadow, RenderingServer.ViewportRenderInfo.PrimitivesInFrame);
        _objects += RenderingServer.ViewportGetRenderInfo(viewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.ObjectsInFrame);
    }

    /// <summary>
    /// Rounds the position up: with 5 frames, 0.99 gives Ceiling(3.96) = 4, the slowest, and with 4
    /// frames 0.5 gives Ceiling(1.5) = 2, the upper of the two middle ones.
    /// </summary>
    private double At(double share)
    {
        if (_frames.Count is 0)
        {
            return 0;
        }

        var sorted = _frames.Order().ToList();
        return sorted[Math.Clamp((int)Math.Ceiling(share * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    public string Describe()
    {
        static double Mb(long bytes) => bytes / 1048576.0;
        int n = Math.Max(1, Frames);
        var process = Process.GetCurrentProcess();
        // Pause time since construction, not since the last frame.
        double gcMs = (GC.GetTotalPauseDuration() - _pausedBefore).TotalMilliseconds;
        // The invariant culture keeps a point as the decimal mark. The frame rate divides by at
        // least 0.001 s, so an empty run gives 0. Video and process memory are read at this call,
        // not averaged.
        return string.Create(CultureInfo.InvariantCulture, $"{Frames / Math.Max(Seconds, 0.001):0} frames a second; " +
            $"frame median {MedianMs:0.00} ms, 99% {SlowestPercentMs:0.00}, slowest {WorstMs:0.0}; " +
            $"GPU {GpuMs:0.00} ms; main thread: drawing {RenderMs:0.00} ms, game {ProcessMs:0.00} ms (chunks {_renderer / n:0.00}, of it trees {_trees / n:0.00}; server {_poll / n:0.00}), physics {_physics / n:0.00} ms; " +
            $"draw calls {_drawCalls / n:0} + shadows {_shadowCalls / n:0}; triangles {_triangles / n / 1e6:0.00} M + shadows {_shadowTriangles / n / 1e6:0.00} M; objects {_objects / n:0}; " +
            $"video memory {Mb((long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed)):0} MB (textures {Mb((long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TextureMemUsed)):0}, buffers {Mb((long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.BufferMemUsed)):0}); " +
            $"memory: engine {Mb((long)OS.GetStaticMemoryUsage()):0} MB, game {Mb(GC.GetTotalMemory(false)):0} MB, whole process {Mb(process.WorkingSet64):0} MB; " +
            $"collections {GC.CollectionCount(0) - _gen0} gen0, {GC.CollectionCount(2) - _gen2} gen2, paused {gcMs:0} ms");
    }
}
