using System.Linq;
using Godot;
using Brarato.Core.Gameplay;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>Lobby raid-mode card — bespoke draw so it reads like the rest of the UI (the
/// default button was a big fat white block). Selected state is a calm cyan border +
/// faint wash, not a solid flood.</summary>
public partial class RaidCard : Button
{
    public RaidModeDefinition Mode { get; }
    public string Id => Mode.Id;
    public string Title => Loc.T(Mode.Name);
    public int Risk { get; }
    public bool Solo => Mode.AllowedQueues.Contains(Brarato.Core.Contracts.QueueType.Solo);

    public RaidCard(RaidModeDefinition mode)
    {
        Mode = mode;
        Name = "Raid_" + mode.Id;
        // A mode's risk is the highest among its layouts; a layout missing from the raid content
        // counts as 1, and a mode with no layouts gets 1. Layouts of risk 2 and 4 give 4.
        Risk = mode.Layouts.Select(l => GameData.Content.Raids.TryGetValue(l, out var r) ? r.Risk : 1).DefaultIfEmpty(1).Max();
        ToggleMode = true;
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = new Vector2(142, 52);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Native per-control tooltip — instant, theme-styled, and guaranteed not to
        // clip on side columns (a faked panel at "below the button" went off-screen
        // for the right column). TooltipText wins over LobbyTooltip's panel.
        AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        // BaseTip is already translated through Loc, which is why auto-translation is off.
        TooltipText = BaseTip;

        // Kill every default StyleBox so our _Draw owns the pixels.
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "focus", "disabled" })
            AddThemeStyleboxOverride(state, empty);

        // _Draw reads ButtonPressed and IsHovered, and every stylebox is empty, so nothing
        // repaints on toggle or hover without these hooks.
        Toggled += _ => QueueRedraw();
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    /// <summary>Translated tooltip text: title, description, and the mode's pressure / loot / queue stats.</summary>
    public string BaseTip =>
        $"{Title}\n{Loc.T(Mode.Description)}\n"
        + Loc.F("PvP pressure {0:P0} · loot ×{1:0.0} · queues {2}",
                Mode.PvpPressure, Mode.LootMultiplier, string.Join("/", Mode.AllowedQueues.Select(q => LobbyModel.ModeLabel(q.ToString()))));

    /// <summary>Risk bars go cool → warm with how nasty the mode is (mirrors the sortie "max risk" header).</summary>
    public static Color RiskColor(int risk) => risk <= 2 ? UiTheme.Cyan : risk == 3 ? UiTheme.Violet : UiTheme.Amber;

    /// <summary>The operator-facing bracket Sortie would assign this mode (SortieMatchPolicy.ResultBandNames).</summary>
    public string Band => (Mode.PvpPressure + Mode.DifficultyBias) switch
    {
        < 0.25f => "ROOKIE",
        < 0.50f => "PILOT",
        < 0.70f => "SEASONED",
        < 0.95f => "VETERAN",
        _ => "ELITE",
    };

    public override void _Draw()
    {
        var s = Size;
        bool sel = ButtonPressed, hov = IsHovered();
        Color accent = sel ? UiTheme.Cyan : UiTheme.Border;
        var rect = new Rect2(Vector2.Zero, s);
        DrawRect(rect, sel ? new Color(UiTheme.Cyan, 0.13f) : hov ? new Color(UiTheme.PanelHi, 0.9f) : new Color(UiTheme.Bg, 0.6f), true);
        DrawRect(rect, new Color(accent, sel ? 0.9f : 0.3f), false, 1f);
        if (sel) DrawRect(new Rect2(0, 0, 3, s.Y), UiTheme.Cyan);

        // Name — shrink just enough to stay on the card.
        string name = Title.ToUpperInvariant();
        int fs = 12;
        while (fs > 9 && UiTheme.Title.GetStringSize(name, HorizontalAlignment.Left, -1, fs).X > s.X - 14) fs--;
        DrawString(UiTheme.Title, new Vector2(8, 16), name, HorizontalAlignment.Left, s.X - 12, UiTheme.Fs(fs), sel ? Colors.White : UiTheme.Text);

        // PvP pressure — the mode's whole point — as a highlighted readout + thin bar.
        DrawString(UiTheme.Mono, new Vector2(8, 31), "PVP", HorizontalAlignment.Left, -1, 12, UiTheme.TextDim);
        var pr = new Rect2(30, 24, 44, 6);
        DrawRect(pr, new Color(UiTheme.Border, 0.18f), true);
        // Clamping keeps the fill inside the 44 px track: pressure 0.5 fills 22 px, and pressure
        // 1.3 fills all 44.
        DrawRect(new Rect2(pr.Position, new Vector2(pr.Size.X * Mathf.Clamp(Mode.PvpPressure, 0, 1), pr.Size.Y)), UiTheme.Violet, true);

        // Risk meter (5 segment bars).
        Color riskC = RiskColor(Risk);
        // Risk above 5 lights all five segments, and 0 or below lights none.
        for (int i = 0; i < 5; i++)
            DrawRect(new Rect2(82 + i * 6, 23, 4, 8), i < Risk ? riskC : new Color(UiTheme.Border, 0.18f), true);

        // Bottom row: the operator-facing bracket (band) on the left; the party-size tag only on
        // SOLO modes (ParseSolo order: every card except Solo/Extractions is group-capable, so a
        // GROUP tag would just be visual noise on those).
        DrawString(UiTheme.Mono, new Vector2(8, 46), Loc.T(Band), HorizontalAlignment.Left, -1, 12, riskC with { A = 0.85f });
        if (Solo)
        {
            // The tag sits 40 px in from the right edge and is 34 px wide, leaving a 6 px margin.
            var rs = new Rect2(s.X - 40, 36, 34, 13);
            DrawRect(rs, new Color(UiTheme.Green, 0.12f), true);
            DrawRect(rs, new Color(UiTheme.Green, 0.6f), false, 1f);
            DrawString(UiTheme.Mono, new Vector2(rs.Position.X + 4, rs.Position.Y + 10), "SOLO", HorizontalAlignment.Left, -1, 12, UiTheme.Green);
        }
    }
}
