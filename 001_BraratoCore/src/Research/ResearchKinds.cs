namespace Brarato.Core.Research;

public enum TraitKind
{
    Weight,
    Density,
    Melts,
    Boils,
    Burns,
    TurnsInto,
    BreaksInto,
    Smell,
    FlameColour,
    FumesCaught,
    Magnetic,
    Conducts,
    Scratches,
    ScratchedBy,
    Dent,
    BendAndBreak,
    Strike,
    Anvil,
    Quench,
    Temper,
    Dissolves,
    WithAcid,
    Crystallises,
    Washes,
    Hardness,
    Sharpness,
    Dummy,
}

public enum ReadingKind
{
    Element,
    Compound,
    Rock,
    Mixture,
    ExcitedSpectrum,
}

public enum ScratchOutcome
{
    FirstScratches,
    SecondScratches,
    EachMarksTheOther,
}
