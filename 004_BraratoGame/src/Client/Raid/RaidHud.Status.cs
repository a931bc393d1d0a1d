using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Raid;

/// <summary>2D status overlay drawn over the 3D world: hostile‑track labels and the player's
/// shield/battery/heat/lock readouts. Repositioned each frame from the ship camera.</summary>
public partial class RaidHud : Control
{
    /// <summary>Label + status for the ship in the cross‑hair, in the strip's own idiom.</summary>
    private void DrawTargetCard(RaidClient c, float s, Font mono)
    {
        // A lock of 0 means nothing is locked; the card is also skipped when either ship is
        // missing from the ship table.
        if (c.Own.Lock == 0 || !c.Ships.TryGetValue(c.Own.Lock, out var lockedO) ||
            !c.Ships.TryGetValue(c.MyShip, out var me)) return;
        // Class tier of the hull (0 = listing, 1..3 = the ladder). Cached per ship — the
        // blueprint is immutable, so the lookup is one content load each, never per frame.
        if (!_classBadge.TryGetValue(lockedO.Id, out var badge))
        {
            // Any exception becomes an empty badge, and it is cached below, so a failing lookup is
            // not retried every frame.
            try { badge = ShipTierInfo.Of(lockedO.Bp, GameData.Content).Badge; }
            catch (Exception) { badge = ""; }
            _classBadge[lockedO.Id] = badge;
        }
        var (hl, hm) = Hull(lockedO);
        var d = me.Latest.Pos.DistanceTo(lockedO.Latest.Pos);
        // This is the relative velocity projected on the line of sight, with the sign flipped, so
        // a positive value means the gap is shrinking.
        var closing = -(lockedO.Latest.Vel - me.Latest.Vel).Dot((lockedO.Latest.Pos - me.Latest.Pos).Normalized());
        bool hasShield = (lockedO.Latest.Flags & 2) != 0;
        float w2 = 260 * s, h2 = 54 * s;
        var card = new Rect2((Size.X - w2) / 2, 52 * s, w2, h2);   // centered above the reticle
        DrawRect(card, new Color(0.02f, 0.05f, 0.09f, 0.5f));
        var nm = FactionColor(lockedO);
        DrawRect(new Rect2(card.Position, new Vector2(3 * s, h2)), nm);
        DrawString(mono, card.Position + new Vector2(10 * s, 15 * s), badge,
            HorizontalAlignment.Left, -1, Fs(9), InkDim with { A = 0.8f });
        DrawString(GetThemeDefaultFont(), card.Position + new Vector2(10 * s, 31 * s),
            lockedO.Name, HorizontalAlignment.Left, w2 * 0.6f, Fs(13), nm);
        // For example, 1234.6 m while opening at 12.3 m/s renders as "1235 m ▲12".
        var right = $"{d:0} m {(closing >= 0 ? "▼" : "▲")}{Mathf.Abs(closing):0}";
        var rw = mono.GetStringSize(right, HorizontalAlignment.Left, -1, Fs(11)).X;
        DrawString(mono, card.Position + new Vector2(w2 - rw - 8 * s, 31 * s),
            right, HorizontalAlignment.Left, -1, Fs(11), Ink);
        // The bar stops 60*S short of the card's right edge, leaving room for the shield text at
        // w2 - 54*S.
        var w = new Rect2(card.Position + new Vector2(10 * s, 40 * s), new Vector2(w2 - 70 * s, 5 * s));
        DrawRect(w, new Color(1, 1, 1, 0.12f));
        // The hm > 0 guard leaves the bar empty when no module definitions were found.
        DrawRect(new Rect2(w.Position, new Vector2(w.Size.X * (hm > 0 ? hl / hm : 0), w.Size.Y)), UiTheme.Red);
        DrawString(mono, card.Position + new Vector2(w2 - 54 * s, 47 * s),
            hasShield ? RaidText.T("gun.shield_up") : RaidText.T("gun.shield_down"), HorizontalAlignment.Left, -1, Fs(9),
            hasShield ? UiTheme.Cyan : InkDim);
    }
    /// <summary>HP / shield(directional) / battery / heat / cargo strip — always visible
    /// across all four views. The observer rides it in gun control.</summary>
    private void DrawStatusStrip(RaidClient c, float s, Font mono)
    {
        if (!c.Ships.TryGetValue(c.MyShip, out var me)) return;
        var (hl, hm) = Hull(me);
        var hullFrac = hm > 0 ? hl / hm : 0;
        // A zero capacity yields 0 instead of dividing by zero. A shield with no capacity is
        // flagged absent, so it shows no fill and is never critical.
        var shFrac = c.Own.ShieldCap > 0 ? c.Own.Shield / c.Own.ShieldCap : 0;
        var batFrac = c.Own.BatteryCap > 0 ? c.Own.Battery / c.Own.BatteryCap : 0;
        var heatFrac = c.Own.HeatCap > 0 ? c.Own.Heat / c.Own.HeatCap : 0;
        (string label, float frac, bool critical, bool absent)[] bars =
        {
            ("SHD", shFrac,   (c.Own.ShieldCap > 0 && shFrac < 0.25f), c.Own.ShieldCap <= 0),
            ("HULL", hullFrac, hullFrac < 0.35f, false),
            ("BAT", batFrac,  batFrac < 0.2f, false),
            ("HEAT", heatFrac, heatFrac > 0.85f || c.Own.Overheated, false),
        };
        float gap = 12 * s, w = 74 * s;
        // At s=1 this is 4*74 + 3*12 = 332 px, centred horizontally.
        var totalW = bars.Length * w + (bars.Length - 1) * gap;
        var at = new Vector2((Size.X - totalW) / 2, Size.Y - 86 * s);
        foreach (var (label, frac, critical, absent) in bars)
        {
            DrawString(mono, at, label, HorizontalAlignment.Left, -1, Fs(9),
                critical ? Crit : InkDim with { A = 0.7f });
            var r = new Rect2(at + new Vector2(0, 4 * s), new Vector2(w, 4 * s));
            DrawRect(r, InkDim with { A = 0.18f });
            if (!absent)
                DrawRect(new Rect2(r.Position, new Vector2(w * Mathf.Clamp(frac, 0, 1), r.Size.Y)),
                    critical ? Crit : Ink);
            at.X += w + gap;
        }
        // By now at has stepped past the last bar, so the cargo text sits right of the column.
        var cargo = $"CARGO {c.CargoUsed:0}/{c.CargoCap:0}";   // never nested inside the bar column
        DrawString(mono, at + new Vector2(0, 8 * s), cargo,
            HorizontalAlignment.Left, -1, Fs(9), InkDim with { A = 0.6f });
        DrawShieldFacings(c, new Vector2((Size.X - totalW) / 2 - 34 * s, Size.Y - 80 * s), s);
    }
    /// <summary>Blind‑side indicator by the status strip: quarter arcs, one per shield
    /// facing (up/right/down/left), each fill proportional to that facing's charge —
    /// a glance tells which side a captain is exposed on.</summary>
    private void DrawShieldFacings(RaidClient c, Vector2 at, float s)
    {
        var armor = c.Armor;
        const float rr = 16f;
        DrawColoredPolygon(new[] { at + new Vector2(0, -6 * s), at + new Vector2(4 * s, 5 * s), at + new Vector2(-4 * s, 5 * s) }, InkDim);
        // Arcs fill only when the armor data belongs to this ship and it has some shield capacity;
        // otherwise all four stay empty.
        bool own = armor.ShieldShip == c.MyShip && armor.ShieldCap.Sum() > 0;
        for (int f = 0; f < 4; f++)
        {
            // With 2D y pointing down, f=0 at -90° is up, followed by right, down and left.
            float center = Mathf.DegToRad(-90 + f * 90);
            float span = 0.6f;                                 // radians either side of center
            float frac = own && armor.ShieldCap[f] > 0
                ? Mathf.Clamp(armor.ShieldHp[f] / armor.ShieldCap[f], 0, 1) : 0;
            DrawArc(at, rr, center - span, center + span, 10, InkDim with { A = 0.25f }, 3 * s);
            // The fill shrinks symmetrically toward the centre; below 1% nothing is drawn over the
            // track.
            if (frac > 0.01f)
                DrawArc(at, rr, center - span * frac, center + span * frac, 10,
                    (frac < 0.25f ? Crit : UiTheme.Cyan) with { A = 0.9f }, 3 * s);   // fill shrinks from edges
        }
    }
    /// <summary>Weapon-readout column: held group + weapon, countdown flares, and targeting noise.</summary>
    private void DrawGunState(RaidClient c, float s, Font mono)
    {
        if (Session.Mode != ViewMode.Pilot) return;
        var g = c.Gun; var sess = Session;
        var at = new Vector2(Size.X - 250f * s, Size.Y / 2 - 150 * s);
        DrawString(mono, at, RaidText.T("gun.group", sess.WeaponGroup, RaidText.T($"gun.group{sess.WeaponGroup}")), HorizontalAlignment.Left, -1, Fs(11), Ink);
        if (g.Valid && g.Missiles > 0)
            DrawString(mono, at + new Vector2(0, 58 * s), RaidText.T("gun.mode_missiles", g.Missiles), HorizontalAlignment.Left, -1, Fs(9), UiTheme.Amber with { A = 0.8f });
        DrawString(mono, at + new Vector2(0, 15 * s),
            RaidText.T(sess.SalvoMode ? "gun.salvo_short" : "gun.sequential_short") + "  [" + GameSettings.EventText("fire_mode") + "]",
            HorizontalAlignment.Left, -1, Fs(9), InkDim with { A = 0.75f });
        var flareTxt = c.Own.HasDispenser
            ? RaidText.T("flares.count", c.Own.Flares, GameSettings.EventText("countermeasures")) + (c.Own.FlareCooldown > 0.05f ? $" {c.Own.FlareCooldown:0}s" : "")
            : RaidText.T("flares.none");
        DrawString(mono, at + new Vector2(0, 30 * s), flareTxt, HorizontalAlignment.Left, -1, Fs(9),
            c.Own.HasDispenser && c.Own.Flares > 0 ? InkDim with { A = 0.9f } : UiTheme.Red with { A = 0.7f });
        if (g.Valid)
        {
            // While noise is active, its remaining time replaces the charge count.
            var nz = g.NoiseActive > 0f ? RaidText.T("gun.noise_active", $"{g.NoiseActive:0.0}")
                : RaidText.T("gun.noise", g.NoiseCharges, GameSettings.EventText("countermeasure_noise")) + (g.NoiseCooldown > 0.05f ? $" {g.NoiseCooldown:0}s" : "");
            DrawString(mono, at + new Vector2(0, 44 * s), nz, HorizontalAlignment.Left, -1, Fs(9),
                g.NoiseActive > 0f ? UiTheme.Cyan : (g.NoiseCharges <= 0 ? UiTheme.Red with { A = 0.7f } : InkDim with { A = 0.9f }));
        }
    }

