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

/// <summary>
/// None is the zero value, so a default AudioScreen means no screen.
/// </summary>
public enum AudioScreen { None, Login, Hangar, HangarCalm, Raid, Report }

/// <summary>Where the player is, for music.</summary>
public enum AudioZone { Deep, Nebula, Asteroids }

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
