using System.Numerics;
using System.Text.Json.Serialization;
using Brarato.Core.Chemistry;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// One rack of the offload (survey II N6). Twenty slots, one bank and its mould a slot each, and a
/// freshly-poured mould that cannot be taken out while it is still too hot to seal the vents.
/// </summary>
public sealed record RackSlot(string? Mould, string Part, double Kg, double SecondsLeft, bool Short)
{
    /// <summary>
    /// Counts as cool at zero or below, so a timer that runs past zero still reads cool without
    /// clamping.
    /// </summary>
    public bool Cool => SecondsLeft <= 0d;
}

/// <summary>One start of the furnace (survey III N3): the steps it follows, what goes in and what
/// comes out, the peak it held, how long it stood there, and the air and the bellows it drew.</summary>
public sealed record FurnaceRun(
    IReadOnlyList<ProcedureStep> Steps,
    IReadOnlyList<ItemAmount> In,
    IReadOnlyList<ItemAmount> Out,
    double PeakC,
    double Seconds,
    double Air,
    bool Bellows,
    IReadOnlyList<string> Seen);
