namespace Brarato.Core.Ships;

public enum HullDetailKind
{
    /// <summary>
    /// Explicit values 0–9 stay fixed if members move; Antenna is default.
    /// </summary>
    Antenna = 0,
    Vent = 1,
    Fin = 2,
    NavLamp = 3,
    SpotLamp = 4,
    Dish = 5,
    Greeble = 6,
    Barrel = 7,
    Hazard = 8,
    Number = 9,
}

/// <summary>HullNumber is another name for Number, kept out of the enum's own members so GetValues lists each kind once.</summary>
public static class HullDetailKindNames
{
    extension(HullDetailKind)
    {
        public static HullDetailKind HullNumber => HullDetailKind.Number;
    }
}
