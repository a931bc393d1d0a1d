namespace Brarato.Core.Gameplay;

/// <summary>What an unlock gives you.</summary>
public enum UnlockKind { Module, Recipe, BlueprintSlots, Cosmetic }
