namespace Brarato.Game.Client.Raid;

/// <summary>My own ship and suit as the snapshot's own-status block reports them (<see cref="RaidClient.Own"/>).</summary>
public struct OwnStatus
{
    public float Battery, BatteryCap;
    public float Heat, HeatCap;
    public bool Overheated;
    public float PowerSat, PowerLoad;
    public float Shield, ShieldCap;
    /// <summary>Entity id of the locked target, 0 for none.</summary>
    public int Lock;
    public int Tractor;
    public int Salvage;
    public float SalvageProgress;
    /// <summary>How many ships are attacking me.</summary>
    public int TargetedBy;
    public int IncomingMissiles;
    public int Flares;
    public bool HasDispenser;
    public float FlareCooldown;
    public float Oxygen, SuitHp;
}
