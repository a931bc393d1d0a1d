/*
 * Rebuilds a mechanism from the world by walking a belt's loop and looking up parts through the
 * supplied partAt lookup. Every loop position must hold a wheel. Each distinct wheel is then
 * searched for neighbouring cranks, pawls, weight boxes and hoppers. A neighbour is kept only when
 * its own wheel lookup names this wheel, so it is paired with exactly that one wheel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

public sealed record Mechanism(
    Belt? Belt,
    IReadOnlyList<MechanismPart> Wheels,
    IReadOnlyList<(MechanismPart Crank, MechanismPart Wheel)> Cranks,
    IReadOnlyList<(MechanismPart Box, MechanismPart Wheel)> Boxes,
    IReadOnlyList<(MechanismPart Pawl, MechanismPart Wheel)> Pawls,
    IReadOnlyList<(MechanismPart Hopper, MechanismPart Wheel)> Hoppers)
{
    /// <summary>
    /// Re-discovers the mechanism along a belt's loop: every wheel the loop
    /// passes, the cranks and pawls beside each wheel's axle, and the weight
    /// boxes and hoppers next to it. Null when the belt has no path or a
    /// position of its loop holds no wheel.
    /// </summary>
    public static Mechanism? Assemble(Belt belt, Func<BlockPos, MechanismPart?> partAt)
    {
        if (belt.Path == null) return null;
        var located = new List<MechanismPart>();
        // A loop may pass the same wheel more than once, so located can hold repeats; they are
        // kept in Wheels as the loop order.
        foreach (var position in belt.Loop)
            if (partAt(position) is not { Kind: PartKind.Wheel } wheel) return null;
            else located.Add(wheel);

        var cranks = new List<(MechanismPart, MechanismPart)>();
        var boxes = new List<(MechanismPart, MechanismPart)>();
        var pawls = new List<(MechanismPart, MechanismPart)>();
        var hoppers = new List<(MechanismPart, MechanismPart)>();
        // Deduplicating by position stops a repeated wheel from pairing its neighbours twice.
        foreach (var wheel in located.DistinctBy(w => w.Position))
        {
            // Axis 0 gives an X offset of ±1 and any other axis a Z offset of ±1. For example, a
            // wheel at x=5 with axis 0 checks x=4 and x=6.
            var across = wheel.Axis == 0 ? (1, 0) : (0, 1);
            foreach (var side in new[] { -1, 1 })
            {
                var part = partAt(wheel.Position.Offset(side * across.Item1, 0, side * across.Item2));
                // A crank or pawl sitting between two wheels is attached only to the wheel that
                // WheelForCrank returns.
                if (part != null && part.Kind is PartKind.Crank or PartKind.Pawl
                    && MechanismParts.WheelForCrank(part.Position, partAt) == wheel)
                    (part.Kind == PartKind.Crank ? cranks : pawls).Add((part, wheel));
            }
            foreach (var (dx, dy, dz) in Circuits.Fixture.Directions)
            {
                MechanismPart? box = null, hopper = null;
                var partType = partAt(wheel.Position.Offset(dx, dy, dz));
                switch (partType)
                {
                    case { Kind: PartKind.WeightBox }: box = partType; break;
                    case { Kind: PartKind.Hopper }: hopper = partType; break;
                }
                // Each direction holds at most one part, so at most one of box and hopper is set
                // here.
                if (box != null && MechanismParts.WheelForBox(box.Position, partAt) == wheel)
                    boxes.Add((box, wheel));
                else if (hopper != null && MechanismParts.WheelForHopper(hopper.Position, partAt) == wheel)
                    hoppers.Add((hopper, wheel));
            }
        }
        return new Mechanism(belt, located, cranks, boxes, pawls, hoppers);
    }

    /// <summary>
    /// Distinct removes the repeats that Wheels keeps from the loop, so each wheel is listed once.
    /// </summary>
    public IEnumerable<MechanismPart> Parts =>
           Wheels.Distinct().Concat(Cranks.Select(c => c.Crank)).Concat(Boxes.Select(b => b.Box))
               .Concat(Pawls.Select(p => p.Pawl)).Concat(Hoppers.Select(h => h.Hopper));
}
