/*
 * A delegate from a station's piece type to a ushort, or null.
 */
namespace Brarato.Core.Blueprints.Catalog;

public delegate ushort? StationLooks(PieceType station);
