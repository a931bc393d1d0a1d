using Brarato.Core.Items;
using Godot;

namespace Brarato.Client;

/// <summary>Which mould to pour into. Drawn as a choice of cards.</summary>
public static class MouldChoice
{
    /// <summary>What the mould takes: each needed amount and the item it is of.</summary>
    public static string Needs(ItemRegistry items, MouldKind kind) =>
        string.Join(" and ", kind.Needs.Select(n => BenchStyle.Kg(n.Kg) + " of " + NameOf(items, n.Item)));

    /// <summary>“A, B, or C” for the whole set.</summary>
    public static string AnyNeeds(ItemRegistry items) =>
        string.Join(", or ", items.Moulds.Select(k => Needs(items, k)));

    /// <summary>
    /// Zero or negative pours also read "used once". Above ten, Words gives digits, so 12 gives "12
    /// pours".
    /// </summary>
    public static string Lasts(MouldKind kind) =>
        kind.Pours <= 1 ? "used once" : Words(kind.Pours) + " pours, finer detail";

    /// <summary>How much coarser than drawn a part comes out of this mould, followed by where its
    /// metal comes from.</summary>
    public static string Detail(ItemRegistry items, MouldKind kind) =>
        FormattableString.Invariant($"Points and edges come out about {kind.RoughMm:0.#} mm coarser than drawn, until sharpened.")
        + MadeFrom(items, kind);

    /// <summary>Whether a blank cast from <paramref name="part"/> will come out with its tip rounded.
    /// <c>null</c>: this part has no outline to keep, or no tip worth keeping.</summary>
    public static bool? CameOutRough(ItemRegistry items, string part)
    {
        var tip = items.RoughTipMm(part);
        // With no rough tip, a part that has a cast gives false, and one with no cast gives null.
        if (tip is null)
            return items.CastOf(part) is null ? null : new bool?(false);
        var cast = items.CastsFor(part);
        // Either missing cast or missing outline leaves nothing to test, so the answer is null.
        var outline = cast is null ? null : OutlineCache.For(items).Get(cast);
        return outline is null ? null : new bool?(HeldTool.ComesOutRough(outline, tip.Value));
    }

    /// <summary>For each metal the mould takes that comes out of a furnace, names the item it is
    /// heated from.</summary>
    public static string MadeFrom(ItemRegistry items, MouldKind kind)
    {
        var line = "";
        foreach (var need in kind.Needs)
        {
            // Only the first item that heats into this metal is named, even if several do.
            var hot = items.All.FirstOrDefault(i => i.Heated?.Into == need.Item);
            // The name is capitalised, so "iron" becomes "Iron".
            if (hot is not null) line += $" {char.ToUpperInvariant(NameOf(items, need.Item)[0])}{NameOf(items, need.Item)[1..]} is {NameOf(items, hot.Key)}, heated in a furnace.";
        }
        return line;
    }

    /// <summary>How much of this mould the pile in <paramref name="carried"/> can fill: enough of each
    /// alloy, or enough of the one.</summary>
    public static int CanMake(MouldKind kind, Func<string, float> carried) =>
        kind.Needs.Count == 0 ? 0 : (int)Math.Clamp(kind.Needs.Min(n => Math.Floor(carried(n.Item) / n.Kg + 1e-9)), 0, 1000);

    public static bool CanMakeAny(ItemRegistry items, Func<string, float> carried) =>
        items.Moulds.Any(k => CanMake(k, carried) > 0);

    /// <summary>The first thing the pile comes up short of, so the card says <i>why</i> one is
    /// greyed out instead of only that it is.</summary>
    public static string? Lacking(ItemRegistry items, MouldKind kind, Func<string, float> carried)
    {
        // The small tolerance keeps float rounding from flagging a pile that holds exactly the
        // needed amount as short.
        var short_ = kind.Needs.FirstOrDefault(n => carried(n.Item) < n.Kg - 1e-6);
        return short_ is null ? null : $"A {kind.Name} takes {Needs(items, kind)}; "
            + $"you have {(carried(short_.Item) > 0 ? BenchStyle.Kg(carried(short_.Item)) + " of " + NameOf(items, short_.Item) + " here." : "no " + NameOf(items, short_.Item) + " here.")}";
    }

    /// <summary>The mould the next blank takes: the one already chosen if it still has the metal, else
    /// the first one you can fill.</summary>
    public static string Default(ItemRegistry items, string? chosen, Func<string, float> carried) =>
        chosen is not null && items.MouldKindByKey(chosen) is { } kept && CanMake(kept, carried) > 0 ? chosen
            : items.Moulds.FirstOrDefault(k => CanMake(k, carried) > 0)?.Key ?? chosen ?? items.Moulds.FirstOrDefault()?.Key ?? "";

    /// <summary>One card per mould. Greyed ones say what they need.</summary>
    public static Control Build(ItemRegistry items, string? chosen, Func<string, float> carried, Action<string> choose)
    {
        var row = BenchStyle.Column(5);
        foreach (var kind in items.Moulds)
        {
            var isChosen = kind.Key == chosen;
            var ok = CanMake(kind, carried) > 0;
            var card = BenchStyle.Column(1);
            // The card passes mouse events through, so clicks land on the panel around it.
            card.MouseFilter = Control.MouseFilterEnum.Ignore;
            card.AddChild(BenchStyle.Label(kind.Title, 13, isChosen ? BenchStyle.AccentText : ok ? BenchStyle.Bright : BenchStyle.Faint));
            // A chosen card that can no longer be filled keeps muted text rather than fading.
            card.AddChild(BenchStyle.Label(Lasts(kind) + " · " + Needs(items, kind), 12, ok || isChosen ? BenchStyle.Muted : BenchStyle.Faint, false, true));
            var panel = BenchStyle.Panel(
                isChosen ? BenchStyle.AccentDim : ok ? BenchStyle.Card : new Color(1, 1, 1, 0),
                isChosen ? BenchStyle.Accent : ok ? BenchStyle.Border : BenchStyle.Line, 6, 7, card);
            // The panel stops the event, which is what lets its GuiInput handler receive the
            // click.
            panel.MouseFilter = Control.MouseFilterEnum.Stop;
            panel.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
            // A mould with no needs is never fillable, yet Lacking finds nothing short for it, so
            // its tooltip is empty.
            panel.TooltipText = ok ? $"A {kind.Name}: {Needs(items, kind)}, {Lasts(kind)}" : Lacking(items, kind, carried) ?? "";
            var kindKey = kind.Key;
            panel.GuiInput += @event =>
            {
                // Only the left press chooses, not the release, so each click chooses once.
                if (@event is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) choose(kindKey);
            };
            row.AddChild(panel);
        }
        return row;
    }

    /// <summary>A resource's display name, falling back to its key.</summary>
    private static string NameOf(ItemRegistry items, string item) => items.Contains(item) ? items[item].Name.ToLowerInvariant() : item;

    /// <summary>The numeral spelled out from two to ten.</summary>
    public static string Words(int n) => n switch
    {
        2 => "two", 3 => "three", 4 => "four", 5 => "five", 6 => "six", 7 => "seven", 8 => "eight", 9 => "nine",
        10 => "ten",
        _ => n.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
