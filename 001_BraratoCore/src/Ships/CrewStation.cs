namespace Brarato.Core.Ships;

/// <summary>What a player's on-ship position does.</summary>
public enum CrewStation
{
    /// <summary>
    /// None is zero, so an unassigned player defaults to no station.
    /// </summary>
    None = 0,
    Pilot,    // at a pilot console
    Gunner,   // at a weapon console
    Engineer, // at an engine station, or out on the hull making a repair
    Sensor,   // at a sensor/targeting console
    Drone,    // at a drone console
    Helm = Pilot,
    CaptainSeat = Pilot,
    Gunnery = Gunner,
    RaidEngineering = Engineer,
    DroneOperator = Drone,
    Sensors = Sensor,
    Drones = Drone,
    Captain = Pilot,
    Cockpit = Pilot,
}
