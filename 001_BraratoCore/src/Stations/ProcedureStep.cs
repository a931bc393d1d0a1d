namespace Brarato.Core.Stations;

using System;
using System.Collections.Generic;
using System.Linq;
using Items;

/// <summary>
/// A step of a batch: what the person puts in or does, and what they wait for before
/// the next one. The wait is either seconds at the controls or a reading.
/// </summary>
public enum StepKind
{
    PutIn,   // add metal from stock: Kg
    Light,   // light the hearth
    Air,     // set the machine's air: Value 0..1
    Pour,    // carry the melt to the ingot mould
    PourMould, // carry the melt into a mould for a part: Item is the part
    TakeOut, // carry the finished workpiece out,
}

public enum WaitKind : byte
{
    None,        // the next step needs no wait of its own
    Seconds,     // wait this long: Until
    HotterThan,  // wait until the workpiece is at this temperature: Until
    CoolerThan,  // or down to this one
    Settled,     // wait until nothing is changing any more
}

/// <summary>
/// A batch's procedure, read off the rig: what is put in, how the machine is run, and
/// when the next thing waits. A batch therefore breaks on a procedure a person can follow
/// and says what went wrong in their words.
/// </summary>
public sealed record ProcedureStep(StepKind Kind, string Item = "", double Kg = 0, double Value = 0,
                                   WaitKind Wait = WaitKind.None, double Until = 0,
                                   bool Bellows = false)
{
    /// <param name="items">For the ingredients' names, so a step reads an item's name rather than its key.</param>
    public string Describe(ItemRegistry items)
    {
        // "0.#" keeps at most one decimal, so 3.0 kg reads "3 kg". An unknown item shows its key.
        var act = Kind switch
        {
            StepKind.PutIn => FormattableString.Invariant($"{Kg:0.#} kg of {(items.Contains(Item) ? items[Item].Name.ToLowerInvariant() : Item)}"),
            StepKind.Light => "light",
            StepKind.Air => Value <= 0.15 ? "air shut" : FormattableString.Invariant($"air {Value * 100:0}%"),
            StepKind.Pour => "pour into the ingot mould",
            StepKind.PourMould => items.MouldOf(Item) is { } mould ? $"pour into a {mould.Kind.Name} for a {mould.What}" : "pour into a mould",
            _ => "take it out",
        };
        // Invariant formatting keeps "1,540 °C" the same in every culture. Every wait that isn't
        // empty ends in ": ", which the bellows rewrite below cuts off.
        var wait = Wait switch
        {
            WaitKind.Seconds => FormattableString.Invariant($"after {Until:0} s: "),
            WaitKind.HotterThan => FormattableString.Invariant($"at {Until:#,0} °C: "),
            WaitKind.CoolerThan => FormattableString.Invariant($"once down to {Until:#,0} °C: "),
            WaitKind.Settled => "when it's all done: ",
            _ => "",
        };
        // A step taken while working the bellows says so in its wait:
        // "at 1,540 °C, working the bellows: pour into the ingot mould".
        if (Bellows && wait.Length > 0) wait = wait[..^2] + ", working the bellows: ";
        return wait + act;
    }

    /// <summary>
    /// Groups are joined with "; " and steps inside a group with ", ". For example: "light, air
    /// 60%; after 30 s: 2 kg of copper". No steps give an empty string.
    /// </summary>
    public static string Describe(IReadOnlyList<ProcedureStep> steps, ItemRegistry items) =>
        string.Join("; ", Group(steps).Select(g => string.Join(", ", g.Select(s => s.Describe(items)))));

    /// <summary>
    /// A step that waits starts its own group, and the steps up to the next wait join it
    /// with ", ".
    /// </summary>
    static IEnumerable<List<ProcedureStep>> Group(IReadOnlyList<ProcedureStep> steps)
    {
        var group = new List<ProcedureStep>();
        foreach (var step in steps)
        {
            // A first step that waits starts the first group itself. The count check keeps an
            // empty group from being yielded.
            if (step.Wait != WaitKind.None && group.Count > 0) { yield return group; group = []; }
            group.Add(step);
        }
        if (group.Count > 0) yield return group;
    }
}
