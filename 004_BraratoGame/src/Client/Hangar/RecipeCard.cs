/*
 * Holds one recipe's display data in public fields set by its owner, tracks mouse hover so the
 * card is redrawn, and shows an item hover card for the output as its tooltip. A left-button press
 * raises Clicked and then plays a click sound.
 */
using System;
using System.Collections.Generic;
using Godot;
using Brarato.Core.Content;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Hangar;

/// <summary>A recipe card for one recipe: its output, fee and time. Clicking it raises Clicked.</summary>
public partial class RecipeCard : Control
{
    public string RecipeId = string.Empty;
    public string OutputId = string.Empty;
    public int OutputCount;
    public double Seconds;
    public long Fee;
    public string Station = string.Empty;
    public bool Ready;
    /// <summary>Inputs: item id, needed per run, and how many you have right now.</summary>
    public List<(string Item, int Need, int Have)> Inputs = new();
    public bool Selected;
    public string Locked;
    bool _hover;
    public event Action Clicked;

    public override GodotObject _MakeCustomTooltip(string forText) => EconLayout.HoverCard(OutputId, forText);

    public RecipeCard()
    {
        // Pass lets the card get mouse events, while any it leaves unhandled still reach its
        // parent.
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter || what == NotificationMouseExit)
        {
            // Enter sets the hover flag and exit clears it, and the redraw makes the change
            // visible.
            _hover = what == NotificationMouseEnter;
            QueueRedraw();
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left-button press counts, so releases and other buttons do nothing. Subscribers
        // run before the sound plays.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Clicked?.Invoke();
            GameAssets.Play2D(this, "ui_click", -8f);
        }
    }
}
