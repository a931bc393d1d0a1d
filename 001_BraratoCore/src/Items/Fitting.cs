using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Items;

/// <summary>
/// Decides whether a head and a handle bind together with a fastening type and size, and what a
/// fastening leaves behind once its tool is done.
/// </summary>
public static class Fitting
{
    public const double WedgeGapCm = 0.5;
    public const double DrivenInCm = 0.1;
    public const double PinGapCm = 0.3;
    /// <summary>
    /// The eye check uses this as a gap in cm, while Leftover uses it as a cord looseness
    /// threshold. Changing it moves both.
    /// </summary>
    public const double HalfLoose = 0.5;
    public const double WoodSplits = 0.6;
    /// <summary>
    /// Tolerance in cm, so a measurement lying exactly on a bound is not refused over rounding.
    /// </summary>
    const double Slack = 0.01;

    /// <summary>
    /// How this type fits the handle handed in and the head it is to hold, and why not when it does not.
    /// </summary>
    public static FitVerdict Check(FasteningType type, FasteningSize size, PartFit head, PartFit handle, double headKg)
    {
        // A knapped head is refused here for eye and socket joints, so the cases below never see
        // one. Only a lashing can bind it.
        if (head.Knapped && type.Joint != ToolJoint.Lashed)
        {
            return new(Fits: false, Why: type.Joint == ToolJoint.Eye
                ? "A knapped stone has no eye for a handle: only cord binds it on."
                : "A knapped stone has no hole for a pin: only cord binds it on.");
        }

        // Eye and socket return from inside their cases. Every other joint falls through to the
        // cord check after the switch.
        switch (type.Joint)
        {
            case ToolJoint.Eye:
                if (head.EyeCm is not { } eye)
                {
                    return new(Fits: false, Why: "Needs a head with an eye for the handle to go through. Add a hole on the Shape tab.");
                }

                if (handle.HeadEndCm > eye + Slack)
                {
                    return new(Fits: false, Why: FormattableString.Invariant($"The handle is too thick for the {eye:0.#} cm eye: {handle.HeadEndCm:0.#} cm at its head end."));
                }

                double across = handle.AcrossWithin(head.EyeDepthCm);
                // Within the depth of the eye, the handle may run up to DrivenInCm thicker than
                // the eye, because it is driven in. For a 3.0 cm eye, the head end may be at most
                // 3.01 cm, but up to 3.11 cm is allowed within the eye's depth.
                if (across > eye + DrivenInCm + Slack)
                {
                    return new(Fits: false, Why: FormattableString.Invariant($"The handle is too thick for the {eye:0.#} cm eye: {across:0.##} cm across within {head.EyeDepthCm:0.#} cm of its head end, as deep as the eye runs."));
                }

                // The head end may be at most HalfLoose under the eye. For a 3.0 cm eye, anything
                // below 2.49 cm rattles.
                if (handle.HeadEndCm < eye - HalfLoose - Slack)
                {
                    return new(Fits: false, Why: FormattableString.Invariant($"The handle rattles in the {eye:0.#} cm eye: only {handle.HeadEndCm:0.#} cm at its head end."));
                }

                // The size is picked from the eye alone, so a handle that passes the checks above
                // fits with exactly one size.
                var fits = type.SizeForEye(eye);
                return fits == size
                    ? new(Fits: true, Why: "Fits: the handle goes through the eye, and the wedge spreads it tight.")
                    : new(Fits: false, Why: FormattableString.Invariant($"A {size.Name} {type.Name} doesn't suit a {eye:0.#} cm eye: use {fits.Name}."));

            case ToolJoint.Socket:
                if (head.CrossHoleCm is not { } hole || handle.HeadEndHoleCm is not { } handleHole)
                {
                    return new(Fits: false, Why: "Needs a hole through both parts. "
                        + (head.CrossHoleCm is null ? "This head has none." : "This handle has none near its head end."));
                }

                if (head.TangCm is not { })
                {
                    return new(Fits: false, Why: $"A {type.Name} holds a blade's tang in its handle, and this head has no tang: fasten it another way.");
                }

                // The pin has to pass the narrower of the two holes.
                var through = System.Math.Min(hole, handleHole);
                double pin = size.Mm / 10.0;    // 10 mm = 1 cm
                if (pin > through + Slack)
                {
                    return new(Fits: false, Why: FormattableString.Invariant($"Too thick for the {through * 10.0:0} mm holes."));
                }

                // The pin must fall between through − PinGapCm and through. With holes of 0.8 and
                // 0.6 cm, a 7 mm pin is too thick, a 4 mm pin fits and a 2 mm pin rattles, since
                // 0.2 < 0.29.
                return pin < through - PinGapCm - Slack
                    ? new(Fits: false, Why: FormattableString.Invariant($"Rattles in the {through * 10.0:0} mm holes: use a thicker one."))
                    : new(Fits: true, Why: type.NeverLoose
                        ? "Fits, and hammered over it never works loose."
                        : "Fits through both holes.");
        }

        // Cord wraps around whatever is there to wrap around, and never has to pass through anything again.
        return headKg > type.HeavyHeadKg + 1e-9 && size.Metres < type.Sizes.Max(s => s.Metres)
            ? new(Fits: false, Why: FormattableString.Invariant($"A head over {type.HeavyHeadKg:0.#} kg needs {type.Sizes[^1].Name} of cord: this one weighs {headKg:0.##} kg."))
            : new(Fits: true, Why: head.Knapped
                ? "Binds a knapped stone to any handle: nothing else can, as it has no hole. It works loose with use, so lash it again now and then."
                : "Binds any two parts. It works loose with use, so lash it again now and then.");
    }

