namespace Brarato.Core.Stations;

using Brarato.Core.Items;

/// <summary>One row of the *chemistry-work catalogue — a recipe a Shaper can
/// make from the station. <paramref name="Conditions"/> is the whole gate in
/// one string: a tool in the worker's hand (<c>with blowpipe</c>,
/// <c>with knife</c>, …), a vessel state (<c>with cold mixture</c>,
/// <c>with warm mixture</c>), or empty for "anything goes". Composition mirrors
/// SpecialJobWork — this matches on those shapes, not full condition evaluation.
/// See specs/world-state.md "Stations as work sites".</summary>
/// <seealso cref="Brarato.Core.Construction.Conditions"/>
public sealed record ChemistryWork(
    IReadOnlyList<ItemAmount> In, IReadOnlyList<ItemAmount> Out, string Conditions,
    IReadOnlyList<string> Seen)
{
    /// <summary>Tool-shape conditions a worker can hold in the off-hand while
    /// the work runs: <c>with &lt;kind&gt;</c> for kinds in this list means the
    /// tool rides in a hand rather than as an item input. The tool definitions
    /// (<see cref="Brarato.Core.Items.ToolSchema"/>) declare ~30 conditions
    /// overall — <c>with scales</c> is an item input (it enforces a recipe's
    /// measurement), <c>with solvent</c> / <c>with oil</c> can be a hand-held
    /// tool like blowpipe or knife. This implements only the two actually
    /// exercised by chemistry-work: <c>blowpipe</c> (Jet Stencil) and
    /// <c>knife</c> (Resin Jet). Adding more is one entry here once the
    /// producing recipe shows up. See specs/world-state.md "Chemistry-work
    /// catalogue".</summary>
    public IReadOnlyList<string> Hands { get; init; } = Array.Empty<string>();
}

/// <summary>Decorative appearance for a vessel-shaped <see cref="Item"/>
/// after some prior chemistry-work — the *vessel barrel's "wet, dun-brown
/// liquid in a simple wood barrel" (Dega Blend) is the first concrete
/// case. All fields are pre-resolved at world-build (the producing work is
/// inlined into the vessel's display strings) so the world-query
/// (<c>describe_item</c>) is a pure read with no force evaluation. See
/// specs/world-state.md "Amorphous-input recipes".</summary>
/// <param name="Looks">Free prose for the vessel's contents — colour,
/// texture, translucency, e.g. <c>"wet, dun-brown liquid"</c>.</param>
/// <param name="Smell">Free prose for the vessel's contents — olfactory
/// detail, e.g. <c>"a sour-vinegary, chemical reek"</c>.</param>
/// <param name="LiquidRgb">Optional floor-of-tint hint for any future
/// per-vessel contents swatch. Prose-only; reserved for the deferred
/// renderer slot.</param>
/// <param name="SolidRgb">Optional tint hint for any settled solids, in the
/// same manner as <paramref name="LiquidRgb"/>.</param>
/// <param name="SolidsItem">Optional child <see cref="Item"/> kind for any
/// settled solids — <c>sediment</c> on Dega Blend. The instance is
/// spawned separately under <c>[contents: parent] [kind: &lt;SolidsItem&gt;]
/// [state: settled-down]</c> when the work consumes its non-matching outputs;
/// the field is carried here so a future read-side or thermal-equilibration
/// rule can surface the cross-reference without re-parsing the vessel's
/// Looks prose.</param>
/// <seealso cref="ChemistryWork.Out"/>
public sealed record VesselLooks(string Looks, string Smell, string? LiquidRgb, string? SolidRgb,
    string? SolidsItem);
