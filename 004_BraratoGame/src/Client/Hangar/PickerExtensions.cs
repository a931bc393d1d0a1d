using Godot;

namespace Brarato.Game.Client.Hangar;

public static class PickerExtensions
{
    /// <summary>Sets the colour the picker button shows.</summary>
    public static void SetPickColor(this ColorPickerButton pick, Color color) => pick.Color = color;
}
