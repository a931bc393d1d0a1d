/*
 * Five provinces, valued 0 to 4 in declared order.
 */
namespace Brarato.Core.World.Generation;

public enum Province
{
    Basin,
    Granite,
    Highlands,
    Limestone,
    Volcanic
}
