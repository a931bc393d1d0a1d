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
    private bool _away;

    /// <summary>The notice due where the player now stands (x, z in metres) at the time given: nearing the ward
    /// from inside, leaving the zone, or coming back into it from AwayMetres out. A move of more than JumpMetres
    /// at once (a respawn, a fall) only takes the new place. Each notice is given again only after
    /// AgainAfterSeconds.</summary>
    public WardNotice Update(float x, float z, double now)
    {
        var inside = WorldLayout.MetresInsideFreeZone(x, z);
        var before = _inside;
        _inside = inside;
        if (before is not { } was || MathF.Abs(inside - was) > JumpMetres) return WardNotice.None;
        var notice = was >= NearingMetres && inside is >= 0 and < NearingMetres ? WardNotice.Nearing
            : was >= 0 && inside < 0 ? WardNotice.Left
            : was < 0 && inside >= 0 && _away ? WardNotice.Back
            : WardNotice.None;
        if (inside <= -AwayMetres) _away = true;
        if (inside >= 0) _away = false;
        if (notice == WardNotice.None) return notice;
        if (_given[(int)notice] is { } given && now - given < AgainAfterSeconds) return WardNotice.None;
        _given[(int)notice] = now;
        return notice;
    }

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
