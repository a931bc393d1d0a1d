/*
 * Lists the biomes world generation tells apart; the 24 members take the values 0 to 23 in
 * declared order.
 */
namespace Brarato.Core.World.Generation;

public enum Biome
{
    Alpine,
    Badlands,
    Beach,
    Burns,
    Coast,
    ColdForest,
    Crystal,
    CrystalFields,
    Desert,
    Forest,
    FumeValleys,
    Grassland,
    Jungle,
    OozeFens,
    Rainforest,
    SaltFlats,
    Scrub,
    Seabed,
    Swamp,
    Taiga,
    Tarn,
    TemperateForest,
    Tundra,
    VolcanicBadlands
}
