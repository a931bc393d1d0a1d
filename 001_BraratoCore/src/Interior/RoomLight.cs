/*
 * Four byte-sized room lighting states; the last three members only repeat earlier values.
 */
namespace Brarato.Core.Interior;

public enum RoomLight : byte
{
    Normal = 0,
    Combat = 1,
    Emergency = 2,
    Dark = 3,
    CombatAlert = Combat,
    PowerOffTask = Dark,
    Off = Normal,
}
