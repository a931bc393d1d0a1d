using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Items;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The card behind the bench's <c>?</c>: one of this world's <c>ToolInspection</c>s, shown in the tool's physical form — a grade
/// badge, its objective strength laid out by the means of using it, and the record's own account of the design behind it.
/// </summary>
public partial class ToolInspectCard : PanelContainer
{
    /// <summary>The tool this card belongs to, "" when closed.</summary>
    public string Tool { get; private set; } = "";

    private const float Width = 660f;

    private static StyleBox _cardBox;
    private static readonly Dictionary<Color, StyleBoxFlat> Plates = new();

    Label _letter;
    PanelContainer _letterBox;
    Label _name, _subtitle;
    VBoxContainer _tabs, _body, _recordPart;
    HBoxContainer _kinds;
    Label _record;

    ToolInspection _shown;
    WorkKind _kind;

    public override void _Ready()
    {
        Visible = false;
        // Stop keeps clicks on the card from reaching the bench behind it.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(Width, 0f);
        AddThemeStyleboxOverride("panel", CardBox);

        var box = BenchStyle.Column(10);
        AddChild(box);

        var head = BenchStyle.Row(14);
        _letter = new Label { Text = "–", MouseFilter = MouseFilterEnum.Ignore };
        _letter.AddThemeFontOverride("font", Look.Display);
        _letter.AddThemeFontSizeOverride("font_size", Look.Px(30f));
        _letter.HorizontalAlignment = HorizontalAlignment.Center;
        _letter.VerticalAlignment = VerticalAlignment.Center;
        _letter.CustomMinimumSize = new Vector2(56f, 56f);
        _letterBox = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        _letterBox.AddChild(_letter);
        head.AddChild(_letterBox);

        var titles = BenchStyle.Column(2);
        titles.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _name = BenchStyle.Label("", 17, Look.BrassBright, false, true);
        _name.ThemeTypeVariation = "Title";
        _subtitle = BenchStyle.Label("", 13, BenchStyle.Muted);
        _subtitle.AddThemeFontOverride("font", Look.Italic);
        titles.AddChild(_name);
        titles.AddChild(_subtitle);
        head.AddChild(titles);

        var close = BenchStyle.Round("×", Close);
        close.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        head.AddChild(close);
        box.AddChild(head);

        // ---- the object's strength, by kind of use ----
        _tabs = BenchStyle.Column();
        _kinds = BenchStyle.Row(2);
        _tabs.AddChild(_kinds);
        _tabs.AddChild(BenchStyle.Rule());
        box.AddChild(_tabs);

        _body = BenchStyle.Column(8);
        box.AddChild(_body);

        // ---- how the physical form reads ----
        _recordPart = BenchStyle.Column(10);
        _recordPart.AddChild(BenchStyle.Rule());
        _recordPart.AddChild(BenchStyle.Heading("Its record"));
        _record = BenchStyle.Label("", 13, BenchStyle.Text);
        _recordPart.AddChild(_record);
        box.AddChild(_recordPart);
    }

    public override void _Process(double delta)
    {
        float min = GetCombinedMinimumSize().Y;
        // Containers grow with their content but never shrink back on their own, so the card is
        // cut down to its minimum once content shrinks. The half-pixel slack keeps float rounding
        // from resetting Size every frame.
        if (Visible && Size.Y > min + 0.5f) Size = new Vector2(Size.X, min);
    }

    /// <summary>Opens the card for <paramref name="tool"/>, saying it is inspecting until its report comes back. Leaving it up stale
    /// tells nobody that anything is happening; going blank reads as closed; so it says so.</summary>
    public void Await(string tool, string name)
    {
        Tool = tool;
        // Clearing the report makes any tab handler still queued return early from Rebuild instead
        // of redrawing the old tool.
        _shown = null;
        _name.Text = name;
        _subtitle.Text = "Inspecting… The first tool inspected in its materials takes a few seconds, while the best known " +
                         "design in them is found.";
        Paint(null);
        Clear(_kinds);
        Clear(_body);
        _record.Text = "";
        _tabs.Visible = _body.Visible = _recordPart.Visible = false;
        // Setting Size to zero lets the card settle at the smaller waiting layout instead of the
        // last report's height.
        Size = Vector2.Zero;
        Visible = true;
    }

    // ---- report --------------------------------------------------------------------------------

    public void Show(ToolInspection inspection)
    {
        // A report for any tool other than the one awaited is dropped, so a late answer never
        // replaces the current card.
        if (inspection.Tool != Tool) return;
        _shown = inspection;
        // The first tab is the first graded work. Failing that, it is the work with the most
        // blocks. With no works at all it is Butchery, which leaves the body empty.
        _kind = inspection.Works.FirstOrDefault(w => w.Grade is not null)?.Work
             ?? inspection.Works.OrderByDescending(w => w.Blocks).FirstOrDefault()?.Work
             ?? WorkKind.Butchery;

        _name.Text = inspection.Name;
        _subtitle.Text = inspection.Subtitle;
        _record.Text = inspection.Record;
        _tabs.Visible = _body.Visible = _recordPart.Visible = true;
        Rebuild();
        Visible = true;
    }

    public void Close()
    {
        Visible = false;
        // Clearing Tool makes a report that arrives after closing fail the match in Show.
        Tool = "";
        _shown = null;
    }

