using System.Collections.Generic;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// <summary>
/// Per-module hull rule: which hull skin to use, which faces stay open (and with what),
/// and the keep-out rows read from the kit file.
/// </summary>
public sealed record HullModuleRule(string Skin,
    Dictionary<Direction, string> OpenFaces,
    List<JsonNode> KeepOut)
{
    /// <summary>
    /// One shared instance; adding to its OpenFaces or KeepOut would change every module's default.
    /// </summary>
    public static readonly HullModuleRule Default = new("full", new(), new());
}
