namespace Brarato.Core.Mechanisms;

/// <summary>
/// Aggregate result of evaluating one tick of the drivetrain
/// network. Identifies what each entity actually did so the
/// mapgen tick driver can apply position deltas without needing
/// to know about pulleys, lines, cranks, or hoists separately.
///
/// <see cref="Belts"/> maps each pulley to its step;
/// <see cref="Lines"/> lists each line's turn; <see cref="Cranks"/>
/// lists each crank's turn; <see cref="Hoists"/> lists each hoist's
/// turn; <see cref="Jammed"/> flags a jam.
/// </summary>
public sealed record DrivetrainStep
{
    /// <summary>
    /// Per-pulley step from the belt evaluator. Key is the pulley's
    /// NodeId; value is the MechanismStep the pulley took this tick.
    /// </summary>
    public IReadOnlyDictionary<int, MechanismStep> Belts { get; init; }
        = new Dictionary<int, MechanismStep>();

    /// <summary>
    /// Per-line turn. Multiple lines may produce movement this tick.
    /// </summary>
    public IReadOnlyList<LineTurn> Lines { get; init; } = Array.Empty<LineTurn>();

    /// <summary>
    /// Per-crank turn. Multiple cranks may produce turns this tick;
    /// each is applied independently.
    /// </summary>
    public IReadOnlyList<CrankTurn> Cranks { get; init; } = Array.Empty<CrankTurn>();

    /// <summary>True when a jam occurred this tick.</summary>
    public bool Jammed { get; init; }

    /// <summary>
    /// Per-hoist step for this tick.
    /// </summary>
    public IReadOnlyList<HoistTurn> Hoists { get; init; } = Array.Empty<HoistTurn>();
}
