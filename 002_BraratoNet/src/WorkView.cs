using System.Collections.Generic;

namespace Brarato.Net;

/// <summary>A rack entry, for the heating room's screens.</summary>
/// <param name="Mould">The mould it is in.</param>
/// <param name="Part">The part as moulded.</param>
/// <param name="Kg">The tamped charge's weight.</param>
/// <param name="SecondsLeft">The seconds left.</param>
/// <param name="Short">True if the pour came up short.</param>
public readonly record struct RackEntry(string Mould, string Part, float Kg, float SecondsLeft, bool Short);

/// <summary>The state of a tester's loading room.</summary>
/// <param name="Clamped">The part in the jaws. Blank if there is no part to test.</param>
/// <param name="LoadKg">The applied load, in kilograms-force.</param>
/// <param name="SagMm">The sag at the load mark, in millimetres.</param>
/// <param name="BentAtKg">The load at which the part bent permanently. Zero if it never did.</param>
/// <param name="BrokeAtKg">The load at which the part broke. Zero if it never did.</param>
/// <param name="Armour">How the clamped part came up.</param>
/// <param name="Results">What the machine has said.</param>
public sealed record TesterState(
    string Clamped,
    float LoadKg,
    float SagMm,
    float BentAtKg,
    float BrokeAtKg,
    string Armour,
    IReadOnlyList<Brarato.Core.Stations.TesterResult> Results);
