using System;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// One slot for a sample material: drag an item from the inventory onto it to put it in,
/// click it to empty it. Shows the item's name and how much of it is carried.
/// </summary>
public partial class SampleSlot : HBoxContainer
{
    private readonly BenchScreen _screen;
    private readonly ItemSlot _slot = new(48);
    private readonly Label _name = BenchStyle.Label("", 13, BenchStyle.Muted);
    private string _item = "";

    public SampleSlot(BenchScreen screen, string words)
    {
        _screen = screen;
        AddThemeConstantOverride("separation", 8);
        var label = BenchStyle.Label(words, 13, BenchStyle.Muted);
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddChild(label);
        // Only drags whose data starts with "inv|" are taken.
        _slot.Accepts = data => data.StartsWith("inv|", StringComparison.Ordinal);
        // The item id is everything after the last '|'.
        _slot.Dropped = data => Item = data[(data.LastIndexOf('|') + 1)..];
        _slot.Clicked += (_, _) => Item = "";
        AddChild(_slot);
        _name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _name.CustomMinimumSize = new Vector2(120, 0);
        _name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        AddChild(_name);
        // Runs the setter once so the slot and label show the empty state from the start.
        Item = "";
    }

    public string Item
    {
        get => _item;
        set
        {
            _item = value;
            var client = _screen.Client;
            // What is carried of the same stuff, so you can see you have enough before you start.
            _slot.Show(client, value, value.Length > 0 ? _screen.Carried(value) : 0, "", false);
            // An id missing from client.Items shows the hint text, as an empty slot does, but in
            // the normal text colour.
            _name.Text = value.Length > 0 && client.Items.Contains(value) ? client.Items[value].Name : "click or drag one here";
            _name.AddThemeColorOverride("font_color", value.Length > 0 ? BenchStyle.Text : BenchStyle.Faint);
        }
    }
}
