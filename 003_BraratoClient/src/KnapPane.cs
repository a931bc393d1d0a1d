using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// Knapping: drag one stone onto another (or click them in turn), and the pair is struck
/// together a few seconds later. About one try in four is spoiled and leaves gravel.
/// </summary>
public partial class KnapPane : VBoxContainer
{
    /// <summary>
    /// The hammer is drawn in steel grey rather than a bright tint, which would read as a
    /// status colour here. The stone beside it keeps its own colour.
    /// </summary>
    public static readonly Color HammerColour = Look.Steel;
    private static readonly Color Made = Look.Verdigris;
    private static readonly Color Spoiled = Look.Rust;

    private readonly List<(string Text, string Detail, Color Colour)> _tries = new();
    /// <summary>The last outcome heard, so the label stops changing on every frame.</summary>
    private string _shown = "";

    /// <summary>The stone being knapped, taken up but not yet knapped.</summary>
    public string? Core { get; private set; }
    public string? Striker { get; private set; }

    /// <summary>Whether the pane has anything in hand: a stone, a knap under way, or a reason to show.</summary>
    public bool Active => Core is not null || _pending is not null || _wontDo is not null;

    private const int TriesShown = 4;
    /// <summary>Longer than a knap takes, so a result in that time is taken to be the one for it.</summary>
    private const double GraceSeconds = 3.0;
    /// <summary>The synchronous persist rejections resolve inside this window; anything later is a real result for an older knap.</summary>
    private const double RefusedWithinSeconds = 1.5;

    private GameClient _client = null!;
    private Label _hint = null!;
    private Label _stone = null!;
    private Label _striker = null!;
    private Label _note = null!;
    private VBoxContainer _choices = null!;
    private ProgressBar _progress = null!;
    private VBoxContainer _made = null!;
    private Button _scratch = null!;
    /// <summary>Why the last click was not met, while a knap is being set up.</summary>
    private string? _wontDo;
    /// <summary>When the knap was begun (seconds), so a quick refusal can be told apart from a result.</summary>
    private double? _pending;

    public void Initialize(GameClient client)
    {
        _client = client;
        // A knap's result, or its refusal, comes back as a notice.
        client.NoticeReceived += Heard;
    }

    /// <summary>Click a stone into the knap (to take it up) or to strike it with.</summary>
    public void Click(string item)
    {
        // Something that is not a stone says why it will not do.
        if (!IsStone(item))
        {
            // toStrike is true when the stone is chosen and the hammer is not, since this click
            // would have named the hammer.
            _wontDo = WontDo(item, toStrike: Core is not null && Striker is null);
            return;
        }
        _wontDo = null;
        // The first click names the stone, and a second, different stone names the hammer. The
        // same stone again, or any stone once both are set, starts over with it as the stone.
        if (Core is null)
        {
            Core = item;
        }
        else if (Striker is null && item != Core)
        {
            Striker = item;
        }
        else
        {
            // Otherwise start again with this stone as the one to knap.
            (Core, Striker) = (item, null);
        }
    }

    /// <summary>Drop one stone on another to take the first up and strike it with the other.</summary>
    public void Strike(string core, string hammer)
    {
        if (IsStone(core) && IsStone(hammer) && core != hammer)
        {
            (Core, Striker) = (core, hammer);
            _wontDo = null;
            return;
        }
        // Be told why the pair will not combine rather than nothing happening. The stone being
        // knapped takes precedence.
        _wontDo = WontDo(core, false) ?? WontDo(hammer, true);
    }

    /// <summary>Whether an item is known and is a stone; the knap itself is still decided by the server.</summary>
    public bool IsStone(string item) => item.Length > 0 && _client.Items.Contains(item) && Knapping.IsStone(_client.Items[item]);

    /// <summary>
    /// Unknown or empty items give false here, because WontDo returns null for them.
    /// </summary>
    public bool WontKnap(string item) => WontDo(item, false) is not null;

