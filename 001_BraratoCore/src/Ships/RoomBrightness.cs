/*
 * Three brightness levels; Low aliases Dim, and Standard aliases Normal, the zero default.
 */
namespace Brarato.Core.Ships;

public enum RoomBrightness
{
    Normal = 0,
    Dim = 1,
    Bright = 2,
    Low = Dim,
    Standard = Normal,
}
