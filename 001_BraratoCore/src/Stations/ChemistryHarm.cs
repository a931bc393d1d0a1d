namespace Brarato.Core.Stations;

/// <summary>
/// How a chemistry run hurt someone within its reach: the kind of harm, how much health it
/// cost, the words to tell them, and how far it reaches.
/// </summary>
public sealed record ChemistryHarm(ChemistryHarmKind Kind, double Health, string Words, double ReachM);
