using Brarato.Core.Display;

namespace Brarato.Client;

/// <summary>One entry of the measured column: its index among the entries and its levels, one per switch.</summary>
public ref struct MeasureLadder
{
    public int index;
    public GraphicsLevel[] levels;
}