    /// <summary>A ring of evenly spaced dashes.</summary>
    private void DashedCircle(Vector2 c, float r, Color col, float width, int dashes)
    {
        const float full = Mathf.Pi * 2f;
        // Each dash covers 55% of its step: 12 dashes give a 30° step and 16.5° dashes.
        float step = full / dashes;
        for (int i = 0; i < dashes; i++)
            DrawArc(c, r, i * step, (i + 0.55f) * step, 6, col, width);
    }

    /// <summary>The selected target's blueprint in 3D.
    /// Created in code so the .tscn stays untouched.</summary>
    public TargetHologram? TargetHolo { get; private set; }
    private void BuildTargetHologram()
    {
        TargetHolo = new TargetHologram
        {
            Name = "TargetHologram",
            Client = Session.C,
            Active = () => GameSettings.ShowHologram &&
                (Session.Mode is ViewMode.Pilot or ViewMode.TopDown) && !MenuOpen,
            ViewBasis = () => { var cam = Session.Cam; return cam != null && GodotObject.IsInstanceValid(cam) ? cam.GlobalBasis : null; },
            ShipBasis = id => Session.ShipNodes.TryGetValue(id, out var n) && n.IsInsideTree() ? n.GlobalBasis : null,
            Layout = TargetHoloRect,
        };
        // The hologram only runs its own updates once it is in the tree.
        AddChild(TargetHolo);
    }
    /// <summary>The panel keeps out of the right-hand corner: left of the contacts list when
    /// it is shown, and right of the gun card while gun control is active.</summary>
    private Rect2 TargetHoloRect(Vector2 screen)
    {
        var r = TargetHologram.DefaultRect(screen);
        float right = screen.X - 318f - 12f * S;
        if (_contactsOn && _contactsPanel!.Visible) right = Mathf.Min(right, _contactsPanel.Position.X - 12 * S);
        // The gun card is 260*S wide and centred, so its right edge is (screen.X + 260*S) / 2;
        // 12*S is added as a gap.
        float guard = Session.GunControlActive ? (screen.X + 260f * S) / 2 + 12 * S : 0;   // right of gun card
        // Max lets the gun-card guard win when both limits cannot be met, so the panel may then
        // reach into the space kept for the contacts list.
        r.Position = new Vector2(Mathf.Max(right - r.Size.X, guard), r.Position.Y);
        return r;
    }
    /// <summary>
    /// The scale is relative to a 1080-pixel-tall screen, floored at 0.6: 720 gives 0.667, and 540
    /// or less gives 0.6.
    /// </summary>
    private float S => Mathf.Max(Size.Y / 1080f, 0.6f);
    /// <summary>
    /// Font sizes never drop below 12, so Fs(9) and Fs(11) both render at 12 until S exceeds about
    /// 1.1; Fs(13) at S=2 gives 26.
    /// </summary>
    private int Fs(float px) => Math.Max(Mathf.RoundToInt(px * S), 12);
    /// <summary>
    /// Flight data is shown only while the relative-controls assist is off.
    /// </summary>
    private bool ShowFlightData => (Session.C.Assist & Brarato.Core.Flight.FlightAssist.RotationAssist) == 0;

