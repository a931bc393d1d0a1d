namespace Brarato.Core.World;

/// <summary>
/// The notices at the Free Zone's edge: nearing the ward, leaving the zone and coming
/// back into it. The two thresholds differ (<see cref="NearingMetres"/> and
/// <see cref="AwayMetres"/>) so a player near the line doesn't hear the notice for every
/// step across it, and a notice can repeat once past <see cref="AgainAfterSeconds"/>.
/// </summary>
public sealed class FreeZoneWard
{
    public const float NearingMetres = 30;
    public const float AwayMetres = 80;
    public const double AgainAfterSeconds = 180;
    public const float JumpMetres = 10;

    private readonly double?[] _given = new double?[4];
    private float? _inside;

    /// <summary>The lines a notice shows.</summary>
    public static IReadOnlyList<string> Words(WardNotice notice)
    {
        switch (notice)
        {
            case WardNotice.Nearing:
                return ["The shimmering ward ahead marks the edge of the Free Zone. Beyond it, other players can attack you."];
            case WardNotice.Left:
                return
                [
                    "You've left the Free Zone: other players can attack you out here.",
                    "Hunting beasts live out here, and falling trees and earth can hurt you.",
                ];
            case WardNotice.Back:
                return ["You're back in the Free Zone: no other player can attack you here."];
            // Any other notice value shows no lines rather than throwing.
            default:
                return [];
        }
    }
}
