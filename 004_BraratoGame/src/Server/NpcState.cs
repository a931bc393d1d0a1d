namespace Brarato.Game.Server;

/// <summary>What an <see cref="NpcBrain"/> is doing; a patrol is where every brain starts.</summary>
public enum NpcState : byte
{
    Patrol,
    Attack,
    Escort,
    Salvage,
    Retreat,
    Investigate,
    Search,
    Escape,
}

/// <summary>The brain states under their short names.</summary>
public static class ShipBrain
{
    public const NpcState StIdle = NpcState.Patrol;
}