    /// <summary>Screen rects the HUD overlays occupy.</summary>
    private IEnumerable<Rect2> V3Rects(Vector2 center)
    {
        float s = S;
        yield return RadarRect();
        yield return new Rect2(Size.X - 240f * s, Size.Y - 110f * s, 240f * s, 110f * s);
        yield return WeaponColumn(WeaponCards().Count);
        yield return new Rect2(16 * s, 16 * s, 560 * s, 40 * s);
        if (TargetHolo is { } holo && holo.Visible) yield return holo.GetRect();
        if (Session.GunControlActive)
        {
            // These rects must track the draw code: target card, status strip, gun-state column
            // and reticle box.
            yield return new Rect2((Size.X - 260 * s) / 2, 52 * s, 260 * s, 54 * s);
            yield return new Rect2((Size.X - 420 * s) / 2, Size.Y - 140 * s, 420 * s, 70 * s);
            // This encloses DrawGunState's rows, from baseline -150 down to +58, with 15*S of
            // headroom above the first baseline.
            yield return new Rect2(Size.X - 250 * s, Size.Y / 2 - 165 * s, 160 * s, 66 * s);
            yield return new Rect2(center - new Vector2(70, 60) * s, new Vector2(140, 120) * s);
        }
        if (ShowFlightData) yield return FlightDataRect();
    }
    private Rect2 RadarRect() => new(24 * S, Size.Y - 230 * S, 330 * S, 190 * S);
    private Rect2 FlightDataRect() => new(Size.X - 236f * S, Size.Y - 250 * S, 220f * S, 136f * S);
    /// <summary>
    /// Each weapon takes 68*S and the column is centred on Y/2; three weapons give a 204*S-tall
    /// rect.
    /// </summary>
    private Rect2 WeaponColumn(int n) => new(Size.X - 96f * S, Size.Y / 2 - n * 34f * S, 80f * S, n * 68f * S);
    /// <summary>The v3 gun-view HUD as status overlays: only actionable data + hostile warnings.</summary>
    private void DrawV3(RaidClient c, Vector2 center, Godot.Camera3D cam)
    {
        if (!c.Ships.TryGetValue(c.MyShip, out var me)) return; var mono = Widgets.Mono; var s = S;
        if (!Session.GunControlActive) DrawReticleArcs(c, me, center, mono);
        DrawSpeed(c, me, mono);
        DrawRadar3D(c, me, mono);
        DrawWeaponCards(c, mono);
        DrawObjective(c, mono); DrawHints(mono); DrawConsumable(c, mono);
        if (ShowFlightData && Session.Mode == ViewMode.Pilot) DrawTelemetry(c, center);
    }