    /// <summary>Whether any size of `type` binds this head to this handle for a head of `headKg`.</summary>
    public static bool AnySize(FasteningType type, PartFit head, PartFit handle, double headKg) =>
        type.Sizes.Any(size => Check(type, size, head, handle, headKg).Fits);

    /// <summary>
    /// The verdict for a tool's own head, handle and binding, or <c>null</c> when the tool lacks any of
    /// them or they cannot be looked up.
    /// </summary>
    public static FitVerdict? OfTool(ItemRegistry items, ItemType? tool)
    {
        // Returns null when the tool lacks a head, handle or binding, when the binding is not a
        // fastening, or when either part has no outline.
        if (tool is not { HeadPart: { } headId, HandlePart: { } handleId, BindingPart: { } bindingId }
            || items.FasteningOf(bindingId) is not (var kind, var size)
            || items.OutlineOf(headId) is not { } headOutline || items.OutlineOf(handleId) is not { } handleOutline)
        {
            return null;
        }

        // The head's weight is the head item's own UnitKg.
        return Check(kind, size, headOutline.Fittings, handleOutline.Fittings, items[headId].UnitKg);
    }

    /// <summary>
    /// What a finished tool leaves behind, as judged by the fastening it came off and how it came to end:
    /// cord comes back whole unless it had worked too loose; a fastening that never works loose is cut
    /// out and comes away as what it is made of; a wooden one splits when `roll` falls under
    /// <see cref="WoodSplits"/>. A binding with no fastening type comes back as <c>(null, 0, null)</c>.
    /// </summary>
    /// <param name="fastening">The binding id the tool was rigged with.</param>
    /// <param name="looseness">How loose the cord had worked.</param>
    /// <param name="roll">The work's roll, in [0, 1).</param>
    public static (string? Replacement, double Kg, string? Why) Leftover(ItemRegistry items, string? fastening, double looseness, double roll)
    {
        // An unknown id, or one that is not a fastening, leaves nothing behind.
        if (!items.Contains(fastening) || items.FasteningOf(fastening) is not (var kind, _))
        {
            return (null, 0, null);
        }

        var shape = items[fastening];
        if (kind.IsCord)
        {
            // Looseness of exactly HalfLoose still gives the cord back.
            return looseness > HalfLoose
                ? (null, 0, "the cord had worked too loose to use again")
                : (fastening, shape.UnitKg, null);
        }

        // If the material it is made of is not a known item, this falls through to the wood check.
        string? anvilShaft = kind.NeverLoose ? shape.MadeOf : null;
        if (anvilShaft is not null && items.Contains(anvilShaft))
        {
            return (anvilShaft, shape.UnitKg, $"the {kind.Name} was cut out, and came away as {Lower(items[anvilShaft].Name)}");
        }

        string? wood = shape.MadeOf;
        // With roll in [0, 1), a wooden fastening splits 60% of the time. Its name is cut at the
        // first comma before being lowered.
        return wood is not null && items.Contains(wood) && items[wood].Material?.Class == "wood" && roll < WoodSplits
            ? (null, 0, $"the {Lower(shape.Name.Split(',')[0])} split")
            : (fastening, shape.UnitKg, null);
    }

