/*
 * Seven ship classes numbered 0 to 6 in declared order, with Corvette as the default.
 */
namespace Brarato.Core.Ships;

public enum ShipClass
{
    Corvette,
    Destroyer,
    Cruiser,
    Battleship,
    Carrier,
    Hauler,
    Miner,
}
