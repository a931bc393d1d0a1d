/*
 * Draws the raid's systems overlay as a Godot Control. A timer in _Process queues redraws, and
 * _Draw then rebuilds the whole picture from the session reached through View. Warnings come
 * first, stacked down the top centre: the shared static Warnings list, then the ones
 * SystemWarnings derives from OwnSystems. The shared list is emptied once drawn. The objective box
 * follows, then the drone panel, the mining readout and the rescue, jammer and drone markers, each
 * reading client systems state and projecting world positions through the session camera. Nothing
 * is drawn in the None or Dead view modes, and the own-ship parts wait until OwnSystems is valid.
 */
using System;

using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Client.UI;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Godot;

using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Client.Raid.Systems;

/// <summary>The systems layer's screen presence: whole-screen warnings, the objective's progress line,
/// the own drone panel down the left-centre, the mining readout, and markers on disabled friendly ships,
/// jammers and drones. Everything is redrawn at 15 Hz from <see cref="OwnSystems"/>.</summary>
public partial class SystemsHud : Control
{
    /// <summary>Warnings posted by other code for one frame. They are drawn above the HUD's own warnings
    /// and cleared after each draw.</summary>
    public static readonly List<(string Text, Color C)> Warnings = new();
    /// <summary>
    /// Muted colour for secondary text: panel statistics, key hints, progress counts and the
    /// docking-block reason.
    /// </summary>
    private static readonly Color Dim = new(0.6f, 0.68f, 0.78f, 0.85f);

    /// <summary>
    /// Must be supplied at construction; every draw reaches the session, camera, ship nodes and the
    /// type helpers through it.
    /// </summary>
    public required SystemsView View;
    /// <summary>
    /// Seconds accumulated since the last queued redraw.
    /// </summary>
    private double _acc;

    // Redraw at 15 Hz.
    public override void _Process(double delta)
    {
        _acc += delta;
        // The threshold is about 0.0667 s. Resetting to zero rather than subtracting drops any
        // overshoot, so the real rate sits a little under 15 Hz when frame times don't divide
        // evenly.
        if (_acc < 1.0 / 15) return;
        _acc = 0;
        QueueRedraw();
    }

    public override void _Draw()
    {
        RaidSession s = View.Session;
        ViewMode m = s.Mode;
        // Returning here also skips the clear further down, so anything posted to Warnings stays
        // queued until a mode that draws.
        if (m == ViewMode.None || m == ViewMode.Dead) return;
        Font f = UiTheme.Mono;
        SystemsClient sys = s.C.Sys;
        OwnSystems own = sys.Own;
        Vector2 size = Size;
        // Baseline of the first warning. Each box is 22 px tall and rows step by 28 px, leaving 6
        // px gaps.
        float y = 92;

        // Session truth the player ignores at their peril: fuel, hull, emergency, tow, jammer.
        foreach ((string text, Color colour) in Warnings.Concat(SystemWarnings(s, own)))
        {
            // The text is measured at font size 15 so the box can be centred with 12 px padding
            // each side. For example, 200 px of text on a 1280 px wide HUD gives a box at x = 528
            // that is 224 px wide.
            Vector2 ts = f.GetStringSize(text, HorizontalAlignment.Left, -1, 15);
            Rect2 box = new((size.X - ts.X) / 2 - 12, y - 15, ts.X + 24, 22);
            // Dark fill tinted from the warning colour, with red kept at a quarter and green and
            // blue cut further, so red warnings read warmest.
            DrawRect(box, new Color(colour.R * 0.25f, colour.G * 0.12f, colour.B * 0.10f, 0.65f));
            DrawRect(box, colour, false, 1.5f);
            DrawString(f, new Vector2(box.Position.X + 12, y + 1), text, HorizontalAlignment.Left, -1, 15, colour);
            y += 28;
        }
        // Clearing after the loop matters because Concat enumerates the list lazily; clearing it
        // mid-enumeration would throw.
        Warnings.Clear();

        DrawObjective(sys.Objective, f);

        // Own-ship panels.
        if (!own.Valid) return;
        // The panel appears for ships with bays, and also while drones are still out even with no
        // capacity. Its top sits at 42% of the HUD height.
        if (own.DroneCapacity > 0 || own.DronesOut > 0)
            DrawDronePanel(s, own, f, new Vector2(18, size.Y * 0.42f));
        DrawMining(s, own, f, size);
        DrawRescueMarkers(s, f);
        DrawJammerMarkers(s, f);
        DrawDroneMarkers(s, f);
    }

