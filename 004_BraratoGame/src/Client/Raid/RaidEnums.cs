namespace Brarato.Game.Client.Raid;

/// <summary>What the local player is doing in the raid; <see cref="RaidSession.Mode"/> derives it each frame.</summary>
public enum ViewMode
{
    None,
    Pilot,
    Walking,
    Eva,
    Station,
    Dead,
    Gunner = Station,
    Tactical = Station,
    Base = Pilot,
    Season = Station,
    TopDown = Station,
    Boot = None,
    Crew = Walking,
    shipFlight = Pilot,
    embarked = Station,
    Firewall = Walking,
}

/// <summary>The pilot's camera.</summary>
public enum PilotView
{
    ThirdPerson,
    Cockpit,
}

/// <summary>The pose the first-person arms take.</summary>
public enum FpArmsMode
{
    Hidden,
    Walk,
    Ladder,
    Seated,
    SeatedWeapon,
    Console,
    Eva,
}

/// <summary>How a hit landed. The values are the kind byte the server sends in its gunnery hit notes
/// (0 hit, 3 shield, 4 module destroyed).</summary>
public enum HitResultKind : byte
{
    Hit = 0,
    Ricochet = 1,
    Penetration = 2,
    Shield = 3,
    ModuleDestroyed = 4,
    Fire = 5,
}

public enum CombatSound
{
    Fire,
    Hit,
    Explosion,
    Flare,
}

public enum HitLayer
{
    None,
    Shield,
    Armor,
    Hull,
}

public enum ExplosionSize
{
    Small,
    Medium,
    Large,
    Capital,
}

public enum InteractionSound
{
    LootOpen,
    LootClose,
    TractorOn,
    TractorOff,
    Airlock,
    Hatch,
}
