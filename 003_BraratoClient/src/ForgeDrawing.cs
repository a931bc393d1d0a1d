using System;
using Godot;
using Brarato.Net;
using Brarato.Core.Items;

namespace Brarato.Client;

/// <summary>
/// The fire of the forge: fuel or a piece of metal to heat is dropped on
/// it, and a click on it is passed on.
/// </summary>
public partial class ForgeDrawing : Control
{
    private const float DesignWidth = 220;
    private const float DesignHeight = 96;

    private static readonly Color Coal = new("#2b2a28");
    private static readonly Color Hearth = new("#3a3833");
    private static readonly Color HearthLine = new("#56524a");
    private static readonly Color Leather = new("#5a4636");

    public StationStateMessage? State { get; set; }

    public Func<string, bool>? Accepts { get; set; }
    public Action<string, Vector2>? Dropped { get; set; }
    public Action? Clicked { get; set; }

    private readonly GameClient _client;
    private double _time;

    public ForgeDrawing(GameClient client)
    {
        _client = client;
        // Stop makes the control take mouse clicks and drops itself.
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "The fire: drop charcoal, coal, logs, twigs or peat on it, or a piece of metal to heat";
    }

    public override void _Process(double delta)
    {
        _time += delta;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // Only string payloads are taken, and with no Accepts set every drop is refused.
        return data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Passes the global mouse position, not the local atPosition.
        Dropped?.Invoke(data.AsString(), GetGlobalMousePosition());
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button && button.Pressed && button.ButtonIndex == MouseButton.Left)
        {
            Clicked?.Invoke();
            // Marks the click handled so it goes no further.
            AcceptEvent();
        }
    }

    /// <summary>
    /// What the fire says, as a line: how hot it is and whether the wind
    /// is on it. The heat words are HeatTreatment.GlowWords.
    /// </summary>
    private static string Caption(float t, bool lit, bool pumping)
    {
        if (!lit)
        {
            // Below 480°C an unlit fire reads as not lit; hotter, it is out but still glowing.
            return t < 480f ? "fire: not lit" : $"fire: out, still {HeatTreatment.GlowWords(t)}";
        }
        var heat = t < 480f ? "catching" : HeatTreatment.GlowWords(t);
        return pumping ? $"fire: {heat} · roaring" : $"fire: {heat}";
    }

    private static float Seeded(int n)
    {
        // Keeps only the fractional part, so the same n always gives the same value.
        var v = Math.Sin(n * 91.7) * 43758.5453;
        return (float)(v - Math.Floor(v));
    }
}