    /// <summary>Warnings derived from the ship's own systems: fuel, condition, emergency jump, towing,
    /// jamming, carrier docking and unattended drones.</summary>
    private IEnumerable<(string, Color)> SystemWarnings(RaidSession s, OwnSystems own)
    {
        if (!own.Valid) yield break;
        if (own.FuelCells < own.FuelRequired)
            yield return ($"NO JUMP FUEL — load fuel cells (need {own.FuelRequired}, have {own.FuelCells})", UiTheme.Red);
        // Condition 2 is treated as disabled here and in the rescue markers. The kit count is
        // pluralised for every value but 1, so 0 reads "0 kits".
        if (own.Condition == 2)
            yield return ($"SHIP DISABLED — [U] emergency repair ({own.EmergencyKits} kit{(own.EmergencyKits == 1 ? "" : "s")}) or get a tow", UiTheme.Red);
        if (own.EmergencyJump)
            yield return ($"EMERGENCY JUMP {own.EmergencyLeft:0} s — avoid damage", UiTheme.Amber);
        // Towing holds a ship id, with 0 meaning none, and falls back to "ship" when that id is
        // not in Ships. The force is shown divided by 1000, so 45000 reads "45 kN". Towing takes
        // precedence over being towed.
        if (own.Towing != 0)
            yield return ($"TOWING {(s.C.Ships.TryGetValue(own.Towing, out ClientShip ts) ? ts.Name : "ship")} — {own.TowForce / 1000f:0} kN   [H] release",
                UiTheme.Cyan);
        else if (own.Towed)
            yield return ("IN TOW", UiTheme.Cyan);
        // Contact range is a 7 km base scaled by SensorRangeMult, so a multiplier of 0.5 reads
        // "3.5 km". LockRange is converted from metres, and the pending-lock time is appended only
        // while above zero.
        if (own.JamPressure > 0)
            yield return ($"JAMMED {own.JamPressure:P0} — contacts {7f * own.SensorRangeMult:0.0} km, lock {own.LockRange / 1000f:0.0} km, lock time ×{own.LockTimeMult:0.0}" +
                (own.LockPendingLeft > 0 ? $", locking {own.LockPendingLeft:0.0} s" : ""), UiTheme.Red);
        if (own.JammerOn)
            yield return ("JAMMER ACTIVE   [O] off", UiTheme.Violet);
        OwnCarrier carrier = s.C.Sys.Carrier;
        // A non-zero CarriedBy means the ship is docked in, or being guided to, that carrier. Only
        // otherwise is a nearby carrier offered, and then just to the helm.
        if (carrier.CarriedBy != 0)
        {
            string carrierName = s.C.Ships.TryGetValue(carrier.CarriedBy, out ClientShip ship) ? ship.Name : "carrier";
            if (carrier.Docked)
                yield return ($"DOCKED in {carrierName}   [.] launch   [/] walk into the hangar", UiTheme.Cyan);
            else
                yield return ($"DOCKING GUIDANCE → {carrierName}   [.] abort", UiTheme.Cyan);
        }
        else if (carrier.NearCarrier != 0 && s.Station == CrewStation.Helm)
        {
            string carrierName = s.C.Ships.TryGetValue(carrier.NearCarrier, out ClientShip shipName)
                ? shipName.Name : "carrier";
            // An empty DockBlock means docking is open and shows a green prompt. Otherwise the
            // block reason is shown dimmed, with underscores turned into spaces.
            yield return carrier.DockBlock.Length == 0
                ? ($"[.] dock in {carrierName}", UiTheme.Green)
                : ($"{carrierName}: {carrier.DockBlock.Replace('_', ' ')}", Dim);
        }
        // Drones out with nobody at the drone station get an amber notice.
        if (own.DronesOut > 0 && own.Operators == 0)
            yield return ("DRONES AUTONOMOUS — no operator at the drone station", UiTheme.Amber);
    }

