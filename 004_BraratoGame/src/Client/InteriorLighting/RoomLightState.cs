using Brarato.Core.Interior;

namespace Brarato.Game.Client.InteriorLighting;

/// <summary>
/// The light state applied to one room: a <see cref="Mode"/>, a <see cref="NoPower"/> flag
/// and a <see cref="Smoke"/> amount.
/// </summary>
public readonly record struct RoomLightState(
    RoomLight Mode,
    bool NoPower = false,
    float Smoke = 0f);
