/*
 * Turns a RaidClient's state into the raid HUD. UpdateShip fills the gauges, rings, throttle,
 * warning banner and status strip from the own ship's module health and the readings on c.Own.
 * UpdateOverlays sets the debug and rejection text and fades the side panels while nothing is
 * going on. UpdateContacts builds the grouped contact list and the radar blips, while DrawToasts
 * and DrawTelemetry paint straight onto the control. The calm fade reads _banner.Active as
 * UpdateShip last set it.
 */
using System.Linq;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    /// <summary>
    /// When the own ship is not in c.Ships, as in EVA, only the info line changes and the gauges
    /// keep their previous values.
    /// </summary>
    private void UpdateShip(RaidClient c)
    {
        var mine = c.Ships.TryGetValue(c.MyShip, out var s);
        GetNode<Control>("Extraction").Visible = mine && s!.Extracting;
        if (!mine) { _shipInfo.Text = Session.Mode == ViewMode.Eva ? $"EVA  ·  {c.EvaVel.Length():0.0} m/s" : ""; return; }

        float hp = 0, hpMax = 0;
        // Hull fraction: every module with a known definition adds its MaxHp to the maximum, but a
        // destroyed one adds 0 health. With two 100 hp modules, one at 60 and one destroyed, the
        // fraction is 60/200 = 0.3, which falls below 0.35 and raises the hull banner.
        foreach (var (slot, (value, st)) in s!.Modules)
        {
            var m = s.Bp.Modules.FirstOrDefault(m => m.Slot == slot);
            // A slot with no blueprint entry or an unknown module id is left out of both sums.
            if (!GameData.Modules.TryGet(m?.ModuleId ?? "", out var def)) continue;
            hpMax += def.MaxHp;
            hp += st == ModuleStatus.Destroyed ? 0 : value;
        }

        _shipInfo.Text = $"{s.Name.ToUpperInvariant()}  ·  {ModeText(c.Assist)}";
        // Each ratio falls back to 0 when its capacity is zero, so the division never runs on a
        // zero divisor.
        _hull.Value = hpMax > 0 ? hp / hpMax : 0; _shield.Value = c.Own.ShieldCap > 0 ? c.Own.Shield / c.Own.ShieldCap : 0;
        _battery.Value = c.Own.BatteryCap > 0 ? c.Own.Battery / c.Own.BatteryCap : 0; _heat.Value = c.Own.HeatCap > 0 ? c.Own.Heat / c.Own.HeatCap : 0;
        _heat.Modulate = c.Own.Overheated ? new Color(1, 0.3f, 0.3f) : Colors.White;
        // In Pilot mode the locally predicted velocity is shown, and otherwise the latest snapshot
        // velocity.
        _speedRing.Set((Session.Mode == ViewMode.Pilot ? ShipGeometry.V(c.Predicted.LinearVelocity) : s.Latest.Vel).Length());
        _shieldRing.Set(c.Own.ShieldCap > 0 ? 100 * c.Own.Shield / c.Own.ShieldCap : 0);
        _heatRing.Set(c.Own.HeatCap > 0 ? 100 * c.Own.Heat / c.Own.HeatCap : 0);
        _powerRing.Set(100 * c.Own.PowerSat);
        _throttle.Label = ((c.Assist & FlightAssist.Coupled) != 0) ? "lever" : "thrust";
        // When coupled and piloting, the bar shows the lever, with negative values clamped to 0.
        // Otherwise it shows the snapshot throttle byte over 255, so 255 reads as 1.0.
        _throttle.Value = ((c.Assist & FlightAssist.Coupled) != 0 && Session.Mode == ViewMode.Pilot) ? Mathf.Max(0, Session.Lever) : s.Latest.Throttle / 255f;
        _throttle.QueueRedraw();
        var damaged = s.Modules.Values.Any(m => m.Item2 == ModuleStatus.Destroyed);
        _banner.Active = c.Own.Overheated || (hpMax > 0 && hp / hpMax < 0.35f) || c.Own.PowerSat < 0.5f;
        // The banner text follows a priority order: overheat first, then hull below 35 %, then
        // power deficit.
        _banner.Text = c.Own.Overheated ? "warning: reactor overheat" : (hpMax > 0 && hp / hpMax < 0.35f) ? "caution: hull integrity critical" : "caution: power deficit";
        // The strip is rebuilt on every call from (label, lit, alert) entries.
        _strip.Items.Clear();
        _strip.Items.Add(("NAV", (c.Assist & FlightAssist.Coupled) != 0, false));
        _strip.Items.Add(("SHLD", c.Own.Shield > 0, c.Own.ShieldCap > 0 && c.Own.Shield <= 0));
        _strip.Items.Add(("PWR", c.Own.PowerSat > 0.99f, c.Own.PowerSat < 0.5f));
        _strip.Items.Add(("DMG", false, damaged));
        // NET is lit below 150 ms round trip and alerts at 150 ms or more.
        _strip.Items.Add(("NET", c.Net.RttMs < 150, c.Net.RttMs >= 150));
        _strip.Items.Add(("JUMP", s.Extracting, false));
        _strip.QueueRedraw();
        var v = Session.Mode == ViewMode.Pilot ? ShipGeometry.V(c.Predicted.LinearVelocity) : s.Latest.Vel;
        // Each ammo entry shows only the first word of the item name, followed by its count.
        var ammo = c.Ammo.Count == 0 ? "no ammo" : string.Join(" ", c.Ammo.Select(a => $"{HangarData.ItemName(a.Key).Split(' ')[0]} {a.Value}"));
        _speed.Text = $"{v.Length():0} m/s   power {c.Own.PowerSat:P0}{(c.Own.Overheated ? "  OVERHEAT" : "")}\nCargo {c.CargoUsed:0}/{c.CargoCap:0} m³   {ammo}";
        if (s.Extracting)
        {
            // The remaining charge time is clamped at 0 so it never goes negative.
            _extract.Text = $"JUMP DRIVE CHARGING — {Mathf.Max(0f, s.ExtractTotal - s.ExtractT):0.0} s   (J to abort)";
            _extractBar.Value = s.ExtractTotal > 0 ? s.ExtractT / s.ExtractTotal : 0;
        }
    }

    private void UpdateOverlays(RaidClient c, float dt)
    {
        // Debug layer (F3): rejection, ping, state, and the counters a developer needs.
        _status.Visible = Session.DebugOverlay || c.RejectReason != null;
        _log.Visible = Session.DebugOverlay;
        if (Session.DebugOverlay)
        {
            _status.Text = c.RejectReason != null ? "Rejected: " + c.RejectReason : $"{c.Net.State}  ·  ping {c.Net.RttMs:0} ms";
            _log.Text = $"DEBUG (F3)  fps {Engine.GetFramesPerSecond():0}  in {c.Net.BytesIn / 1024f:0} KiB  out {c.Net.BytesOut / 1024f:0} KiB\n" +
                        $"snapshots {c.SnapshotsReceived}  corrections {c.CorrectionCount} (max {c.CorrectionMax:0.00} m)  mode {Session.Mode} {Session.Station}\n" +
                        string.Join("\n", Session.DebugLog.TakeLast(12));
        }
        else if (c.RejectReason != null) _status.Text = "Rejected: " + c.RejectReason;

        // The eye position is the reference for threat range.
        var me = Session.EyeWorld();
        // A threat is a non-debris NPC other than the own ship within 3000 units.
        bool threat = c.Ships.Values.Any(s => s.Npc && !s.Debris && s.Id != c.MyShip && s.Latest.Pos.DistanceTo(me) < 3000);
        bool busy = _banner.Active || _damage > 0 || _hitMarker > 0 || c.Own.Lock != 0;
        // _calm rises toward 1 at 0.5 per second when quiet and drops toward 0 at 4 per second
        // otherwise. A full fade therefore takes 2 s, and the recovery takes 0.25 s.
        _calm = Mathf.MoveToward(_calm, threat || busy ? 0 : 1, dt * (threat || busy ? 4 : 0.5f));
        // At full calm the system panel sits at 40 % alpha and the contacts panel at 30 %.
        _sysPanel.Modulate = new Color(1, 1, 1, Mathf.Lerp(1f, 0.4f, _calm));
        _contactsPanel.Modulate = new Color(1, 1, 1, Mathf.Lerp(1f, 0.3f, _calm));
    }

    private void DrawToasts(Font font)
    {
        var now = Time.GetTicksMsec() / 1000.0;
        float y = 150f;
        // Only toasts younger than 6 s are shown, at most the last four in list order, stacked 26
        // px apart from y = 150.
        foreach (var (text, t) in Session.Toasts.Where(toast => now - toast.Item2 < 6).TakeLast(4))
        {
            // Alpha stays at 1 until the toast is 5 s old and then fades linearly. At 5.5 s old it
            // is 0.5.
            var alpha = Mathf.Clamp((float)(6 - (now - t)), 0, 1);
            var w = font.GetStringSize(text, HorizontalAlignment.Left, -1, 14).X;
            var center = new Vector2((Size.X - w) / 2, y);
            DrawRect(new Rect2(center - new Vector2(10, 16), new Vector2(w + 20, 22)), new Color(0.02f, 0.05f, 0.09f, 0.55f * alpha));
            DrawString(font, center, text, HorizontalAlignment.Left, -1, 14, new Color(UiTheme.Text, alpha));
            y += 26;
        }
    }

    /// <summary>
    /// For example, Coupled without Augmented gives "COUPLED · RA OFF".
    /// </summary>
    public static string ModeText(FlightAssist a) => ((a & FlightAssist.Coupled) != 0 ? "COUPLED" : "DECOUPLED") + ((a & FlightAssist.Augmented) != 0 ? " · RA" : " · RA OFF");

    /// <summary>
    /// The height fits a header plus the rows: for 8 rows it is 9 × 14 + 10 = 136 px. The box's
    /// right edge sits 0.30 × height left of center.
    /// </summary>
    private Rect2 TelemetryRect(Vector2 center, int rows = 8)
        => new(center + new Vector2(-0.30f * Size.Y - 196, 0.03f * Size.Y), new Vector2(196, (rows + 1) * 14f + 10));
    private void DrawTelemetry(RaidClient c, Vector2 center)
    {
        var t = c.Telemetry;
        var font = Widgets.Mono; bool coupled = (t.Assist & FlightAssist.Coupled) != 0;
        // ACC divides acceleration by 9.81 to show g. STOP reads "no retro" when the stopping
        // distance is not finite. TGT is the lever times the maximum operating speed and appears
        // only when coupled.
        var rows = new[] { ("SPD", $"{t.Speed:0} m/s"), ("FWD", $"{t.ForwardSpeed:0} m/s"), ("LAT", $"{t.LateralSpeed:0} m/s"), ("VRT", $"{t.VerticalSpeed:0} m/s"),
            ("ACC", $"{t.LinearAccelerationWorld.Length() / 9.81f:0.0} g"), ("THR", $"{t.ThrustOutputFraction * 100:0} %"), ("STOP", float.IsFinite(t.StoppingDistance) ? $"{t.StoppingDistance:0} m / {t.StoppingTime:0.0} s" : "no retro"), ("TGT", coupled ? $"{Session.Lever * GameFlight.Tuning.MaxOperatingSpeed:0} m/s" : "-") };
        var r = FlightDataRect();
        DrawRect(r, new Color(0.02f, 0.05f, 0.09f, 0.28f)); DrawRect(r, new Color(UiTheme.Cyan, 0.25f), false, 1f);
        var o = r.Position + new Vector2(8, 14);
        DrawString(font, o, ModeText(t.Assist) + (t.Boosting ? " · BOOST" : ""), HorizontalAlignment.Left, 180, 12, new Color(coupled ? UiTheme.Cyan : UiTheme.Amber, 0.9f));
        // Row i is drawn (i + 1) × 14 px below the header, with the label at the left and the
        // value right-aligned in a 140 px box starting 40 px in.
        for (int i = 0; i < rows.Length; i++)
        {
            var p = o + new Vector2(0, (i + 1) * 14);
            DrawString(font, p, rows[i].Item1, HorizontalAlignment.Left, -1, 12, new Color(UiTheme.TextDim, 0.8f));
            DrawString(font, p + new Vector2(40, 0), rows[i].Item2, HorizontalAlignment.Right, 140, 12, new Color(UiTheme.Text, 0.9f));
        }
    }

    /// <summary>
    /// Debris counts as neutral even when it belongs to an NPC.
    /// </summary>
    private static Color FactionColor(ClientShip s) => s.Debris ? Neutral : s.Npc ? Hostile : Friendly;

    private void UpdateContacts(RaidClient c)
    {
        var me = Session.EyeWorld();
        var lines = new System.Collections.Generic.List<string> { "CONTACTS" };
        var all = new System.Collections.Generic.List<(ClientShip s, float d, int n)>();
        // Ships are visited nearest first, so each group keeps its nearest member's distance and
        // lock marker.
        foreach (var s in c.Ships.Values.Where(s => s.Id != c.MyShip).OrderBy(s => s.Latest.Pos.DistanceTo(me)))
        {
            // Contacts are grouped by name and debris flag, so a wreck and a live ship with the
            // same name stay on separate lines. Three NPCs sharing a name make one line marked ×3,
            // showing the nearest one's distance.
            int i = all.FindIndex(a => a.s.Name == s.Name && s.Debris == a.s.Debris);
            if (i >= 0) all[i] = (all[i].s, all[i].d, all[i].n + 1); else all.Add((s, s.Latest.Pos.DistanceTo(me), 1));
        }
        // Only the five nearest groups are listed, and the rest are summed on the next line.
        foreach (var (s, d, n) in all.Take(5))
            lines.Add($"{(s.Id == c.Own.Lock ? "▶" : " ")} {(s.Debris ? "wreck" : s.Npc ? "HOSTILE" : "pilot")} {s.Name}{(n > 1 ? $" ×{n}" : "")}  {d / 1000:0.0} km");
        if (all.Count > 5) lines.Add($"  +{all.Count - 5} more");
        // The nearest gate is appended only when the world layout has at least one gate.
        if (Session.World is { Layout.Gates.Count: > 0 } w)
        {
            var g = w.Layout.Gates.MinBy(x => x.Pos.DistanceTo(me));
            lines.Add($"GATE  {g.Name}  {g.Pos.DistanceTo(me) / 1000:0.0} km");
        }
        _contacts.Text = string.Join("\n", lines);

        _radar.Blips.Clear();
        // With no own ship, the radar stays empty because the blips were cleared above.
        if (c.Ships.TryGetValue(c.MyShip, out var self))
        {
            // The inverse rotation turns world offsets into ship-local ones. Local X maps to right
            // and −Z to up, so a contact straight ahead along −Z plots above center.
            var inv = new Godot.Basis(self.Latest.Rot).Inverse();
            foreach (var s in c.Ships.Values.Where(s => s.Id != c.MyShip))
            {
                var rel = inv * (s.Latest.Pos - self.Latest.Pos);
                _radar.Blips.Add((new Vector2(rel.X, -rel.Z), s.Id == c.Own.Lock ? UiTheme.Amber : FactionColor(s), s.Id == c.Own.Lock));
            }
            // Containers are drawn in violet and are never marked as locked.
            foreach (var cn in c.Containers.Values)
            {
                var rel = inv * (cn.Pos - self.Latest.Pos);
                _radar.Blips.Add((new Vector2(rel.X, -rel.Z), UiTheme.Violet, false));
            }
        }
    }
}
