using System;
using System.Globalization;
using Godot;

namespace Brarato.Client;

/// <summary>
/// How many to make or build at once: a small editable count with +, −
/// and Max buttons, kept between 1 and 1,000.
/// </summary>
public sealed class MakeCount
{
    /// <summary>The count field of the last row built.</summary>
    private LineEdit? _field;

    /// <summary>How many the form answers for just now.</summary>
    public int Count { get; private set; } = 1;

    /// <summary>Whether the count field has the keyboard focus.</summary>
    public bool Typing => _field is { } f && GodotObject.IsInstanceValid(f) && f.HasFocus();

    /// <summary>Back to one, for a page just opened.</summary>
    public void Reset() => Count = 1;

    /// <summary>
    /// A page's button with the count beside it and a Max next to that,
    /// in one row. Max sets the count to atHand, or one when nothing is at hand.
    /// </summary>
    public HBoxContainer Row(int atHand, Action make, string text = "Make", bool enabled = true)
    {
        var row = BenchStyle.Row(6);
        var field = BenchStyle.Field("", 62f);
        field.AddThemeFontOverride("font", BenchStyle.Mono);
        field.Alignment = HorizontalAlignment.Center;
        // Four digits hold 1000; a typed 9999 still clamps to 1000 below.
        field.MaxLength = 4;
        field.Text = Count.ToString(CultureInfo.InvariantCulture);
        field.TooltipText = FormattableString.Invariant($"How many: up to {1000:#,0} a job");
        // NumberStyles.None takes digits only, so empty text, "-" or "1,000" leave Count as it
        // was; "0" becomes 1 and "5000" becomes 1000.
        field.TextChanged += typed
            => { if (int.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) Count = Math.Clamp(n, 1, 1000); };
        field.TextSubmitted += _ =>
        {
            // The field shows the clamped count before make runs, so a submitted "0" reads 1.
            field.Text = Count.ToString(CultureInfo.InvariantCulture);
            field.ReleaseFocus();
            if (enabled) make();
        };
        field.FocusExited += () => field.Text = Count.ToString(CultureInfo.InvariantCulture);
        // Only the newest row's field is kept, so Typing reflects that row alone.
        _field = field;

        void Set(int n)
        {
            Count = Math.Clamp(n, 1, 1000);
            field.Text = Count.ToString(CultureInfo.InvariantCulture);
        }

        row.AddChild(BenchStyle.Button("−", () => Set(Count - 1), false, 13));
        row.AddChild(field);
        row.AddChild(BenchStyle.Button("+", () => Set(Count + 1), false, 13));
        // atHand is fixed when the row is built; zero gives 1, and more than 1,000 clamps to
        // 1,000.
        var max = BenchStyle.Button("Max", () => Set(Math.Max(1, atHand)), false, 13);
        max.TooltipText = atHand > 0
            ? FormattableString.Invariant($"As many as what's here makes: {atHand:#,0}")
            : "Nothing here makes one yet";
        row.AddChild(max);
        row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var act = BenchStyle.Button(text, make, true, 13);
        act.Disabled = !enabled;
        row.AddChild(act);
        return row;
    }
}
