namespace Brarato.Game.Sim;

/// <summary>
/// Kind of a named raid-map site. Nebula, TransitHub and DeepSpace stay together in this order:
/// callers test the range Nebula..DeepSpace.
/// </summary>
public enum PoiKind : byte
{
    Station,
    Relay,
    CapitalHulk,
    WreckField,
    Derelict,
    Wreck,
    SmallWreck,
    MiningRig,
    BeaconTower,
    Cache,
    AsteroidBase,
    Mothership,
    Nebula,
    TransitHub,
    DeepSpace,
}