    /// <summary>A marker on every friendly disabled or abandoned ship other than our own, with its
    /// state, whether it is in tow, and its distance.</summary>
    private void DrawRescueMarkers(RaidSession s, Font f)
    {
        // Our own ship is needed as the distance origin; without it no rescue markers are drawn.
        if (!s.C.Ships.TryGetValue(s.C.MyShip, out ClientShip me)) return;
        foreach (ClientShipCondition cond in s.C.Sys.ShipConditions.Values)
        {
            // Skips our own ship, hostile ships and any condition other than 2 (disabled) or 3
            // (abandoned).
            if (cond.Ship == me.Id || !cond.Friendly || cond.Condition is not (2 or 3)) continue;
            // Ships without a scene node are skipped. So are those behind the camera, where
            // UnprojectPosition would place the marker at a misleading screen point.
            if (!s.ShipNodes.TryGetValue(cond.Ship, out ShipNode node) ||
                s.Cam.IsPositionBehind(node.GlobalPosition)) continue;
            Vector2 p = s.Cam.UnprojectPosition(node.GlobalPosition);
            float d = node.GlobalPosition.DistanceTo(me.Latest.Pos);
            Color c = cond.Condition == 2 ? UiTheme.Amber : UiTheme.Cyan;
            // A diamond 9 px from centre to each tip, closed by repeating the first point.
            DrawPolyline(
            [
                p + new Vector2(0, -9), p + new Vector2(9, 0), p + new Vector2(0, 9), p + new Vector2(-9, 0),
                p + new Vector2(0, -9),
            ], c, 1.5f);
            // Reads, for example, "DISABLED · IN TOW · 840 m", taking the distance from the node
            // to our latest known position.
            string label = $"{(cond.Condition == 2 ? "DISABLED" : "ABANDONED")}{(cond.Towed ? " · IN TOW" : "")} · {d:0} m";
            DrawString(f, p + new Vector2(13, 4), label, HorizontalAlignment.Left, -1, 12, c);
        }
    }

    /// <summary>The active objective with its progress bar. A full count that still needs extraction
    /// says so instead of showing the numbers.</summary>
    private void DrawObjective(ClientObjective o, Font f)
    {
        if (!o.Valid) return;
        float w = 300;
        // A 300 px panel, 18 px from the right edge and 64 px from the top.
        var pos = new Vector2(Size.X - w - 18, 64);
        Color col = o.Complete ? UiTheme.Green : UiTheme.Cyan;
        DrawRect(new Rect2(pos, new Vector2(w, 54)), new Color(0.03f, 0.07f, 0.12f, 0.5f));
        DrawRect(new Rect2(pos.X, pos.Y, 2, 54), col);
        DrawString(f, pos + new Vector2(10, 15), o.Mode.ToUpperInvariant(),
            HorizontalAlignment.Left, -1, 12, col);
        // The target faction is appended in parentheses only when non-empty.
        string label = o.TargetFaction.Length > 0 ? o.Description + $" ({o.TargetFaction})" : o.Description;
        DrawString(f, pos + new Vector2(10, 31), label, HorizontalAlignment.Left, (int)w - 20, 12, UiTheme.Text);
        DrawRect(new Rect2(pos.X + 10, pos.Y + 40, w - 120, 4), new Color(1, 1, 1, 0.12f));
        // The bar track is 180 px (300 − 120). The fraction is clamped so overshoot cannot spill
        // past it; 0.5 fills 90 px.
        DrawRect(new Rect2(pos.X + 10, pos.Y + 40, (w - 120) * Mathf.Clamp(o.Fraction, 0, 1), 4), col);
        // Precedence is complete, then a full bar still awaiting extraction, then the plain
        // current/target count.
        string count = o.Complete ? "COMPLETE"
            : o.Fraction >= 1 && o.NeedsExtraction ? "extract to complete"
            : $"{o.Current}/{o.Target}";
        DrawString(f, pos + new Vector2(w - 102, 46), count, HorizontalAlignment.Left, -1, 12, o.Complete ? UiTheme.Green : Dim);
    }

