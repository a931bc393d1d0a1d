namespace Brarato.Game.Client.Raid.Systems;

/// <summary>What my ship carries and commands (systems section 4).</summary>
public struct OwnSystems
{
    public bool Valid;
    public int DroneCapacity, DronesInBays, DronesOut, Operators;
    public bool CanCommand;
    public string LaunchBlock;
    /// <summary>Drones in the bays by type.</summary>
    public (int Type, int Count)[] Loaded;
    public int MineRock;
    public string RockName;
    public float RockLeft;
    public string MineStatus;
    public int FuelRequired, FuelCells;
    public bool HasJumpDrive;
    public byte Condition;
    public int Towing;
    public float TowForce;
    public bool Towed;
    public bool EmergencyJump;
    public float EmergencyLeft;
    public int EmergencyKits;
    public bool HasJammer, JammerOn;
    public float JamPressure;
    public float SensorRangeMult, LockTimeMult;
    public float LockPendingLeft;
    public float LockRange;
}

/// <summary>My carrier assignment (systems section 9).</summary>
public struct OwnCarrier
{
    /// <summary>The carrier my ship sits in, 0 for none.</summary>
    public int CarriedBy;
    public bool Docked;
    /// <summary>A carrier close enough to dock with, 0 for none.</summary>
    public int NearCarrier;
    /// <summary>Why docking is refused, empty when it isn't.</summary>
    public string DockBlock;
}

/// <summary>My broadcast objective (systems section 7).</summary>
public struct ClientObjective
{
    public bool Valid;
    public string Mode;
    public string Description;
    public byte Kind;
    public float Fraction;
    public int Current, Target;
    public bool Complete;
    public bool NeedsExtraction;
    public string TargetFaction;
}