    /// <summary>
    /// The smallest of a type's sizes that fits, with that size's own verdict, falling back to the
    /// first size and its verdict when none does.
    /// </summary>
    public static (FasteningSize Size, FitVerdict Verdict) BestSize(FasteningType type, PartFit head, PartFit handle, double headKg)
    {
        // This relies on Sizes being smallest first, so the first size that fits is the smallest.
        foreach (var size in type.Sizes)
        {
            var verdict = Check(type, size, head, handle, headKg);
            if (verdict.Fits)
            {
                return (size, verdict);
            }
        }

        // This verdict explains why the first size fails. An empty Sizes list cannot be indexed
        // here.
        return (type.Sizes[0], Check(type, type.Sizes[0], head, handle, headKg));
    }

    /// <summary>How loose a type comes to be worked with `energyJ`: 0 for types that cannot come loose.</summary>
    public static double LooseningByWork(FasteningType type, double energyJ) =>
        type.LooseAfterJ > 0 ? System.Math.Max(0, energyJ) / type.LooseAfterJ : 0;

    /// <summary>
    /// Only the first character is lowered, and an empty string comes back unchanged.
    /// </summary>
    static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];
}

/// <summary>Whether a head and a handle bind together with a type and size.</summary>
/// <param name="Fits">Whether they bind.</param>
/// <param name="Why">The words shown for the verdict.</param>
public sealed record FitVerdict(bool Fits, string Why);

/// <summary>
/// One way of binding parts together, such as a cord lashing, a handle through an eye, or a pin
/// through holes in both parts.
/// </summary>
public sealed record FasteningType
{
    /// <summary>The key used for this type in the item data.</summary>
    public required string Key { get; init; }

    /// <summary>Shown in the haft screen: what it binds.</summary>
    public required string Title { get; init; }

    public required string Name { get; init; }

    /// <summary>What the wood wedge is, where a wedge appears at all.</summary>
    public string? WoodName { get; init; }

    /// <summary>eye, socket, or anything else for a lashing.</summary>
    public required string Holds { get; init; }

    public string Description { get; init; } = "";

    public IReadOnlyList<string> Classes { get; init; } = System.Array.Empty<string>();

    /// <summary>The fibre it is twisted from; set only for cord.</summary>
    public string? MadeFrom { get; init; }

    /// <summary>Smallest first.</summary>
    public required IReadOnlyList<FasteningSize> Sizes { get; init; }

    /// <summary>True when the fastening is hammered over, so it cannot come undone without being cut.</summary>
    public bool NeverLoose { get; init; }

    public double KgPerMetre { get; init; }

    public double FromKgPerMetre { get; init; }

    public double SecondsPerMetre { get; init; }

    /// <summary>A head heavier than this wants the largest size.</summary>
    public double HeavyHeadKg { get; init; }

    /// <summary>How much work it takes before the joint begins to give.</summary>
    public double LooseAfterJ { get; init; }

    public double FightsLikeMpa { get; init; }

    /// <summary>Which kind of joint this type makes, from <see cref="Holds"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public ToolJoint Joint => Holds switch
    {
        "eye" => ToolJoint.Eye,
        "socket" => ToolJoint.Socket,
        _ => ToolJoint.Lashed,
    };

    /// <summary>Whether this type's fastening is cord, which is known by its having a fibre it is made from.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsCord => MadeFrom is not null;

    /// <summary>
    /// Returns null when no size has the key.
    /// </summary>
    public FasteningSize SizeByKey(string key) => Sizes.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// The smallest of this type's sizes made for an eye narrower than its bound, or the largest size
    /// when the eye is wider than all of them. Never returns null.
    /// </summary>
    public FasteningSize SizeForEye(double eyeCm) =>
        Sizes.FirstOrDefault(size => size.EyeUnderCm is { } under && eyeCm < under) ?? Sizes[^1];
}