    /// <summary>Four status arcs around a faint ring at the reticle: shield (upper left),
    /// hull (lower left), battery (upper right) and heat (lower right), with the cargo
    /// count beside them.</summary>
    private void DrawReticleArcs(RaidClient c, ClientShip own, Vector2 center, Font mono)
    {
        float s = S; float r = 62f * s, pad = r + 9f * s;
        DrawArc(center, r, 0, Mathf.Tau, 72, InkDim, 1f);
        var (hl, hm) = Hull(own);
        var hullFrac = hm > 0 ? hl / hm : 0;
        var shFrac = c.Own.ShieldCap > 0 ? c.Own.Shield / c.Own.ShieldCap : 0;
        var batFrac = c.Own.BatteryCap > 0 ? c.Own.Battery / c.Own.BatteryCap : 0;
        var heatFrac = c.Own.HeatCap > 0 ? c.Own.Heat / c.Own.HeatCap : 0;
        StatusArc(center, pad, 192, 250, shFrac, c.Own.ShieldCap > 0 && shFrac < 0.25f, s, Icon.Shield, c.Own.ShieldCap <= 0);
        StatusArc(center, pad, 110, 168, hullFrac, hullFrac < 0.35f, s, Icon.Hull, false);
        StatusArc(center, pad, 290, 348, batFrac, batFrac < 0.2f, s, Icon.Bolt, false);
        StatusArc(center, pad, 12, 70, heatFrac, heatFrac > 0.85f || c.Own.Overheated, s, Icon.Heat, false);
        var cargo = $"{c.CargoUsed:0}/{c.CargoCap:0}";
        DrawString(mono, center + new Vector2(pad + 14 * s, 4 * s), cargo, HorizontalAlignment.Left, -1, Fs(11), InkDim with { A = 0.6f });
    }