    /// <summary>A marker in its type colour on every drone within 2.5 km of the camera; our own drones
    /// below half hull also show their hull.</summary>
    private void DrawDroneMarkers(RaidSession s, Font f)
    {
        foreach (ClientDrone dr in s.C.Sys.Drones.Values)
        {
            // The 2.5 km cut-off is measured from the camera, not from our ship.
            if (s.Cam.IsPositionBehind(dr.Pos) || dr.Pos.DistanceTo(s.Cam.GlobalPosition) > 2500) continue;
            Vector2 p = s.Cam.UnprojectPosition(dr.Pos);
            Color col = SystemsView.TypeColor(dr.Type);
            DrawPolyline([p + new Vector2(0, -6), p + new Vector2(5, 4), p + new Vector2(-5, 4), p + new Vector2(0, -6)], col, 1.3f);
            // Only our own drones below half hull show a percentage.
            if (dr.Mothership == s.C.MyShip && dr.Hp < 0.5f)
                DrawString(f, p + new Vector2(7, 4), $"{dr.Hp:P0}", HorizontalAlignment.Left, -1, 12, UiTheme.Red);
        }
    }

    /// <summary>
    /// A pulsing violet ring and label on each jamming ship other than our own.
    /// </summary>
    private void DrawJammerMarkers(RaidSession s, Font f)
    {
        foreach (int id in s.C.Sys.Jammers)
        {
            if (id == s.C.MyShip || !s.ShipNodes.TryGetValue(id, out ShipNode node) ||
                s.Cam.IsPositionBehind(node.GlobalPosition)) continue;
            Vector2 pos = s.Cam.UnprojectPosition(node.GlobalPosition);
            // The radius swings between 8 and 20 px over roughly 1.05 s. Because redraws come at
            // 15 Hz, the pulse moves in visible steps.
            float pulse = 14 + 6 * Mathf.Sin(Time.GetTicksMsec() * 0.006f);
            DrawArc(pos, pulse, 0, Mathf.Tau, 24, UiTheme.Violet, 1.2f);
            DrawString(f, pos + new Vector2(-24, -pulse - 4), "JAMMER", HorizontalAlignment.Left, -1, 12, UiTheme.Violet);
        }
    }

