using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// <summary>SPEC-037 — one catalog entry: a hull GLB, its kind, and which faces it may
/// close.</summary>
public sealed record HullPieceDef(string Name, string File, string Kind,
    float Weight, string[] AllowedFaces, string[] RequiresTagsAny, float MaxPerShipFraction);
