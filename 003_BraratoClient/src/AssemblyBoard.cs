using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Items;

namespace Brarato.Client;

/// <summary>Draws an Assemble tool at its chosen length, to scale — each placed part's outline, the empty
/// sockets as drop targets, the fastening, and the balance point along the handle.</summary>
public partial class AssemblyBoard : Control
{
    private readonly AssembleTab Tab;

    private readonly Dictionary<string, DropTarget> _slots = new();
    private readonly DropTarget _whole;

    public AssemblyBoard(AssembleTab tab)
    {
        Tab = tab;
        // Pass lets clicks and drops the board does not use go on to its parent.
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;

        // The whole tool accepts any fitting part — the placement in it decides the slot.
        _whole = new DropTarget
        {
            Accepts = d => d.StartsWith("inv|", StringComparison.Ordinal)
                          && tab.Slots.Any(s => tab.Fits(s.Item1, d[4..])),
            Dropped = (data, _) => tab.Put(data[4..]),
            MouseFilter = MouseFilterEnum.Pass,
        };
        // It covers the whole board, so a part dropped anywhere off a socket still lands in the
        // tool.
        _whole.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_whole);
        // Slot targets are added after the whole-tool target, so they sit above it. Stop keeps
        // their drops from also reaching it.
        foreach (var (slot, _) in tab.Slots)
        {
            var target = new DropTarget
            {
                Accepts = d => d.StartsWith("inv|", StringComparison.Ordinal) && tab.Fits(slot, d[4..]),
                Dropped = (data, _) => tab.Place(slot, data[4..]),
                MouseFilter = MouseFilterEnum.Stop,
            };
            target.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) tab.Clicked(slot); };
            _slots[slot] = target;
            AddChild(target);
        }
    }
    
    public override void _Draw()
    {
        var items = Tab.Client.Items;
        var fontName = Look.Engraved;
        
        DrawString(fontName, new Vector2(16, 22), "THE TOOL, TO SCALE", fontSize: Look.Px(11),
            modulate: BenchStyle.Faint);

        var measure = Layout();
        var rects = measure.rects;
        var scale = measure.scale;
        // Targets are moved on every redraw so each drop area matches the outline drawn for it.
        Lay(rects);
        
        var carried = Tab.GetDragging();
        // The head is drawn first so later parts paint over it. The stable sort keeps the other
        // slots in Tab.Slots order.
        foreach (var (slot, label) in Tab.Slots.OrderBy(s => s.Item1 == "head" ? 0 : 1))
        {
            // Layout yields only "handle" and "head", so any other slot name throws here.
            var rect = rects[slot];

            /* The part the tool wears here, and the outline the tool calls for there. Where nothing is
               placed the empty socket says what goes there. */
            var placed = Tab.Placed.TryGetValue(slot, out var pid) && items.Contains(pid) ? pid : null;
            var carrying = carried != null && Tab.Fits(slot, carried);
            var socket = placed != null ? Tab.OutlineIn(slot) : null;

            if (placed != null && socket != null)
            {
                var colour = ItemIcon.ColorOf(Tab.Client, items[placed].MadeOf ?? placed);
                if (slot == "head")
                {
                    // The outline starts a tang's length back inside the handle. A 10 cm tang at 4
                    // px/cm starts 40 px before the handle's end.
                    if (Tab.Long)
                    {
                        var handle = rects["handle"];
                        var tang = (float)(socket.Shape.Design?.TangCm ?? 0) * scale;
                        PartDrawing.DrawOutline(this, socket,
                            new Rect2(handle.End.X - tang, rect.Position.Y, tang + (float)Tab.SizeIn("head").Item3 * scale, rect.Size.Y),
                            colour, scale, hilt: false);
                    }
                    else
                        PartDrawing.DrawOutline(this, socket, rect, colour, scale, hilt: true);
                } else PartDrawing.DrawOutline(this, socket, rect, colour);
                continue;
            }

            // A placed part with no outline to draw shows as a translucent block of its material's
            // colour.
            if (placed != null) { DrawRect(rect, ItemIcon.ColorOf(Tab.Client, items[placed].MadeOf ?? placed) with { A = 0.35f }); continue; }

            DrawRect(rect, carrying ? BenchStyle.Accent with { A = 0.18f } : new Color(1, 1, 1, 0.02f));
            DrawDashedRect(rect, carrying ? BenchStyle.Accent : BenchStyle.ControlBorder, carrying ? 2 : 1);
            DrawString(fontName, rect.GetCenter() + new Vector2(-60, 4), label, HorizontalAlignment.Center, 120, Look.Px(12),
                carrying ? BenchStyle.AccentText : BenchStyle.Muted);
        }

        DrawFastening(rects);

        // Where the tool balances, marked along the handle.
        if (Tab.Measure().Item3 is { } balance && rects.TryGetValue("handle", out var handle2))
        {
            // The balance in cm maps onto the handle's drawn width. 30 cm of a 60 cm handle drawn
            // 240 px wide lands 120 px from its start.
            var x = handle2.Position.X + (float)(balance / Tab.HandleLengthCm * handle2.Size.X);
            DrawColoredPolygon([new Vector2(x - 7, Size.Y - 14), new Vector2(x + 7, Size.Y - 14), new Vector2(x, Size.Y - 26)], BenchStyle.Accent);
            DrawString(fontName, new Vector2(x - 60, Size.Y - 30), "balance point", HorizontalAlignment.Center, 120, Look.Px(11), BenchStyle.Gold);
        }

        // Invariant formatting keeps the text the same in every culture. "0" rounds to whole
        // centimetres.
        DrawString(fontName, new Vector2(16, Size.Y - 10), FormattableString.Invariant($"{Tab.HandleLengthCm:0} cm handle, to scale"), fontSize: Look.Px(11), modulate: BenchStyle.Faint);
    }

    /// <summary>The binding, drawn where the head meets the handle — a wedge, a pin or rivet through it, or
    /// four lashing turns for anything else. Absent until at least two parts are placed.</summary>
    private void DrawFastening(Dictionary<string, Rect2> rects)
    {
        var style = Tab.FastenedWith;
        // The handle rect is always produced by Layout, so indexing it is safe once this passes.
        if (style == null || Tab.Placed.Count < 2) return;
        var handle = rects["handle"];
        var center = new Vector2(handle.End.X - (Tab.Long ? 6 : 2), handle.GetCenter().Y);
        // A floor of 4 px keeps the binding visible on a thin handle.
        var reach = Math.Max(4, handle.Size.Y / 2);
        var ink = new Color("#17140f");

        switch (style)
        {
            case "wedge":
                DrawColoredPolygon(
                    [center + new Vector2(-8, -3), center + new Vector2(6, 0), center + new Vector2(-8, 3)],
                    BenchStyle.Accent); break;
            case "pin":
            case "rivet":
                DrawRect(new Rect2(center + new Vector2(-3, -reach - 3), new Vector2(6, 2 * reach + 6)), new Color("#b9895a"));
                DrawRect(new Rect2(center + new Vector2(-3, -reach - 3), new Vector2(6, 2 * reach + 6)), ink, false, 1);
                break;
            default: // four lashing turns
                for (var t = 0; t < 4; t++)
                {
                    // The four turns span from 22 to 4 px before the centre, each slanting 6 px
                    // across.
                    var x = center.X - 22 + t * 6;
                    DrawLine(new Vector2(x, center.Y - reach - 2), new Vector2(x + 6, center.Y + reach + 2), new Color("#d8c7a0"), 1.5f);
                }
                break;
        }
    }

    /// <summary>Where each part goes and how big it is. The handle runs the length the player chose; the
    /// head keeps the full scale of the part put in it. The scale is the tighter of the fits, so nothing
    /// is cut off.</summary>
    private (Dictionary<string, Rect2> rects, float scale) Layout()
    {
        var handleSize = Tab.SizeIn("handle");
        var headSize = Tab.SizeIn("head");
        var hLen = (float)handleSize.Item1;
        // A 2 cm floor keeps the handle from drawing with zero height.
        var hDiam = (float)Math.Max(handleSize.Item2, 2);
        var rects = new Dictionary<string, Rect2>();
        float scale;

        // A long tool carries its head length-wise beyond the handle; otherwise the head crosses the
        // handle's end.
        if (Tab.Long)
        {
            var bladeLen = (float)headSize.Item3;
            // Only the width constrains a long tool. 880 px wide with a 60 cm handle and 20 cm
            // blade gives 800 / 84 ≈ 9.5 px/cm.
            scale = (Size.X - 80) / (hLen + bladeLen + 4);
            var cy = Size.Y / 2;  var x0 = 40;
            var b = (float)Math.Max(headSize.Item2, 3) * scale;
            rects["handle"] = new Rect2(x0, cy - hDiam * scale / 2, hLen * scale, hDiam * scale);
            rects["head"] = new Rect2(x0 + hLen * scale + 12, cy - Math.Max(21, b / 2), bladeLen * scale, Math.Max(42, b));
        }
        else
        {
            var maxHeadLen = (float)headSize.Item1;
            var maxHeadWidth = (float)headSize.Item2;

            // In a 800×490 board, a 60 cm handle with a 20 cm wide, 30 cm long head gives
            // min(640/84, 400/30) ≈ 7.6 px/cm.
            scale = Math.Min((Size.X - 160) / (hLen + maxHeadWidth + 4), (Size.Y - 90) / Math.Max(maxHeadLen, 10));
            var cy = Size.Y / 2;  var x0 = 80;
            rects["handle"] = new Rect2(x0, cy - hDiam * scale / 2, hLen * scale, hDiam * scale);
            // The head overlaps the handle's end by 4 px and is never narrower than 40 px.
            rects["head"] = new Rect2(x0 + hLen * scale - 4, cy - maxHeadLen * scale / 2, Math.Max(40, maxHeadWidth * scale), maxHeadLen * scale);
        }

        return (rects, scale);
    }

    private void Lay(Dictionary<string, Rect2> rects)
    {
        foreach (var (n, r) in rects)
            if (_slots.TryGetValue(n, out var target)) { target.Position = r.Position; target.Size = r.Size; }
    }

    private void DrawDashedRect(Rect2 rect, Color colour, float width)
    {
        var p = rect.Position;
        var pts = new[] { p, p + new Vector2(rect.Size.X, 0), rect.End, p + new Vector2(0, rect.Size.Y) };
        // The % 4 wraps the last corner back to the first, closing the rectangle.
        for (var i = 0; i < 4; i++) DrawDashedLine(pts[i], pts[(i + 1) % 4], colour, width, 5);
    }
}
