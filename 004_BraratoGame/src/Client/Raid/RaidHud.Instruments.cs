using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    /// <summary>Speed readout — the telemetry stack of combat_1.
    /// The CONTROLLED value only: `/s` offset under big digits, assist
    /// state as one short knockout line, boost in amber. No bars.</summary>
    void DrawSpeed(RaidClient c, ClientShip own, Font mono)
    {
        float s = S;
        // Speed of the CRAFT you fly — a skiff in flight.
        float spd = Session.Mode == ViewMode.Pilot
            ? ShipGeometry.V(c.Predicted.LinearVelocity).Length()
            : own.Latest.Vel.Length();
        var br = new Vector2(Size.X - 36 * s, Size.Y - 58 * s);
        // Assist is a bit set: value 1 is coupling, value 2 is rotation assist.
        bool cpl = ((int)c.Assist & 1) != 0;
        // CPL resists speed *changes*, not speed; the lever is preset
        // to the ship's own operating cap, so cap on lever = 'cruise'.
        float cap = GameFlight.Tuning.MaxOperatingSpeed;
        float target = Session.Lever * cap;
        // Cruise needs coupling, a lever target above 1 m/s (so a lever at zero never counts), and
        // speed within 2 m/s below it. With a lever of 0.5 and a cap of 300, the target is 150 and
        // cruise shows from 148 m/s.
        bool cruise = cpl && target > 1f && spd >= target - 2f;

        // The "/ cap" suffix appears only when coupled outside ship mode; otherwise just the speed
        // is shown.
        string num = cpl && !Session.ShipModeActive ? $"{spd:0} / {cap:0}" : $"{spd:0}";
        float nw = mono.GetStringSize(num, fontSize: Fs(30)).X;
        DrawString(mono, br - new Vector2(nw + 34 * s, 0), num, fontSize: Fs(30),
            modulate: new Color(Ink, 0.9f));
        DrawString(mono, br - new Vector2(30 * s, 0), "m/s", fontSize: Fs(12),
            modulate: new Color(InkDim, 0.6f));

        // Controls in words: coupling, rotation assist, lever target,
        // cruise and boost.
        string line = $"{(cpl ? "CPL" : "DCPL")} · {((((int)c.Assist & 2) != 0) ? "RA" : "RA OFF")}"
            + (cpl ? $" · ▸{Session.Lever * GameFlight.Tuning.MaxOperatingSpeed:0}" : "")
            + (cruise ? " · CRUISE" : "")
            + (Session.Boosting ? " · BOOST" : "");
        // Ship mode replaces the whole assist line. The throttle sign picks AHEAD or ASTERN and
        // its magnitude is the percent, so -0.4 reads "ASTERN 40%".
        if (Session.ShipModeActive)
        {
            line = $"SHIP · {(Session.Throttle >= 0f ? "AHEAD" : "ASTERN")} {Mathf.Abs(Session.Throttle) * 100f:0}%" + (Session.Boosting ? " · BOOST" : "");
        }
        float lw = mono.GetStringSize(line, fontSize: Fs(10)).X;
        // Amber text marks decoupled flight; coupled flight stays dim.
        DrawString(mono, br + new Vector2(-lw, 20 * s), line, fontSize: Fs(10),
            modulate: new Color(cpl ? InkDim : UiTheme.Amber, 0.75f));
    }

    // ── 3D radar ─────────────────────────────────────────────────────
    // The fixed 4 km sensor volume: nested wireframe ellipses around
    // the ship, with ships, containers and gates marked on it.
    void DrawRadar3D(RaidClient c, ClientShip own, Font mono)
    {
        const float range = 4000f;
        float s = S;
        Rect2 panel = RadarRect();
        var cc = panel.GetCenter() + new Vector2(0, 20 * s);
        float rx = 150 * s, ry = 52 * s; // squashed orthographic 4 km volume

        // Nested reference ellipses read as a spatial cage, not a chart.
        for (int i = 1; i <= 3; i++)
        {
            // Rings sit at one third, two thirds and the full 4 km; only the outer ring is drawn
            // brighter.
            DrawEllipse(cc, rx * i / 3f, ry * i / 3f, new Color(InkDim, i == 3 ? 0.35f : 0.18f));
        }
        DrawLine(cc - new Vector2(rx, 0), cc + new Vector2(rx, 0), new Color(InkDim, 0.12f), 1f);
        DrawLine(cc - new Vector2(0, ry), cc + new Vector2(0, ry), new Color(InkDim, 0.12f), 1f);

        DrawColoredPolygon([cc + new Vector2(0, -5 * s), cc + new Vector2(4 * s, 4 * s), cc + new Vector2(-4 * s, 4 * s)], Ink);
        DrawString(mono, cc + new Vector2(rx - 30 * s, -ry - 4 * s), "4 km",
            fontSize: Fs(9), modulate: InkDim);

        // Orthographic 3D read: world position relative to the ship,
        // rolled into the ship frame.
        var inv = new Basis(own.Latest.Rot).Inverse();
        // The own ship is left out because the centre triangle stands for it.
        foreach (var other in c.Ships.Values.Where(o => o != own))
        {
            // The locked target is drawn amber and flagged, whatever its faction.
            Face(other.Latest.Pos, other.Id == c.Own.Lock ? UiTheme.Amber : FactionColor(other),
                other.Id == c.Own.Lock);
        }
        foreach (var ct in c.Containers.Values)
        {
            Face(ct.Pos, UiTheme.Violet, false);
        }
        // Gates are navigation contacts, not Combine constructions.
        RaidWorldView? w = Session.World;
        // Gates are drawn only once a world view exists.
        if (w is not null)
        {
            foreach (Gate g in w.Layout.Gates)
            {
                Face(g.Pos, UiTheme.Cyan, true);
            }
        }

        // A contact inside the volume: its foot on the ship's plane, a stalk up or down to its
        // height, a dot at its tip and a ring when flagged.
        void Face(Vector3 world, Color col, bool flag)
        {
            var rel = inv * (world - own.Latest.Pos);
            if (rel.Length() > range) return;
            var foot = cc + new Vector2(rel.X / range * rx, rel.Z / range * ry);
            var tip = foot - new Vector2(0, rel.Y / range * ry);
            DrawLine(foot, tip, new Color(col, 0.45f), 1f);
            DrawCircle(tip, 2.5f * s, col);
            if (flag) DrawArc(tip, 5f * s, 0, Mathf.Tau, 12, col, 1f);
        }
    }

    /// <summary>A closed ellipse as a polyline.</summary>
    void DrawEllipse(Vector2 c, float rx, float ry, Color col)
    {
        // 49 points for 48 segments: at i = 48 the angle is Tau, so the last point lands back on
        // the first and the outline has no gap.
        var pts = new Vector2[49];
        for (int i = 0; i <= 48; i++)
        {
            float a = Mathf.Tau * i / 48f;
            pts[i] = c + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
        }
        DrawPolyline(pts, col, 1f, true);
    }

    /// <summary>The ship's guns, one card per kind, as the hull's
    /// modules name them.</summary>
    List<(string Name, FireGroup Group, string? Ammo, int Count)> WeaponCards()
    {
        var cards = new List<(string, FireGroup, string?, int)>();
        if (!Session.C.Ships.TryGetValue(Session.C.MyShip, out ClientShip? me))
        {
            return cards;
        }
        // Modules with no definition or no weapon id are dropped, as are weapon ids missing from
        // content. Identical weapons collapse into one card whose count is the group size.
        foreach (var g in me.Bp.Modules
            .Select(m => GameData.Modules.TryGet(m.ModuleId, out ModuleDefinition? d) ? d.WeaponId : null)
            .Where(id => id is not null && GameData.Content.Weapons.ContainsKey(id))
            .GroupBy(id => id!))
        {
            WeaponDefinition d = GameData.Content.Weapons[g.Key];
            cards.Add((d.Name, d.FireGroup, d.AmmoItemId, g.Count()));
        }
        // Cards are ordered by fire group; within a group they keep the order of the modules.
        return [.. cards.OrderBy(x => x.Item2)];
    }

    void DrawWeaponCards(RaidClient c, Font mono)
    {
        var cards = WeaponCards();
        if (cards.Count == 0) { return; }
        float s = S;
        // Cards step down 68*s and are 60*s tall, leaving an 8*s gap; the column is sized from the
        // card count.
        Rect2 panel = WeaponColumn(cards.Count);
        bool p = Input.IsActionPressed("fire_primary"),
             sec = Input.IsActionPressed("fire_secondary");
        for (int i = 0; i < cards.Count; i++)
        {
            var (name, group, ammo, n) = cards[i];
            var r = new Rect2(panel.Position + new Vector2(0, i * 68 * s), new Vector2(panel.Size.X, 60 * s));
            // A primary card is always active, while a secondary card is active only while its key
            // is held.
            bool active = group == FireGroup.Primary || (group == FireGroup.Secondary && sec);
            bool fires = group == FireGroup.Primary && p ||
                group == FireGroup.Secondary && sec;
            DrawRect(r, new Color(0.02f, 0.05f, 0.09f, active ? 0.32f : 0.18f));
            // Fire-group accent, and amber (not red) while firing.
            var acc = fires ? UiTheme.Amber
                : active ? UiTheme.Cyan
                : InkDim;
            DrawLine(r.Position, r.Position + new Vector2(0, r.Size.Y), new Color(acc, active ? 0.9f : 0.4f), 2f * s);
            // Telemetry stack: name, ammo, energy. Contents are ink;
            // state lives in the thin accent line.
            string title = name.Split(' ')[0].ToUpperInvariant()
                + (n > 1 ? $" ×{n}" : "");
            DrawString(mono, r.Position + new Vector2(8 * s, 14 * s), title,
                fontSize: Fs(9), width: r.Size.X - 10 * s,
                modulate: active ? Ink : InkDim);
            // An energy weapon gets rounds of -1 and is never drawn as a number. A missing ammo
            // key reads as 0, which marks the card dry.
            int rounds = ammo is null ? -1 : c.Ammo.GetValueOrDefault(ammo),
                carried = ammo is null ? 0 : c.Cargo.GetValueOrDefault(ammo);
            bool dry = ammo is not null && rounds <= 0;
            DrawString(mono, r.Position + new Vector2(8 * s, 38 * s),
                ammo is null ? "∞" : $"{rounds}", fontSize: Fs(17),
                modulate: dry ? Crit : Ink);
            DrawString(mono, r.Position + new Vector2(8 * s, 53 * s),
                ammo is null ? "energy" : $"+{carried}", fontSize: Fs(9),
                modulate: InkDim);
            // Armour penetration, for guns that have any.
            WeaponDefinition? cIntel = GameData.Content.Weapons.Values
                .FirstOrDefault(x => x.Name == name);
            if (cIntel is not null && cIntel.Penetration > 0f)
            {
                string pen = $"PEN {cIntel.Penetration:0}";
                float pw = mono.GetStringSize(pen, fontSize: Fs(9)).X;
                DrawString(mono, r.Position + new Vector2(r.Size.X - pw - 4 * s, 53 * s), pen, fontSize: Fs(9), modulate: InkDim);
            }
        }
    }

    /// <summary>The objective bar — what to do; spacious,
    /// never technical or generic.</summary>
    void DrawObjective(RaidClient c, Font mono)
    {
        float s = S;
        var me = Session.EyeWorld();
        // The Raid's actual objective: get out with what you looted.
        string goal = "Loot the field and extract";
        RaidWorldView? w = Session.World;
        if (w is not null && w.Layout.Gates.Count > 0)
        {
            // The Count > 0 check keeps MinBy off an empty gate list. Distance is shown in km to
            // one decimal, so 2350 m reads "2.4 km".
            Gate near = w.Layout.Gates.MinBy(g => g.Pos.DistanceTo(me));
            goal += $"  ·  nearest gate {near.Name} {near.Pos.DistanceTo(me) / 1000f:0.0} km";
        }
        DrawRect(new Rect2(24 * s, 26 * s, 3 * s, 26 * s), new Color(UiTheme.Amber, 0.8f));
        DrawString(mono, new Vector2(34 * s, 36 * s), "OBJECTIVE", fontSize: Fs(9),
            modulate: new Color(InkDim, 0.6f));
        DrawString(mono, new Vector2(34 * s, 52 * s), goal, fontSize: Fs(12), modulate: Ink);
        // Threat level in words.
        float t = c.Difficulty;
        (string tt, Color tc) = t < 0.3f ? ("threat.low", UiTheme.Green)
            : t < 0.55f ? ("threat.moderate", UiTheme.Amber)
            : t < 0.8f ? ("threat.high", UiTheme.Red)
            : ("threat.extreme", UiTheme.Red);
        // Difficulty bands are below 0.3 low, below 0.55 moderate, below 0.8 high, and extreme
        // above that. High and extreme share red and differ only in the word.
        DrawString(mono, new Vector2(34 * s, 68 * s),
            RaidText.T("threat.label", RaidText.T(tt)),
            fontSize: Fs(10), modulate: new Color(tc, 0.85f));
    }

    /// <summary>Control hints, bottom strip only (outside the world,
    /// combat_1 `.hints`) — the shortest natural forms.</summary>
    void DrawHints(Font mono)
    {
        static string K(string h) => Brarato.Game.Client.GameSettings.EventText(h);
        float s = S;
        var bar = $"{K("sensor_ping")} Scan   {K("interact")} Pick up   {K("map")} Map";
        var dock = $"{K("loot")} Cargo   {K("boost")} Afterburner   {K("gun_zoom")} Zoom   {K("toggle_contacts")} Contacts";
        DrawString(mono, new Vector2(24 * s, Size.Y - 14 * s), bar, fontSize: Fs(10),
            modulate: new Color(InkDim, 0.45f));
        // The right-hand strip is measured first so it ends 24*s from the edge.
        float dw = mono.GetStringSize(dock, fontSize: Fs(10)).X;
        DrawString(mono, new Vector2(Size.X - dw - 24 * s, Size.Y - 14 * s), dock,
            fontSize: Fs(10), modulate: new Color(InkDim, 0.45f));
    }

    /// <summary>The bottom-centre consumables panel (combat_1
    /// `.consum-panel`): the repair kit, its charge
    /// count; dim with a floating word when there is none.</summary>
    void DrawConsumable(RaidClient c, Font mono)
    {
        float s = S;
        // A missing cargo entry counts as zero kits and shows the placeholder.
        int kits = c.Cargo.GetValueOrDefault("repair_kit");
        var r = new Rect2(Size.X / 2f - 70 * s, Size.Y - 52 * s, 140 * s, 30 * s);
        DrawRect(r, new Color(0.02f, 0.05f, 0.09f, 0.22f));
        DrawRect(r, new Color(InkDim, 0.25f), false, 1f);
        DrawString(mono, r.Position + new Vector2(10 * s, 19 * s),
            kits > 0 ? $"REPAIR KIT  ×{kits}" : "— no consumable —", fontSize: Fs(10),
            modulate: kits > 0 ? Ink : InkDim);
    }
}
