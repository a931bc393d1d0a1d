using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// A length of rope carried by one drum, run over pulleys to a free end that may be tied
/// to a block or a body.  One length of rope is <see cref="RopeInfo.LengthM"/> long.
/// </summary>
public sealed class Rope
{
    public Rope(int id, ItemType item, string owner)
    {
        Id = id;
        Item = item.Key;
        // Throws before the object is returned when the item has no rope info, so a Rope always
        // has a non-null Info.
        Info = item.Rope ?? throw new ArgumentException($"The item '{item.Key}' isn't a length of rope.", nameof(item));
        UnitKg = item.UnitKg;
        Owner = owner;
    }

    public int Id { get; }
    public string Item { get; }          // the rope's item key
    public RopeInfo Info { get; }
    public double UnitKg { get; }
    public string Owner { get; }

    // ── what it is ──────────────────────────────────────────────────────────────
    public int Lengths { get; set; }                        // how many lengths of rope it's made of
    /// <summary>
    /// 255 is the byte's largest value and is the default for TieSlot.
    /// </summary>
    public const byte NoTieSlot = 255;                      // "not tied to an end of a body"

    // ── the last layout ─────────────────────────────────────────────────────────
    public BlockPos Drum { get; private set; }              // the drum it winds round
    public int Axis { get; private set; }                   // the drum's axis
    public IReadOnlyList<BlockPos> Pulleys { get; private set; } = Array.Empty<BlockPos>();		// in order, from the drum
    public RopePath Path { get; private set; }              // where it runs (null while it hasn't been laid)
    public BlockPos? TieBlock { get; set; }                 // the block it's tied to; null = tied in space
    public byte TieSlot { get; set; } = NoTieSlot;          // the end point of that block it's tied to
    public int TieBody { get; set; }                        // which body it's tied to
    public BlockPos TieOffset { get; set; }                 // the tied end's rest block in that body,
                                                            // measured from its origin
    public double OutM { get; set; }                        // how much is paid out, from the wound end

    /// <summary>
    /// Nothing here keeps OutM within TotalM, so this goes negative when more is paid out than the
    /// rope holds, e.g. 2 lengths of 5 m with 12 m out give −2 m.
    /// </summary>
    public double WoundM => TotalM - OutM;
    public double TotalM => Lengths * Info.LengthM;
    /// <summary>
    /// A zero length gives 0 rather than dividing by zero.
    /// </summary>
    public double KgPerMetre => Info.LengthM > 0 ? UnitKg / Info.LengthM : 0;
    public double MassKg => Lengths * UnitKg;
    /// <summary>
    /// Zero until a path is laid, and never negative when less is out than the laid path runs.
    /// </summary>
    public double FreeM => Path is { } p ? Math.Max(0, OutM - p.InPlaneM) : 0;   // how much of what's paid out runs beyond the laid path

    // ── what's acting on it ─────────────────────────────────────────────────────
    public double SpeedMps { get; set; }                    // + payed out, − reeled in (m/s)
    public double PullN { get; set; }                       // last tick: pull against the load (+) or the hand/dropping (−)
    /// <summary>
    /// Only defined when this rope is the <i>support</i> of a suspended/hanging body.
    /// Contains the force (N) that rope is holding.
    /// </summary>
    public double? HoldN { get; set; }
    public bool Hanging { get; set; }                       // its free end bears a load that it isn't resting on the ground
    public bool Caught { get; set; }                        // resting on the ground, and pulling is sliding that end along it
    public bool RunOut { get; set; }                        // all payed out and still pulling
    public Vector3 TieAt { get; set; }                      // where its free end is, for the viewer
    public bool Straining { get; set; }                     // holding a drum that hauls against it, with little rope payed out
    public bool Stalled { get; set; }                       // pulling the other way, with nothing left to reel in

    /// <summary>Lengths to hold a free end <paramref name="outM"/> off the drum, plus 2.5 m of margin.</summary>
    public int LengthsFor(double outM) => double.IsFinite(outM) && outM >= 0
        ? (int)Math.Ceiling((outM + 2.5) / Info.LengthM - 1e-9) : 0;

    /// <summary>Wind this rope onto a drum's axle, over its pulleys, to a free end tied between two points.</summary>
    public bool Lay(int axis, (BlockPos block, double radiusM) drum,
        IReadOnlyList<(BlockPos block, double radiusM)> pulleys, (Vector3 axisA, Vector3 axisB) tied)
    {
        // Lay it first toward the middle of the tied end, then tie it on where it departs.
        var start = (tied.axisA + tied.axisB) / 2;
        var path = RopePath.Build(axis, drum, pulleys, start);
        if (path == null) return false;
        var free = RopePath.TieOn(tied, path.Departure);

        // Lay it again toward the point it was tied on, and tie it on once more.
        var retry = RopePath.Build(axis, drum, pulleys, free);
        if (retry == null) return false;
        free = RopePath.TieOn(tied, retry.DepartureToward(free));

        // Nothing is stored until both builds succeed, so a failed lay leaves the previous layout
        // untouched.
        Axis = axis;
        Drum = drum.block;
        // A new array, so the caller's list can change without altering Pulleys.
        Pulleys = [.. pulleys.Select(p => p.block)];
        Path = retry;
        TieAt = free;
        // Paid-out length is the run inside the laid path plus the straight span from where it
        // leaves to the tie point, e.g. 3.2 m laid plus a 4 m span gives 7.2 m.
        OutM = retry.InPlaneM + Vector3.Distance(retry.DepartureToward(free), free);
        return true;
    }

    /// <summary>Wind this rope onto a drum's axle, over its pulleys, to a free end tied on a turned block.</summary>
    public bool Lay((BlockPos block, double radiusM, int axis) drum,
        IReadOnlyList<(BlockPos block, double radiusM, int axis)> pulleys, TurnedBox tied)
    {
        // The drum goes first because the path runs outward from it; Relay does the same with
        // Prepend.
        var all = new List<(BlockPos, double, int)>(1 + pulleys.Count);
        all.Add(drum);
        foreach (var pulley in pulleys) all.Add(pulley);

        // Lay it first toward the turned block's centre, then tie it on where it departs.
        var start = tied.Centre;
        var path = RopePath.Build(all, start);
        if (path == null) return false;
        var free = RopePath.TieOn(tied, path.Departure);

        // Lay it again toward the point it was tied on, and tie it on once more.
        var retry = RopePath.Build(all, free);
        if (retry == null) return false;
        free = RopePath.TieOn(tied, retry.DepartureToward(free));

        Axis = drum.axis;
        Drum = drum.block;
        Pulleys = [.. pulleys.Select(p => p.block)];
        Path = retry;
        TieAt = free;
        OutM = retry.InPlaneM + Vector3.Distance(retry.DepartureToward(free), free);
        return true;
    }

    /// <summary>Put this rope back on another drum's circuit, keeping its free end where it lies.</summary>
    public bool Relay((BlockPos block, double radiusM, int axis) drum,
        IReadOnlyList<(BlockPos block, double radiusM, int axis)> pulleys, Vector3 tieAt)
    {
        var all = pulleys.Prepend(drum).ToArray();
        var path = RopePath.Build(all, tieAt);
        if (path == null) return false;
        // Path, Drum, Axis and Pulleys are replaced; TieAt and OutM keep their previous values.
        Axis = drum.axis;
        Drum = drum.block;
        Pulleys = [.. pulleys.Select(p => p.block)];
        Path = path;
        return true;
    }
}
