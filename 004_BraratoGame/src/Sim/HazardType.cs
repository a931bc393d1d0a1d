namespace Brarato.Game.Sim;

/// <summary>Kind of a raid-map hazard field; the layout draws from the first four.</summary>
public enum HazardType : byte
{
    Minefield,
    IonStorm,
    Radiation,
    Debris,
}
