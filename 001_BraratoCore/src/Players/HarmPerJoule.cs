namespace Brarato.Core.Players;

/// <summary>
/// The per-strike shock of one joule for a body part: <see cref="Edge"/>
/// is the damage one joule does in a swing or slash, <see cref="Point"/>
/// in a thrust, <see cref="Blunt"/> in a crushing blow.
/// </summary>
public sealed record HarmPerJoule
{
    public required double Edge { get; init; }
    public required double Point { get; init; }
    public required double Blunt { get; init; }

    /// <summary>
    /// Any strike kind other than Edge or Point, including an undefined enum value, gets Blunt
    /// instead of throwing.
    /// </summary>
    public double For(StrikeKind strike) => strike switch
    {
        StrikeKind.Edge => Edge,
        StrikeKind.Point => Point,
        _ => Blunt,
    };
}