    /// <summary>Why an item will not be knapped, or will not serve as the hammer. Null if the item
    /// is unknown or will do.</summary>
    private string? WontDo(string item, bool toStrike)
        => item.Length > 0 && _client.Items.Contains(item) ? Knapping.WontKnap(_client.Items[item], toStrike) : null;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 4);
        CustomMinimumSize = new Vector2(300, 0);

        AddChild(BenchStyle.Heading("Knap"));
        _hint = BenchStyle.Label("", 13, BenchStyle.Muted, wrap: true);
        AddChild(_hint);

        // The knap itself: the stone and the hammer named.
        var knap = BenchStyle.Row(10);
        var core = BenchStyle.Column(1);
        core.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        core.AddChild(BenchStyle.Label("The stone", 12, BenchStyle.Muted));
        _stone = BenchStyle.Label("—", 14, BenchStyle.AccentText, wrap: true);
        core.AddChild(_stone);
        var striker = BenchStyle.Column(1);
        striker.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        striker.AddChild(BenchStyle.Label("The hammer", 12, BenchStyle.Muted));
        _striker = BenchStyle.Label("—", 14, HammerColour, wrap: true);
        striker.AddChild(_striker);
        var with = BenchStyle.Label("struck with", 12, BenchStyle.Muted);
        with.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        knap.AddChild(core);
        knap.AddChild(with);
        knap.AddChild(striker);
        AddChild(knap);

        _note = BenchStyle.Label("", 12, BenchStyle.Muted, wrap: true);
        AddChild(_note);

        _choices = BenchStyle.Column(5);
        AddChild(_choices);

        AddChild(BenchStyle.Label("A few seconds of striking. About one try in four spoils, leaving gravel. A knapped part can be held as it is or put on a handle like any stone head.", 12, BenchStyle.Muted, wrap: true));
        _progress = BenchStyle.Bar();
        AddChild(_progress);

        AddChild(BenchStyle.Heading("Knapped"));
        _made = BenchStyle.Column(4);
        AddChild(_made);

        var end = BenchStyle.Row(6);
        end.AddChild(BenchStyle.Button("Start again", StartAgain, font: 13));
        _scratch = BenchStyle.Button("Scratch one with the other", () =>
        {
            if (Core is not null && Striker is not null)
            {
                _client.TryOn(Striker, TryTarget.Loose, default(BlockPos), item2: Core);
            }
        }, font: 13);
        end.AddChild(_scratch);
        AddChild(end);
    }

    /// <summary>
    /// Leaves _pending and the listed results alone, so a knap already sent still reports here.
    /// </summary>
    public void StartAgain()
    {
        Core = null;
        Striker = null;
        _wontDo = null;
    }

    public void Refresh()
    {
        var items = _client.Items;
        // Why the last drop was not met, and else what to do next.
        _hint.Text = _wontDo
                     ?? (Core is null
                         ? "Drag a stone onto another, or click the stone to knap and then the one to strike it with."
                         : Striker is null ? "Now click the stone to strike it with." : "Choose what to knap it into.");

        // Core and Striker are only set once IsStone has found them in Items.
        _stone.Text = Core is null ? "—" : items[Core].Name;
        _striker.Text = Striker is null ? "—" : items[Striker].Name;
        _scratch.Disabled = Core is null || Striker is null;

        var m = Core is null ? null : items[Core].Material;
        _note.Text = m is null ? "Any stone can be the hammer. What it makes depends on the stone being knapped." : Knapping.NoteOf(m);

        foreach (var child in _choices.GetChildren())
        {
            child.QueueFree();
        }
        foreach (var make in Knapping.Makes)
        {
            var (text, disabled) = Choice(make);
            // Raises the first letter of each entry of Knapping.Makes, so no entry may be empty.
            // The note goes on the second line.
            var button = BenchStyle.Button($"{char.ToUpperInvariant(make[0])}{make[1..]}\n{text}", () => Knap(make), font: 13);
            button.Alignment = HorizontalAlignment.Left;
            button.Disabled = disabled;
            button.TooltipText = text;
            _choices.AddChild(button);
        }

        foreach (var child in _made.GetChildren())
        {
            child.QueueFree();
        }
        if (_tries.Count == 0)
        {
            _made.AddChild(BenchStyle.Label("Nothing yet: no bench needed, this is how the first wood is got.", 12, BenchStyle.Muted, wrap: true));
        }
        foreach (var (text, detail, colour) in _tries)
        {
            var result = BenchStyle.Column();
            result.AddChild(BenchStyle.Label(text, 13, colour, wrap: true));
            result.AddChild(BenchStyle.Label(detail, 12, BenchStyle.Muted, wrap: true));
            _made.AddChild(result);
        }
    }
}

