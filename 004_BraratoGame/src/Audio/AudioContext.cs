using System.Text.Json;
using System.Text.Json.Serialization;
using Brarato.Game.Client;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Audio;

/// <summary>The music tier set, in escalation order. Silence and
/// the stingers are not looped states.</summary>
public enum MusicState
{
    /// <summary>
    /// Silent is the zero value, so a default MusicState is silence.
    /// </summary>
    Silent,
    HangarMenu,
    HangarCalm,
    Explore,
    Tension,
    CombatLow,
    CombatHigh,
    Extraction,
    Victory,
    Failure,
}