    private void Rebuild()
    {
        // Rebuild does nothing until a report has been shown.
        if (_shown is not { } tool) return;

        Clear(_kinds);
        foreach (var entry in tool.Works)
        {
            // Each tab captures its own kind. A click rebuilds the tabs as well, so the highlight
            // moves to the clicked tab.
            WorkKind kind = entry.Work;
            _kinds.AddChild(BenchStyle.Tab(entry.Title, kind == _kind, () =>
            {
                _kind = kind;
                Rebuild();
            }));
        }

        Clear(_body);
        var shown = tool.Works.FirstOrDefault(w => w.Work == _kind);
        Paint(shown?.Grade);
        // If no work matches the chosen kind, the letter shows the blank plate and the body stays
        // empty.
        if (shown is null) return;

        if (shown.Grade is null)
        {
            _body.AddChild(BenchStyle.Label(shown.Summary, 14, BenchStyle.Text));
            var fill = BenchStyle.Bar(null);
            // The bar shows progress toward 20 blocks. For example, 5 blocks gives 0.25, and 20 or
            // more fills it.
            fill.Value = Math.Clamp(shown.Blocks / 20d, 0d, 1d);
            _body.AddChild(fill);
        }
        else
        {
            _body.AddChild(BenchStyle.Label(shown.Summary, 15, BenchStyle.Bright, false, false));
            // Empty lines are skipped, so an unused note leaves no blank row.
            foreach (string line in new[] { shown.WhenNew, shown.Design }.Where(l => l.Length > 0))
                _body.AddChild(BenchStyle.Label(line, 13, BenchStyle.Muted));

            // Each part adds exactly four cells: name, bar, score and reading. The add order below
            // must keep that column order.
            var strengths = new GridContainer { Columns = 4 };
            strengths.AddThemeConstantOverride("h_separation", 12);
            strengths.AddThemeConstantOverride("v_separation", 6);
            foreach (var line in shown.Parts)
            {
                var bar = BenchStyle.Bar(BarColour(line.Score));
                bar.CustomMinimumSize = new Vector2(180f, 9f);
                bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                // Scores run from 0 to 100. A score of 73 fills 0.73 of the bar, and BarColour
                // gives it GradeB, because it is at least 60 and below 80.
                bar.Value = Math.Clamp(line.Score / 100d, 0d, 1d);
                strengths.AddChild(BenchStyle.Label(line.Name, 13, BenchStyle.Text, false, false));
                strengths.AddChild(bar);
                // The score is rounded, and invariant culture keeps the digits the same in every
                // locale.
                strengths.AddChild(BenchStyle.Label(Math.Round(line.Score).ToString(CultureInfo.InvariantCulture), 13, BenchStyle.Text,
                    true, false));
                var reads = BenchStyle.Label(line.Value, 13, BenchStyle.Muted);
                reads.CustomMinimumSize = new Vector2(250f, 0f);
                strengths.AddChild(reads);
            }
            _body.AddChild(strengths);

            _body.AddChild(BenchStyle.Heading("What's driving it"));
            foreach (var line in shown.Driving)
                _body.AddChild(BenchStyle.Label(line.Head + " " + line.Text, 13, BenchStyle.Text));
        }

        // these grow while the report is read, which a window can only notice on its next frame; left to its floor the card
        // would open two rows short of where it then settles, and jump
        Size = Vector2.Zero;
    }

    // ---- the letter, in the colours its grade reads as -----------------------------------------

    private void Paint(ToolGrade grade)
    {
        (Color face, Color writing) = grade?.Letter switch
        {
            "A" or "S" => (Look.GradeTop, Look.EnamelInkLight),
            "B" => (Look.GradeB, Look.EnamelInk),
            "C" => (Look.GradeC, Look.EnamelInk),
            "D" or "E" => (Look.GradeD, Look.EnamelInk),
            "F" => (Look.GradeF, Look.EnamelInkLight),
            _ => (Look.Sunk, Look.Faint),
        };
        _letterBox.AddThemeStyleboxOverride("panel", Plate(face, enamel: grade is not null));
        // The dash matches the letter shown before any grade.
        _letter.Text = grade?.Letter ?? "–";
        _letter.AddThemeColorOverride("font_color", writing);
    }

    // ---- style ---------------------------------------------------------------------------------

    private static StyleBox CardBox
    {
        get
        {
            // The box is built once and shared by every card.
            if (_cardBox is null)
            {
                // The palette's card box is shared with other panels; the card takes its own copy before changing its margins.
                _cardBox = (StyleBox)((Resource)Look.CardBox).Duplicate();
                _cardBox.ContentMarginLeft = _cardBox.ContentMarginRight = 18f;
                _cardBox.ContentMarginTop = _cardBox.ContentMarginBottom = 14f;
            }
            return _cardBox;
        }
    }

    /// <summary>A filled plate for the letter to sit on: a brass-rimmed enamel one once the object has a grade, a flat one until then.</summary>
    private static StyleBoxFlat Plate(Color face, bool enamel)
    {
        // Plates are cached by face colour alone, so each colour's style box is built once and
        // reused.
        if (Plates.TryGetValue(face, out StyleBoxFlat box)) return box;
        box = Look.Flat(face, enamel ? Look.Brass : Look.Line, 8, 0, 0, 2);
        if (enamel)
        {
            box.ShadowColor = new Color(0f, 0f, 0f, 0.45f);
            box.ShadowSize = 3;
            box.ShadowOffset = new Vector2(0f, 1f);
        }
        Plates[face] = box;
        return box;
    }

    /// <summary>The strength bar's colour for <paramref name="score"/>.</summary>
    private static Color BarColour(double score) => score switch
    {
        >= 80 => Look.GradeTop,
        >= 60 => Look.GradeB,
        _ => Look.GradeC,
    };

    private static void Clear(Node node)
    {
        foreach (Node child in node.GetChildren())
            child.QueueFree();
    }
}
