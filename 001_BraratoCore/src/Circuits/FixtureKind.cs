/*
 * Fixture kinds held in a byte, with None as the zero default.
 */
namespace Brarato.Core.Circuits;

public enum FixtureKind : byte
{
    None,
    Wire,
    Battery,
    Lamp,
    Lever,
    Relay,
    Torch,
    Switch,
}
