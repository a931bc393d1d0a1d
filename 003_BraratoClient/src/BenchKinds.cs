namespace Brarato.Client;

/// <summary>The plate a bench chip stands on: what the thing it names is doing now.</summary>
public enum ChipState
{
    Normal,
    Plain,
    Idle,
    Active,
    Chosen,
    Selected,
    Done,
    Short,
    Barred,
    Carried,
    Cold,
    Off,
    On,
    Open,
    Closed,
    Out,
}

/// <summary>What a station model stands against: nothing, or the block or station that has to be beside it.</summary>
public enum StationPartner
{
    None,
    Fixed,
    Row,
    Anvil,
    Forge,
    Furnace,
    Water,
    Gate,
    LaidStone,
}