    /// <summary>One status arc: a dim track, a fill from the arc's outer end proportional to
    /// the fraction (critical colour when critical, none when the system is absent), and a
    /// small outline glyph at the arc's start.</summary>
    private void StatusArc(Vector2 c, float r, float a0deg, float a1deg, float frac, bool critical, float s, Icon icon, bool absent)
    {
        var a0 = Mathf.DegToRad(a0deg); var a1 = Mathf.DegToRad(a1deg);
        DrawArc(c, r, a0, a1, 24, InkDim, 2f * s);                      // track always visible at low alpha
        if (!absent && frac > 0.001f)
        {
            // The fill grows from whichever end has the larger horizontal reach. For the shield
            // arc 192°..250°, |cos| is about 0.98 against 0.34, so the fill starts at 192°; at
            // frac 0.5 it spans 29°.
            bool outer1 = Mathf.Abs(Mathf.Cos(a1)) > Mathf.Abs(Mathf.Cos(a0));   // outer end by x-projection
            float len = (a1 - a0) * Mathf.Clamp(frac, 0f, 1f);
            var (from, to) = outer1 ? (a1 - len, a1) : (a0, a0 + len);
            DrawArc(c, r, from, to, 24, critical ? Crit : Ink, 2.5f * s);
        }
        // The glyph sits at the end nearer vertical, opposite the end the fill grows from, so the
        // fill never runs under it.
        var mid = Mathf.Abs(Mathf.Cos(a1)) > Mathf.Abs(Mathf.Cos(a0)) ? a0 : a1;   // start, not mid-arc
        var p = c + new Vector2(Mathf.Cos(mid), Mathf.Sin(mid)) * (r + 12 * s);
        var sigCol = critical ? Crit : InkDim with { A = 0.7f };
        var k = 4f * s;
        switch (icon)
        {
            case Icon.Shield: DrawPolyline(new[] { p + new Vector2(-k, -k), p + new Vector2(k, -k), p + new Vector2(k, 0), p + new Vector2(0, k * 1.3f), p + new Vector2(-k, 0), p + new Vector2(-k, -k) }, sigCol, 1.2f); break;
            case Icon.Hull: DrawRect(new Rect2(p - new Vector2(k, k * 0.8f), new Vector2(k * 2, k * 1.6f)), sigCol, false, 1.2f); break;
            case Icon.Bolt: DrawPolyline(new[] { p + new Vector2(k * 0.4f, -k * 1.2f), p + new Vector2(-k * 0.6f, 0), p + new Vector2(k * 0.6f, 0), p + new Vector2(-k * 0.4f, k * 1.2f) }, sigCol, 1.2f); break;
            default:
                // Heat: an upward-pointing outline triangle.
                DrawPolyline(new[] { p + new Vector2(0, -k * 1.2f), p + new Vector2(k, k), p + new Vector2(-k, k), p + new Vector2(0, -k * 1.2f) }, sigCol, 1.2f); break;
        }
    }

    /// <summary>
    /// Modules whose slot has no blueprint entry or no known definition add to neither sum. A
    /// destroyed module counts 0 toward lead whatever its hp.
    /// </summary>
    private static (float lead, float total) Hull(ClientShip s)
    {
        float lead = 0, total = 0;
        foreach (var (slot, (hp, st)) in s.Modules)
            if (GameData.Modules.TryGet(s.Bp.Modules.FirstOrDefault(m => m.Slot == slot)?.ModuleId ?? "", out var def))
            {
                total += def.MaxHp; lead += st == ModuleStatus.Destroyed ? 0 : hp;
            }
        return (lead, total);
    }

}
