namespace Brarato.Core.Stations;

public enum StationKind
{
    Bench,
    Tools,
    Furnace,
    Still,
    Smithy,
    Tester,
    Chemistry,
    Flue,
    Mortar,
    Sluice,
    WashingTable,
    Anvil,
    Assembler,
    Flume,
    Foundry,
    Hammer,
    Humming,
    Loom,
    MiniFurnace,
    MortarBowl,
    Press,
    Seat,
    StoneMortar,
    WashTrough,
    WaterBarrel,
    WaterStill,
    Well,
}

public enum StationPlace
{
    Hearth,
    Crucible,
    Fuel,
    Charge,
    FuelBed,
    OreBed,
    Mould,
    Pool,
    Product,
    Liquid,
    Shelf,
    Washer,
    WasherDone,
    Burner,
    Container,
    Fire,
    Heat,
    HomeStore,
    In,
    InWorld,
    Inside,
    Left,
    Right,
    Out,
    Output,
    Pack,
    Primer,
    Tubs,
    Vapor,
}

public enum BenchJobKind
{
    Make,
    Assemble,
    SmeltParts,
    Build,
    Grind,
    Part,
    Plan,
    Reforge,
    Secure,
    Sharpen,
    Smelt,
    Strip,
    TakeApart,
}

public enum AnvilWork
{
    Sound,
    Wire,
    Sheet,
    Plate,
    Pan,
}

public enum AutoStep
{
    Heating,
    Smelting,
    Pouring,
    Cooling,
    WaitingForFuel,
    WaitingForKindling,
    WaitingForCharcoal,
    TooCool,
}

public enum SightKind
{
    Melts,
    Boils,
    Burns,
    DoesntBurn,
    TurnsInto,
    Smell,
    Flame,
    Caught,
    SawLine,
    Dissolved,
    DoesntDissolve,
    Fizzed,
    Settled,
    Crystallised,
}

public enum ChemistryHarmKind
{
    Acid,
    Fumes,
}
