using Godot;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>Pure, immutable render-input for one matchmade roster row — no Godot nodes, so it can be
/// built in unit tests.</summary>
public sealed record SlotView(
    int Index, string PlayerId, string Name, bool IsMe, bool IsLeader, bool Ready,
    string Role, string Ship, string ShipTag, Color ShipColor,
    string Error, string Warning, string Status, Color StatusColor,
    bool Open, bool Locked, string Note,
    string? Tier = null, int TierLevel = 0, string? TierTip = null);
