/*
 * Turns the live raid client state in Session into the cockpit HUD, once per frame. _Process
 * updates the countdown text and hands the client to UpdateOverlays every frame. It calls
 * UpdateShip at most every 0.1 s, and contacts, loot and crew-station updates at most every 0.5 s,
 * then queues a redraw. The draw helpers below paint the big alert, the EVA panel, the stick
 * cross, the convergence and salvage markers and the countermeasure hints straight onto this
 * Control. Session and the null!-initialised widget fields must be assigned before the first
 * _Process, because every step reads them without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Raid;

/// <summary>The whole in-raid HUD in one Control.</summary>
public partial class RaidHud : Control
{
    /// <summary>The cockpit camera, so the draw step only needs to reach the HUD.</summary>
    public Transform3D DrawCam;

    /// <summary>The live session — the HUD's reads and paints go through the client,
    /// and a second copy of that state would disagree the frame after either one.</summary>
    public RaidSession Session = null!;
    /// <summary>
    /// These labels start as null!, so a SetText on one that was never assigned throws a
    /// NullReferenceException.
    /// </summary>
    Label _timer = null!, _shipInfo = null!, _speed = null!, _prompt = null!, _log = null!;
    Label _contacts = null!, _extract = null!, _status = null!;
    RingGauge _speedRing = null!, _shieldRing = null!, _heatRing = null!, _powerRing = null!;
    SegmentedMeter _throttle = null!;
    RadarScope _radar = null!;
    StatusStrip _strip = null!;
    WarningBanner _banner = null!;
    ProgressBar _hull = null!, _shield = null!, _battery = null!, _heat = null!, _extractBar = null!;
    PanelContainer _loot = null!;
    PanelContainer _station = null!;
    PanelContainer _sysPanel = null!;
    PanelContainer _contactsPanel = null!;
    /// <summary>
    /// Wanted visibility of the contacts panel, flipped by each press of toggle_contacts; the panel
    /// itself is only written when it disagrees.
    /// </summary>
    bool _contactsOn;
    /// <summary>
    /// Last colour state of the timer, so the font colour override is re-added only when the 120 s
    /// line is crossed, not every frame.
    /// </summary>
    bool _timerLate;
    double _shipT;          // UpdateShip poll timer
    /// <summary>
    /// _drawDt gains every frame's delta in _Process.
    /// </summary>
    double _drawT;
    float _drawDt;
    VBoxContainer _lootList = null!;
    VBoxContainer _stationBody = null!;
    /// <summary>
    /// Countdown for the half-second refresh of contacts, loot and station.
    /// </summary>
    double _refresh;
    CrewStation? _stationShown;
    public bool MenuOpen => GameMenu.IsOpen;   // read the static directly
    /// <summary>
    /// Set to 1 by Pulse and reduced by one per second of frame time in _Process, so a pulse fades
    /// to zero in one second.
    /// </summary>
    float _pulse;
    float _hitMarker;
    float _damage; // red vignette strength 0..1
    bool _containersSeeded;

    float _gunHitMarker, _gunCritMarker;
    public ShipHologram Hologram { get; private set; } = null!;
    /// <summary>
    /// Puts both anchors on one fractional point of the parent and both offsets on (x, y), so the
    /// control starts as a zero-size point and grows right and down from it. For example, TopRight
    /// with x = -200 and y = 10 places its top-left corner 200 px in from the right edge and 10 px
    /// down. Presets not listed fall back to the top-left corner.
    /// </summary>
    static void Pin(Control c, Control.LayoutPreset p, float x, float y)
    {
        (float ax, float ay) = p switch
        {
            LayoutPreset.TopRight => (1f, 0f),
            LayoutPreset.BottomLeft => (0f, 1f),
            LayoutPreset.CenterTop => (0.5f, 0f),
            LayoutPreset.CenterBottom => (0.5f, 1f),
            LayoutPreset.CenterRight => (1f, 0.5f),
            LayoutPreset.Center => (0.5f, 0.5f),
            LayoutPreset.BottomRight => (1f, 1f),
            _ => (0f, 0f)
        };
        c.AnchorLeft = c.AnchorRight = ax; c.AnchorTop = c.AnchorBottom = ay;
        c.OffsetLeft = c.OffsetRight = x; c.OffsetTop = c.OffsetBottom = y;
        c.GrowHorizontal = Control.GrowDirection.End; c.GrowVertical = Control.GrowDirection.End;
    }

    /// <summary>
    /// Builds a row holding a 64 px wide caption and a 180 x 10 bar, and adds the row to parent.
    /// Only the bar is returned, and its range is 0..1, so callers must pass fractions.
    /// </summary>
    static ProgressBar Bar(VBoxContainer parent, string label, Godot.Color c)
    {
        HBoxContainer row = UiTheme.HBox();
        Label l = UiTheme.Label(label, 11, UiTheme.TextDim);
        l.CustomMinimumSize = new Vector2(64, 0);
        row.AddChild(l);
        ProgressBar bar = new() { MaxValue = 1, ShowPercentage = false, CustomMinimumSize = new Vector2(180, 10), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        bar.AddThemeStyleboxOverride("fill", UiTheme.Box(c.Darkened(0.2f), c, 0, radius: 0));
        row.AddChild(bar);
        parent.AddChild(row);
        return bar;
    }

    public void Pulse() => _pulse = 1f;
    public void HitMarker() => _hitMarker = 0.25f;

    /// <summary>
    /// Keeps the stronger of the current and the new strength, so a light hit never dims a heavier
    /// vignette that is still showing.
    /// </summary>
    public void DamageFlash(float strength) => _damage = Godot.Mathf.Max(_damage, strength);
    public override void _Process(double delta)
    {
        RaidClient c = Session.C;

        _pulse = Mathf.Max(0, _pulse - (float)delta);

        // Remaining seconds, clamped at zero. With MaxSeconds 1800 and ServerTime 1725.4 this
        // gives 74.6, shown as "01:14" and already under the 120 s red threshold. Before the
        // welcome the timer shows "--:--", but the colour check still runs.
        float left = Mathf.Max(0, c.MaxSeconds - c.ServerTime);
        SetText(_timer, c.Welcomed ? $"{(int)left / 60:00}:{(int)left % 60:00}" : "--:--");
        // Only when it crosses the threshold.
        bool late = left < 120;
        if (late != _timerLate) { _timerLate = late; _timer.AddThemeColorOverride("font_color", late ? UiTheme.Red : UiTheme.Amber); }

        UpdateOverlays(c, (float)delta);

        // Contacts — toggled
        if (Input.IsActionJustPressed("toggle_contacts"))
        {
            _contactsOn = !_contactsOn;
        }
        if (_contactsPanel.Visible != _contactsOn)
        {
            _contactsPanel.Visible = _contactsOn;
        }
        // In flight there is no system panel any more.
        _sysPanel.Visible = false;

        _strip.Visible = false;
        SetText(_prompt, Session.Prompt());

        // Ship readouts refresh at most ten times a second. The timer is reset to 0.1 rather than
        // carried over, so a long frame does not cause catch-up calls.
        _shipT -= delta;
        if (_shipT <= 0)
        {
            _shipT = 0.1; UpdateShip(c);
        }
        _refresh -= delta;
        if (_refresh <= 0)
        {
            _refresh = 0.5;
            UpdateContacts(c);
            LootDropCue(c);
            // Runs when the loot panel's visibility has to change or while loot is open. An open
            // list is refilled every half second, and a closed one is hidden once and then left
            // alone.
            if (_loot.Visible != Session.LootOpen || Session.LootOpen)
            {
                _loot.Visible = Session.LootOpen;
                if (Session.LootOpen)
                {
                    FillLoot(c);
                }
            }
            UpdateStation(c);
        }

        _drawDt += (float)delta;
        // The canvas only redraws when asked.
        QueueRedraw();
    }


    /// <summary>
    /// Writes the label only when the text differs, so unchanged values don't reassign Label.Text
    /// every frame.
    /// </summary>
    static void SetText(Label l, string text) { if (l.Text != text) { l.Text = text; } }

    /// <summary>
    /// The big alert is drawn first in every mode. EVA then draws its own panel and returns, so the
    /// cockpit fire hint only appears in Pilot mode.
    /// </summary>
    private void DrawEvaAndAlerts(RaidClient c, Vector2 center)
    {
        Font mono = Widgets.Mono;
        float s = S;
        double now = Time.GetTicksMsec() / 1000.0;

        // Big alert, shown in every mode. Fades over its last second rather than cutting,
        // so a quick consecutive pair doesn't strobe the centre of the screen where the
        // eyes are.
        if (Session.BigMessage.Expiry > now)
        {
            // Alpha is the remaining lifetime clamped to 1. With 0.4 s left, the text alpha is 0.4
            // and the backdrop alpha is 0.55 × 0.4 = 0.22.
            float a = Mathf.Clamp((float)(Session.BigMessage.Expiry - now), 0f, 1f);
            string text = Session.BigMessage.Text.ToUpperInvariant();
            float w = mono.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, Fs(34)).X;
            // The backdrop is centred on the measured text width and padded by 24 scaled pixels on
            // each side.
            DrawRect(new Rect2(center.X - w / 2 - 24 * s, center.Y * 0.42f - 40 * s, w + 48 * s, 58 * s),
                     new Godot.Color(0.05f, 0.02f, 0.02f, 0.55f * a));
            DrawString(mono, new Vector2(center.X - w / 2, center.Y * 0.42f), text, Godot.HorizontalAlignment.Left, -1, Fs(34),
                       Brarato.Game.Client.UI.UiTheme.Red with { A = a });
        }

        if (Session.Mode == ViewMode.Eva)
        {
            DrawEvaPanel(c, center, mono, s);
            return;
        }
        // In the cockpit: a hint when the sim would throw the shot on the floor anyway.
        if (Session.Mode == ViewMode.Pilot && FireBlockedReason(c) is { } why)
        {
            float w = mono.GetStringSize(why, Godot.HorizontalAlignment.Left, -1, Fs(12)).X;
            DrawString(mono, center + new Vector2(-w / 2, 92 * s), why, Godot.HorizontalAlignment.Left, -1, Fs(12),
                       Brarato.Game.Client.UI.UiTheme.Amber with { A = 0.85f });
        }
    }

    /// <summary>Why a cockpit trigger pull would do nothing, as the player would act on it.
    /// Null when the shot goes out.</summary>
    internal string FireBlockedReason(RaidClient c)
    {
        // Without the cursor in the window there is no centre to aim from, and the first
        // click after focus is eaten recapturing it — easy to read as the game ignoring the
        // trigger.
        if (!Session.MouseCaptured && !Args.NoMouseCapture)
        {
            return RaidText.T("fire.no_capture");
        }
        // The checks run in order and the first one that fails is returned, so a missing ship is
        // reported before anything about weapons.
        if (!c.Ships.TryGetValue(c.MyShip, out ClientShip? mine))
        {
            return RaidText.T("fire.no_ship");
        }

        // Collects every fitted module whose definition names a weapon that exists in the weapon
        // content. Modules without a definition or a weapon id are dropped.
        var guns = mine.Bp.Modules
            .Select(m => GameData.Modules.TryGet(m.ModuleId, out ModuleDefinition? d) ? d.WeaponId : null)
            .Where(w => w != null && GameData.Content.Weapons.ContainsKey(w))
            .Select(w => GameData.Content.Weapons[w!]).ToList();
        if (guns.Count == 0)
        {
            return RaidText.T("fire.no_weapons");
        }
        // This is true only if every gun needs an ammo item and has none left. A single gun with
        // no AmmoItemId makes All false, so an ammo-free weapon keeps this reason from showing.
        if (guns.All(w => w.AmmoItemId is { } a && c.Ammo.GetValueOrDefault(a) <= 0))
        {
            return RaidText.T("fire.no_ammo");
        }
        if (c.Own.Overheated)
        {
            return RaidText.T("fire.overheated");
        }
        // Below 20 % power saturation the trigger is reported as unpowered. Otherwise null means
        // the shot goes out.
        return c.Own.PowerSat < 0.2f ? RaidText.T("fire.no_power") : null;
    }

    private void DrawEvaPanel(RaidClient c, Vector2 center, Font mono, float s)
    {
        float left = center.X - 230 * s;
        var panel = new Rect2(left, Size.Y - 220 * s, 460 * s, 130 * s);
        DrawRect(panel, new Godot.Color(0.02f, 0.05f, 0.09f, 0.55f));
        DrawRect(panel, UiTheme.Amber with { A = 0.6f }, false, 1.5f);

        Vector2 p = panel.Position + new Vector2(14 * s, 22 * s);
        DrawString(mono, p, RaidText.T("eva.title"), Godot.HorizontalAlignment.Left, -1, Fs(13), UiTheme.Amber);
        // Suit is scaled against 100 and oxygen against 90 seconds. Each bar is flagged low under
        // 30 % suit or under 20 s of oxygen.
        EvaMeter(mono, p + new Vector2(0, 10 * s), s, RaidText.T("eva.suit"), c.Own.SuitHp / 100f, $"{c.Own.SuitHp:0} %", c.Own.SuitHp < 30);
        EvaMeter(mono, p + new Vector2(0, 30 * s), s, RaidText.T("eva.oxygen"), c.Own.Oxygen / 90f, $"{c.Own.Oxygen:0} s", c.Own.Oxygen < 20);

        // The boarding target is the nearest non-NPC ship to the EVA position, measured from its
        // latest snapshot. It is null when no player ship is known.
        ClientShip? target = c.Ships.Values.Where(x => !x.Npc)
            .OrderBy(x => x.Latest.Pos.DistanceTo(c.EvaPos)).FirstOrDefault();
        string hint = target == null
            ? RaidText.T("eva.no_ship")
            : RaidText.T("eva.board", target.Name,
                target.Latest.Pos.DistanceTo(c.EvaPos), GameSettings.EventText("interact"));
        DrawString(mono, p + new Vector2(0, 68 * s), hint, Godot.HorizontalAlignment.Left, panel.Size.X - 28 * s, Fs(11), Ink);
        DrawString(mono, p + new Vector2(0, 88 * s), RaidText.T("eva.give_up"),
            Godot.HorizontalAlignment.Left, panel.Size.X - 28 * s, Fs(10), InkDim with { A = 0.8f });
        // The give-up hold is drawn as a strip along the panel's bottom edge, with its width
        // proportional to the progress.
        if (Session.GiveUpProgress > 0)
        {
            DrawRect(new Rect2(panel.Position + new Vector2(0, panel.Size.Y - 4 * s),
                               new Vector2(panel.Size.X * Session.GiveUpProgress, 4 * s)), Crit);
        }

        if (target is { } hull)
        {
            Godot.Camera3D? ecam = Session.Cam;
            // A point behind the camera still unprojects to a screen position, so it is skipped to
            // avoid drawing a mirrored marker.
            if (ecam == null || ecam.IsPositionBehind(hull.Latest.Pos))
            {
                return;
            }
            Vector2 p2 = ecam.UnprojectPosition(hull.Latest.Pos);
            DrawArc(p2, 18 * s, 0, Mathf.Tau, 24, UiTheme.Green, 1.5f, true);
            DrawString(mono, p2 + new Vector2(22 * s, 4 * s), RaidText.T("eva.board_marker"), Godot.HorizontalAlignment.Left, -1, Fs(11), UiTheme.Green);
        }
    }

    private void DrawStickAndConvergence(RaidClient c, Vector2 center, Godot.Camera3D cam)
    {
        // Here s is the HUD height, not the S scale: the stick radii are fractions of screen
        // height. For example, a VjMaxRadius of 0.2 at 1080 px gives a 216 px ring.
        float s = Size.Y;

        // Aim in Pilot is the stick-drive cross.
        if (Session.MouseIsStick)
        {
            if (GameSettings.MouseScheme != "direct")
            {
                // Park zone, deadzone ring, streak from the locked centre, and the cross
                // where that drive is pointing the nose — read-only current state.
                float range = GameSettings.VjMaxRadius * s;
                DrawArc(center, range, 0, Mathf.Tau, 72, new Godot.Color(UiTheme.Cyan, 0.10f), 1f, true);
                DrawArc(center, GameSettings.VjDeadzone * s, 0, Mathf.Tau, 32, new Godot.Color(UiTheme.Cyan, 0.16f), 1f, true);
                Vector2 end = center + Session.VjCursor * s;
                Godot.Color col = Session.FineAim ? UiTheme.Amber : UiTheme.Cyan;
                float mag = Session.Stick.Length();
                // The streak from the centre appears only while the stick is deflected. Its alpha
                // rises from 0.25 toward 0.6 as deflection grows.
                if (mag > 0.001f)
                {
                    DrawLine(center, end, new Godot.Color(col, 0.25f + 0.35f * mag), 1f, true);
                }
                DrawArc(end, 5, 0, Mathf.Tau, 16, new Godot.Color(col, 0.9f), 1.5f, true);
            }
            else
            {
                // No range in this scheme, so no ring to be inside or outside of — park the
                // dot where the stick is and let the centre mark show the deflection.
                Vector2 dot = center + Session.Stick * 160f;
                DrawCircle(dot, 4, UiTheme.Amber);
                DrawLine(center, dot, new Godot.Color(UiTheme.Amber, 0.4f), 1f);
            }
        }

        // The convergence diamond sits where the aim direction meets the convergence range from
        // the ship origin. It is hidden while gun control is active.
        if (!Session.GunControlActive && Session.ShipNodes.TryGetValue(c.MyShip, out ShipNode? me))
        {
            Vector3 o = me.Transform.Origin;
            Vector3 convergence = o + Session.AimDir() * Session.ConvergenceRange(o);
            if (!cam.IsPositionBehind(convergence))
            {
                Vector2 p = cam.UnprojectPosition(convergence);
                Godot.Color green = new Godot.Color(UiTheme.Green, 0.95f);
                // Five points with the first one repeated, so the polyline closes into a diamond.
                Vector2[] arc = [p + new Vector2(0, -6), p + new Vector2(6, 0), p + new Vector2(0, 6), p + new Vector2(-6, 0), p + new Vector2(0, -6)];
                DrawPolyline(arc, green, 1.5f, true);
                DrawCircle(p, 1.2f, green);
            }
        }

        if (Session.ShipNodes.TryGetValue(c.MyShip, out ShipNode? mine) && Session.Layout != null)
        {
            Vector3 o = mine.Transform.Origin;
            // The site Session picks as nearest is drawn brighter and tagged with the tractor key.
            // Every other site shows its distance instead.
            var picked = Session.NearestSalvageSite(o, 0f);
            foreach (SalvageSite sv in Session.Layout.SalvageSites)
            {
                // Sites more than 1500 m from the ship, or behind the camera, are not marked.
                if (sv.Pos.DistanceTo(o) > 1500 || cam.IsPositionBehind(sv.Pos))
                {
                    continue;
                }
                bool locked = picked?.Id == sv.Id;
                Vector2 p = cam.UnprojectPosition(sv.Pos);
                Godot.Color col = new Godot.Color(UiTheme.Amber, locked ? 0.95f : 0.45f);
                DrawArc(p, 6, 0, Mathf.Tau, 12, col, 1.2f, true);
                string tag = locked ? $"{RaidText.T("salvage.marker")} [{GameSettings.EventText("tractor")}]" : $"{RaidText.T("salvage.marker")} {sv.Pos.DistanceTo(o):0} m";
                DrawString(Widgets.Mono, p + new Vector2(10, 4), tag, Godot.HorizontalAlignment.Left, -1, Fs(10), col);
            }
        }
    }

    private void DrawCountermeasures(RaidClient c, Vector2 center)
    {
        // Nothing is drawn while a gun is valid or outside Pilot mode.
        if (c.Gun.Valid)
        {
            return;
        }
        if (Session.Mode != ViewMode.Pilot)
        {
            return;
        }
        Font mono = Widgets.Mono;
        float s = S;
        // The dispenser works the same against every missile; the hint names the key bound
        // to countermeasures.
        string intercept = GameSettings.EventText("countermeasures");

        // The flare readout is anchored to the bottom-right corner in scaled pixels, so it follows
        // the HUD size.
        Vector2 flareAt = new Vector2(Size.X - 190 * s, Size.Y - 120 * s);
        if (c.Own.HasDispenser)
        {
            // The cooldown is shown only above 0.05 s, so a nearly finished timer doesn't flicker
            // as "0.0s".
            string cooldown = c.Own.FlareCooldown > 0.05f ? $"  {c.Own.FlareCooldown:0.0}s" : string.Empty;
            DrawString(mono, flareAt, $"{RaidText.T("flares.count", c.Own.Flares, intercept)}{cooldown}",
                Godot.HorizontalAlignment.Left, -1, Fs(11), c.Own.Flares > 0 ? Ink : UiTheme.Red with { A = 0.85f });
        }
        else
        {
            DrawString(mono, flareAt, RaidText.T("flares.none"), Godot.HorizontalAlignment.Left, -1, Fs(10), InkDim with { A = 0.6f });
        }
        if (c.Own.IncomingMissiles > 0)
        {
            // Ticks divided by 250 toggles each quarter second, which gives a 2 Hz blink between
            // full and 0.55 alpha.
            bool blink = (Time.GetTicksMsec() / 250) % 2 == 0;
            // The text naming the flare key is used only when there is a dispenser with flares
            // left. Otherwise the warning is shown without that hint.
            string text = RaidText.T(c.Own.HasDispenser && c.Own.Flares > 0 ? "flares.incoming" : "flares.incoming_nohint",
                                     c.Own.IncomingMissiles, intercept);
            float w = mono.GetStringSize(text, Godot.HorizontalAlignment.Left, -1, Fs(18)).X;
            DrawString(mono, new Vector2(center.X - w / 2, center.Y + 130 * s), text, Godot.HorizontalAlignment.Left, -1, Fs(18),
                       UiTheme.Red with { A = blink ? 1f : 0.55f });
        }

        // Shown while a lock is held but not yet complete. A progress of 0.374 is shown as 37.
        if (c.Own.Lock != 0 && Session.LockProgress < 1f)
        {
            string text = RaidText.T("lock.progress", Mathf.RoundToInt(Session.LockProgress * 100));
            DrawString(mono, center + new Vector2(-30 * s, 48 * s), text,
                Godot.HorizontalAlignment.Left, -1, Fs(10), UiTheme.Amber);
        }
    }
}
