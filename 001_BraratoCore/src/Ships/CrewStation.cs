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
    Turret = Gunner,
    Engineering = Engineer,
    Science = Sensor,
    Sensors = Sensor,
    Tactical = Sensor,
}

/// <summary>More names for the drone console and the pilot seat. They are properties, not members: past sixteen members the
/// runtime's sort of the names no longer keeps their order, and a value may print with another name.</summary>
public static class CrewStationNames
{
    extension(CrewStation)
    {
        public static CrewStation Dock => CrewStation.Drone;
        public static CrewStation Drones => CrewStation.Drone;
        public static CrewStation Command => CrewStation.Drone;
        public static CrewStation Captain => CrewStation.Pilot;
        public static CrewStation Cockpit => CrewStation.Pilot;
    }
}
