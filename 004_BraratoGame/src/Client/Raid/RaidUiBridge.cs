/*
 * Declares two immutable data carriers, a combat audio event and an end-of-raid report, which only
 * hold values and contain no logic.
 */
using Godot;

namespace Brarato.Game.Client.Raid
{
    public readonly record struct CombatAudioEvent(
        CombatSound Kind, Vector3 Position, string WeaponId,
        string WeaponClass, HitLayer Layer, ExplosionSize Size, bool OwnShip);

    /// <summary>
    /// Cargo pairs each item name with an integer quantity.
    /// </summary>
    public sealed record RaidReport(string Title, string Text,
        System.Collections.Generic.List<(string Item, int Qty)> Cargo, int Kills,
        float Seconds, Brarato.Game.Common.Net.EndReason Reason, string RaidId);
}
