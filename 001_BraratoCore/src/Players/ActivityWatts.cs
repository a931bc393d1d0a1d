/*
 * Holds the power the body draws, in watts, for each activity; For picks the matching figure, and
 * any activity not named falls back to resting.
 */
namespace Brarato.Core.Players;

public sealed record ActivityWatts
{
    public required double Resting { get; init; }
    public required double Walking { get; init; }
    public required double Working { get; init; }
    public required double Swimming { get; init; }
    public required double Running { get; init; }

    public double For(Activity activity) => activity switch
    {
        Activity.Walking => Walking,
        Activity.Running => Running,
        Activity.Swimming => Swimming,
        Activity.Working => Working,
        _ => Resting
    };
}
