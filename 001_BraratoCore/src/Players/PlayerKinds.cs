namespace Brarato.Core.Players;

public enum LifeState
{
    Alive,
    Dead,
    Asleep,
    Stopping,
    Hidden,
    Standing = Alive,
    Down = Dead,
}

public enum DeathCause
{
    None,
    Thirst,
    Starvation,
    Fall,
    Drowning,
    CaveIn,
    FallingTree,
    Creature,
    Combat,
    Acid,
    Fumes,
    Gas,
    Poison,
    Blast,
}

public enum BodyZone
{
    Head,
    Body,
    Hands,
    Legs,
    Feet,
}

public enum StrikeKind
{
    Blunt,
    Edge,
    Point,
}

public enum BlowOutcome
{
    Glanced,
    Struck,
    Cut,
    Pierced,
    ArmorHeld,
    ThroughArmor,
    CutThroughArmor,
    PiercedArmor,
}
