using System.Numerics;

namespace Brarato.Core.Mechanisms;

/// <summary>A straight in the node-to-node path.</summary>
public sealed record BeltSpan(int From, int To, Vector3 Start, Vector3 End, double LengthM, double StartS);

/// <summary>An arc in the path.</summary>
public sealed record BeltArc(int Passage, double Wrap, double StartS, double LengthM, Vector3 In, Vector3 Out, bool LiftsOff);