partial class KnapPane
{
    private void Knap(string make)
    {
        // Only one knap is sent at a time. Clicks are ignored until Heard clears _pending.
        if (Core is null || Striker is null || _pending is not null)
        {
            return;
        }
        _client.Knap(Core, Striker, make);
        _pending = Now();
        _shown = "";
    }

    /// <summary>Takes a knap's result, or its refusal, from the notices.</summary>
    private void Heard(string notice)
    {
        bool spoiled = notice.StartsWith("Spoiled: ", StringComparison.Ordinal);
        if (!spoiled && !notice.StartsWith("Knapped ", StringComparison.Ordinal))
        {
            // A refusal answers the knap too, and quickly: a known refusal, or any notice soon
            // after the knap was begun, ends the wait straight away.
            if (_pending is { } pending
                && (notice == "One thing at a time: try that again in a moment."
                    || notice == "You're knapping already: one stone at a time."
                    || Now() - pending < RefusedWithinSeconds))
            {
                // Reached for a known refusal at any time, or for any other notice within
                // RefusedWithinSeconds. A knap begun at 10.0 s is released by a notice at 11.2 s,
                // but not by one at 12.0 s.
                _pending = null;
                _shown = "";
            }
            return;
        }
        // Splits at the first ": " only. "Spoiled: the edge crumbled" gives the title "Spoiled"
        // and the detail "the edge crumbled". With no separator, or one at the very start, the
        // whole notice is the title and the detail is empty.
        var colon = notice.IndexOf(": ", StringComparison.Ordinal);
        var title = colon <= 0 ? notice : notice[..colon];
        var detail = colon <= 0 ? "" : notice[(colon + 2)..];
        // The length check keeps the indexing below in range. "Knapped a flint scraper" becomes
        // "Flint scraper", with its first letter raised.
        if (!spoiled && title.StartsWith("Knapped a ", StringComparison.Ordinal) && title.Length > "Knapped a ".Length)
        {
            title = char.ToUpperInvariant(title["Knapped a ".Length]) + title[("Knapped a ".Length + 1)..];
            // The heading alone cannot say what the chopper is for, which is the point of the try.
            detail += title.EndsWith(" chopper", StringComparison.Ordinal)
                ? ": hold it to chop"
                : ": put it on a handle at a tool bench";
        }
        // Newest first. Past TriesShown (4) the oldest is dropped, so a fifth result pushes out
        // the first.
        _tries.Insert(0, (title, detail, spoiled ? Spoiled : Made));
        if (_tries.Count > TriesShown)
        {
            _tries.RemoveAt(_tries.Count - 1);
        }
        // Any result ends the wait, even one that belongs to an earlier knap.
        _pending = null;
        _shown = "";
    }

    /// <summary>The engine's tick count in seconds.</summary>
    private static double Now() => Time.GetTicksMsec() / 1000.0;

    /// <summary>What a choice says and whether it can be pressed: what the make is for, or, with
    /// both stones chosen, why it can't be made from them.</summary>
    private (string Text, bool Disabled) Choice(string make)
    {
        if (Core is null || Striker is null) return (Knapping.PurposeOf(make), true);
        var refusal = Knapping.Refusal(_client.Items, Carried, Core, Striker, make);
        return (refusal ?? Knapping.PurposeOf(make), refusal is not null);
    }

    private double Carried(string item) => _client.Inventory.Where(e => e.Item == item).Sum(e => (double)e.Kg);

    /// <summary>
    /// Invariant culture keeps the point as the decimal mark, so 1.5 carried reads "1.50".
    /// </summary>
    private string CarriedText(string s) => Carried(s).ToString("0.00", CultureInfo.InvariantCulture);
}