    /// <summary>Own drones: state, hull and endurance left, plus the loaded types and, at the drone
    /// station, the order keys.</summary>
    private void DrawDronePanel(RaidSession s, OwnSystems own, Font f, Vector2 at)
    {
        // Sorting by id keeps each drone on the same row between redraws.
        List<ClientDrone> drones = [.. s.C.Sys.Drones.Values.Where(d => d.Mothership == s.C.MyShip).OrderBy(d => d.Id)];
        bool staffed = s.Station == CrewStation.Drones;
        const float Row = 17;
        // Height is a 48 px header, plus 17 px per drone, plus 106 px for the launch-block line
        // and seven order keys when staffed (16 px for the single hint otherwise). For example,
        // three drones while staffed give 48 + 51 + 106 = 205 px.
        float h = 48 + drones.Count * Row + (staffed ? 106 : 16);
        DrawRect(new Rect2(at, new Vector2(260, h)), new Color(0.03f, 0.07f, 0.12f, staffed ? 0.72f : 0.45f));
        DrawRect(new Rect2(at, new Vector2(260, h)), new Color(UiTheme.Cyan, 0.5f), false, 1);
        var t = at + new Vector2(8, 17);
        DrawString(f, t, "DRONES", HorizontalAlignment.Left, -1, 14, UiTheme.Cyan);
        DrawString(f, t + new Vector2(72, 0), $"out {own.DronesOut}  bay {own.DronesInBays}/{own.DroneCapacity}  ops {own.Operators}",
            HorizontalAlignment.Left, -1, 12, Dim);
        t.Y += 18;
        // A null or empty load shows the placeholder, and the " Drone" suffix is stripped to save
        // width.
        string loaded = own.Loaded != null && own.Loaded.Length > 0
            ? string.Join("  ", own.Loaded.Select(x => $"{SystemsView.TypeName(x.Type).Replace(" Drone", "")} ×{x.Count}"))
            : "no drones loaded";
        DrawString(f, t, loaded, HorizontalAlignment.Left, 260 - 16, 12, Dim);
        t.Y += 6;
        foreach (ClientDrone dr in drones)
        {
            t.Y += Row;
            Color col = SystemsView.TypeColor(dr.Type);
            DrawRect(new Rect2(at.X + 8, t.Y - 9, 6, 6), col);
            // Autonomous and returning drones show their mode; any other mode shows the name of
            // the commanded behaviour.
            string state = ((DroneMode)dr.Mode) switch
            {
                DroneMode.Autonomous => "AUTO",
                DroneMode.Returning => "RTB",
                _ => ((DroneCommandKind)dr.Behaviour).ToString().ToUpperInvariant(),
            };
            // Left-padding to 8 and 7 characters lines up the columns in the monospace font.
            DrawString(f, new Vector2(at.X + 20, t.Y), $"{SystemsView.TypeName(dr.Type).Replace(" Drone", ""),-8} {state,-7}",
                HorizontalAlignment.Left, -1, 12, UiTheme.Text);
            float barX = at.X + 150, barW = 60;
            DrawRect(new Rect2(barX, t.Y - 9, barW, 5), new Color(1, 1, 1, 0.12f));
            // The bar scales directly with Hp and turns red below 0.35.
            DrawRect(new Rect2(barX, t.Y - 9, barW * dr.Hp, 5), dr.Hp < 0.35f ? UiTheme.Red : UiTheme.Green);
            // Endurance is converted from seconds to minutes, so 90 reads "1.5m". It turns amber
            // under 30 s.
            DrawString(f, new Vector2(barX + barW + 6, t.Y), $"{dr.Endurance / 60f:0.0}m",
                HorizontalAlignment.Left, -1, 12, dr.Endurance < 30 ? UiTheme.Amber : Dim);
        }
        t.Y += 16;
        if (!staffed)
        {
            DrawString(f, t, "control: drone station", HorizontalAlignment.Left, -1, 12, Dim);
            return;
        }
        // The launch block is shown only while no drones are out. The key list starts 14 px below
        // it.
        if (own.LaunchBlock.Length > 0 && own.DronesOut == 0)
            DrawString(f, t, "launch blocked: " + own.LaunchBlock.Replace('_', ' '), HorizontalAlignment.Left, 260 - 16, 12, UiTheme.Amber);
        foreach (string line in new[]
        {
            "[N] launch all", "[1] attack lock", "[2] defend ship", "[3] salvage wreck",
            "[4] repair ship", "[5] scout ahead", "[6] recall",
        })
        {
            t.Y += 14;
            DrawString(f, t, line, HorizontalAlignment.Left, -1, 12, Dim);
        }
    }

    private void DrawMining(RaidSession s, OwnSystems own, Font f, Vector2 size)
    {
        // Anchor 130 px above the HUD centre, shared by the readout and the prompt.
        var c = new Vector2(size.X / 2, size.Y / 2 - 130);
        if (own.MineRock != 0)
        {
            // Only the status "mining" counts as extracting. Any other status string is shown as
            // it stands, in red.
            bool running = own.MineStatus == "mining";
            string line = $"MINING  {own.RockName}  {own.RockLeft:P0} left  —  {(running ? "extracting" : own.MineStatus)}   [K] stop";
            Vector2 w = f.GetStringSize(line, HorizontalAlignment.Left, -1, 13);
            DrawString(f, c - new Vector2(w.X / 2, 0), line, HorizontalAlignment.Left, -1, 13,
                running ? UiTheme.Amber : UiTheme.Red);
            DrawRect(new Rect2(c.X - 80, c.Y + 6, 160, 4), new Color(1, 1, 1, 0.15f));
            // RockLeft sets both the percentage and the fill of the 160 px bar.
            DrawRect(new Rect2(c.X - 80, c.Y + 6, 160 * own.RockLeft, 4), UiTheme.Amber);
        }
        else if (s.Station == CrewStation.Helm && View.HasModuleTag("mining") && View.RockAhead() != 0)
        {
            // Offered only at the helm, with a module tagged "mining" and a rock reported ahead.
            string prompt = "[K] mine rock ahead";
            Vector2 pw = f.GetStringSize(prompt, HorizontalAlignment.Left, -1, 12);
            DrawString(f, c - new Vector2(pw.X / 2, 0), prompt, HorizontalAlignment.Left, -1, 12, Dim);
        }
    }
}
