/*
 * Draws the gunnery overlay each frame by projecting world positions through the camera and
 * stroking glyphs on this Control. The world positions are the steer direction, aim point, lead
 * ghost, locked target, incoming missiles and damage-number points. DrawGunnery moves `center` to
 * the projected aim point, so aim-bound glyphs follow it, while the incoming warning and zoom
 * ticks stay on the original screen centre. It also ages state shared with the rest of the partial
 * class (`_gunHitMarker`, `_gunCritMarker`, `_dmgNumbers`, `_ribbons`) by `dt`. It must therefore
 * run once per frame with that frame's delta for the fade timings to hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Game.Client.UI;
using GC = Brarato.Game.Client.UI.UiTheme;

namespace Brarato.Game.Client.Raid;

/// <summary>Gunnery layer of the raid HUD: every glyph is `_Draw()` strokes on this one Control,
/// placed per frame from the viewport camera's projections.</summary>
public partial class RaidHud : Control
{
    // ─── GUNNERY 라벨 (+ the flight counterpart in ShipBars.cs) ────────────
    private void DrawGunnery(RaidClient c, Vector2 center, Camera3D cam, float dt)
    {
        // Session is dereferenced with the null-forgiving operator, so this must only be called
        // while a session exists.
        var ss = Session!;
        float s = S;
        Font mono = Widgets.Mono;
        bool pilot = ss.Mode == ViewMode.Pilot;   // 조종석 전용
        var gun = c.Gun;

        // toPx scales an angle by half the viewport height over tan(half FOV); for a 70° FOV and a
        // 1080 px height, 1° (0.01745 rad) maps to 0.01745 / 0.700 × 540 ≈ 13.5 px, and the 0.001
        // floor keeps a zero FOV from dividing by zero.
        float halfTan = Mathf.Tan(Mathf.DegToRad(cam.Fov * 0.5f));    // 차창 프레임 = viewport 반각 (14장 캡션)
        float toPx(float angleRad) => angleRad / Mathf.Max(halfTan, 0.001f) * (Size.Y * 0.5f);

        // Keeps the untouched centre, because `center` is reassigned to the projected aim point
        // further down.
        Vector2 screenCenter = center;
        Vector2 aimScreen = center;

        // ── 조종석: 조향 방향 커서 (SteerDirWorld 를 조준 거리에 투영) ──
        if (pilot && ss.MouseLooks)
        {
            // The reference point is the ship's local centre of mass moved into world space;
            // without a ship node it falls back to the camera position.
            var shipNode = ss.ShipNodes.TryGetValue(c.MyShip, out var _sn) ? _sn.Transform * _sn.Ship.Com : cam.GlobalPosition;
            // The cursor is projected at the aim distance, floored at 50 m (an aim point 20 m away
            // still projects at 50 m), or at 1000 m when there is no valid aim.
            float dist = ss.AimValid ? Mathf.Max(shipNode.DistanceTo(ss.AimPoint), 50f) : 1000f;
            Vector3 steerWorld = shipNode + ss.SteerDirWorld * dist;
            // Points behind the camera are not unprojected, because their screen position would be
            // mirrored; the cursor falls back to the centre.
            aimScreen = cam.IsPositionBehind(steerWorld) ? center : cam.UnprojectPosition(steerWorld);
            DrawArc(aimScreen, 7f * s, 0f, Mathf.Tau, 20, Ink with { A = 0.55f }, 1.2f, true);
        }
        // S-gate: draw from the cursor to the aim point ONLY when that span exceeds 18 px.
        if (pilot && ss.AimValid && !cam.IsPositionBehind(ss.AimPoint))
        {
            Vector2 ap = cam.UnprojectPosition(ss.AimPoint);
            // From here on the reticle, ellipse, ticks, missile cone and hit marker all follow the
            // projected aim point.
            center = ap;
            if (ap.DistanceTo(aimScreen) > 18f * s)
                DrawDashedLine(ap, aimScreen, Ink with { A = 0.22f }, 1f, 5f * s);
        }

        // ── Aim reticle: 도트 1.6 + 좌·우·하 notch.
        // `center` is already the projected AimPoint (fallback: screen center).
        DrawCircle(center, 1.6f * s, GC.Cyan);
        // Only left, right and down notches are drawn; there is no upper notch.
        foreach (var dir in new[] { Vector2.Left, Vector2.Right, Vector2.Down })
            DrawLine(center + dir * (6f * s), center + dir * (13f * s), GC.Cyan with { A = 0.85f }, 1.4f, true);

        // ── 무기군 산포 타원: AimPoint 중심, 반경 = 그룹 산포각 × 0.8 (RaidSession.GroupDispersion) ──
        {
            float disp = ss.GroupDispersion();
            if (disp > 0f)
            {
                // The major radius is 80% of the group dispersion angle in pixels, floored at 5
                // px; the minor radius is 60% of that, floored at 3.5 px.
                float r1 = Mathf.Max(toPx(disp * 0.8f), 5f * s);
                float r2 = Mathf.Max(r1 * 0.6f, 3.5f * s);
                // steady runs from 1 at zero bloom to 0 at bloom 1.5 or more; bloom 0.3 gives 0.8,
                // which fails the `> 0.8` test, so the ellipse stays cyan with alpha 0.35 + 0.28 =
                // 0.63.
                float steady = 1f - Mathf.Clamp(gun.Bloom / 1.5f, 0f, 1f);
                DrawEllipse(center, r1, r2, (steady > 0.8f ? GC.Green : GC.Cyan) with { A = 0.35f + 0.35f * steady }); // 블룸이 거의 없으면 녹색
            }
        }
        DrawReadyTicks(ss, center, s);

        // ── ② 거리 + TOF 표기: v = 그룹 탄속 (RaidSession.GroupProjectileSpeed).
        if (ss.AimValid && ss.ShipNodes.TryGetValue(c.MyShip, out var mynode))
        {
            // The distance here is taken from the node origin, not from the centre-of-mass point
            // used for the steer cursor.
            float dist = mynode.Transform.Origin.DistanceTo(ss.AimPoint);
            float v = ss.GroupProjectileSpeed();
            // Flight time is the distance over the group projectile speed; 1200 m at 800 m/s reads
            // "1200 m  1.5 s", and with no speed only the metres are shown.
            string tof = v > 0f ? $"{dist:0} m  {dist / v:0.0} s" : $"{dist:0} m";
            DrawString(mono, center + new Vector2(16f * s, 22f * s), tof,
                alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(10f), modulate: GC.Cyan with { A = 0.7f },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
        }

        // Lead marker (lead_ghost): 락 대상이 TOF 후 있을 위치에 적색 점선 원 + 현재 위치로의 점선 + TOF 표기.
        if (ss.LeadGhost(out var ghost, out float tof2) && !cam.IsPositionBehind(ghost)
            && c.Ships.TryGetValue(c.Own.Lock, out var lt) && ss.ShipNodes.TryGetValue(lt.Id, out var ln))
        {
            // The target's current world position, used as the other end of the line to the
            // predicted ghost.
            Vector3 world = ln.Transform * lt.Com;
            Vector2 tp = cam.UnprojectPosition(ghost);
            // The ghost circle spans the angular size of 60% of the target radius at the camera
            // distance, clamped to 6–90 px; the 1 m distance floor keeps Atan2 finite at contact
            // range.
            float R = Mathf.Clamp(toPx(Mathf.Atan2(ln.Radius * 0.6f, Mathf.Max(cam.GlobalPosition.DistanceTo(world), 1f))), 6f * s, 90f * s);
            DashedCircle(tp, R, GC.Red with { A = 0.8f }, 1.5f, 14);
            DrawCircle(tp, 1.8f * s, GC.Red);
            // The connecting line is drawn only when the current position is also in front of the
            // camera.
            if (!cam.IsPositionBehind(world)) DrawDashedLine(cam.UnprojectPosition(world), tp, GC.Red with { A = 0.35f }, 1f, 4f * s);
            DrawString(mono, tp + new Vector2(R + 4f * s, -4f * s), $"{tof2:0.0} s",
                alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(10f), modulate: GC.Red with { A = 0.85f },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
        }

        // ── ⑤ 미사일 무장: 호밍 콘 점선 원 + 락 표시 ──
        if (pilot && ss.MissileArmed)
        {
            // With a 70° FOV at 1080 px, the 9° cone comes to about 0.157 / 0.700 × 540 ≈ 121 px.
            float assaultAng = Mathf.DegToRad(9f);   // 호밍 콘 반각
            float assaultPx = toPx(assaultAng);
            DashedCircle(center, assaultPx, GC.Amber with { A = 0.45f }, 1.2f, 24);

            DrawMissileLock(c, cam, center, s, mono);
        }

        // ── ⑦ 명중 마커: 대각 4획, 크리티컬이면 Amber ──
        _gunHitMarker = Mathf.Max(0f, _gunHitMarker - dt);
        _gunCritMarker = Mathf.Max(0f, _gunCritMarker - dt);
        if (_gunHitMarker > 0f)
        {
            // Alpha is the remaining time × 5, so the cross fades out only during its last 0.2 s;
            // it turns amber while the crit timer is also running.
            var crossCol = (_gunCritMarker > 0f ? GC.Amber : GC.Text) with { A = Mathf.Clamp(_gunHitMarker * 5f, 0f, 1f) };
            foreach (var d in new[] { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1) })
                DrawLine(center + d * (7f * s), center + d * (13f * s), crossCol, 2f, true);
        }

        // ── ③ 적중 넘버 ──
        DrawDamageNumbers(cam, dt, mono, s);

        // ── 명중 리본 계측 ──
        DrawRibbons(dt, mono, s);

        // ── INCOMING 경보 + LOCKED ON (화면 중심 기준) ──
        DrawIncoming(c, cam, screenCenter, s, mono);

        // ── ④ 망원 줌 눈금 (화면 중심 기준)
        if (ss.ZoomT > 0.05f)
            DrawZoomTicks(ss, screenCenter, s, mono, toPx);

        // ── ⑥ 타겟 카드 + 상태 스트립 + 포 상태 ──
        DrawTargetCard(c, s, mono);
        // The card, status strip and gun state are drawn last, so they sit on top of the reticle
        // layers.
        DrawStatusStrip(c, s, mono);
        DrawGunState(c, s, mono);
    }

    /// <summary>Per-weapon ready ticks — a fan of up to 16 ticks below the reticle:
    /// Cyan = ready and aligned, Amber = ready but not aligned, dim = reloading (with a Cyan fill), Red = out of arc.</summary>
    private void DrawReadyTicks(RaidSession ss, Vector2 center, float s)
    {
        // Weapons that are not operational get no tick at all, so the fan shows only working guns.
        var weapons = ss.ActiveWeapons().Where(x => x.Item3.Operational).ToList();
        if (weapons.Count == 0) return;
        int n = Math.Min(weapons.Count, 16);
        float rr = 22f * s;
        // Each tick gets 14°, capped at 120°: 5 weapons span 70°, and 9 or more span the full
        // 120°.
        float span = Mathf.DegToRad(Mathf.Min(14f * n, 120f));   // fan capped at 120°
        for (int i = 0; i < n; i++)
        {
            var g = weapons[i].Item3;
            // Pi/2 points straight down in screen space (y grows downward). Ticks spread evenly
            // across the span, and n == 1 avoids dividing by zero; with n = 3 and a 42° span they
            // land at 69°, 90° and 111°.
            float ang = Mathf.Pi / 2f + (n == 1 ? 0f : -span / 2f + span * i / (n - 1));
            var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
            Vector2 from = center + dir * rr;
            Vector2 to = center + dir * (rr + 6f * s);
            // Out of arc overrides everything, then reloading shows dim; a ready gun is cyan when
            // aligned and amber when not.
            Color tickCol = !g.OutOfArc
                ? (!g.Ready ? InkDim : g.Aligned ? GC.Cyan : GC.Amber)
                : GC.Red with { A = 0.6f };
            DrawLine(from, to, tickCol, 2.2f * s, true);
            // Reload is the remaining fraction, so the fill covers 1 − Reload of the tick; Reload
            // 0.25 fills 75%, and values at or below 0.02 draw no fill.
            if (!g.Ready && g.Reload > 0.02f)   // reload progress fill
                DrawLine(from, from.Lerp(to, 1f - g.Reload), GC.Cyan with { A = 0.7f }, 2.2f * s, true);
        }
    }

    /// <summary>Missile lock indicator — wording from RaidText keys (no raw ship/missile ids);
    /// a progress arc and four closing brackets around the locked target.</summary>
    private void DrawMissileLock(RaidClient c, Camera3D cam, Vector2 center, float s, Font mono)
    {
        var gun = c.Gun;
        string msg;
        // Priority runs: no lock target, then no missiles, then lock state 2 (locked), 1 (percent
        // progress), anything else (cone prompt).
        if (c.Own.Lock == 0) msg = RaidText.T("gun.lock_none");
        else if (gun.Missiles <= 0) msg = RaidText.T("gun.lock_nomsl");
        else msg = gun.LockState switch
        {
            2 => RaidText.T("gun.lock_locked"),
            1 => RaidText.T("lock.progress", Mathf.RoundToInt(gun.LockProgress * 100f)),
            _ => RaidText.T("gun.lock_cone"),
        };
        var col = gun.LockState == 2 ? GC.Red : GC.Amber;
        // The text width is measured so the message can be centred under the aim point.
        float msgW = mono.GetStringSize(msg, HorizontalAlignment.Left, -1f, Fs(11f)).X;
        DrawString(mono, center + new Vector2(-msgW / 2, 46f * s), msg,
            alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(11f), modulate: col,
            justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);

        // Brackets are drawn only when a lock target exists, is known to the client, has a node,
        // and is in front of the camera.
        if (c.Own.Lock == 0 || !c.Ships.TryGetValue(c.Own.Lock, out var lt)) return;
        if (!Session!.ShipNodes.TryGetValue(lt.Id, out var ln)) return;
        Vector3 world = ln.Transform * lt.Com;
        if (cam.IsPositionBehind(world)) return;
        Vector2 tp = cam.UnprojectPosition(world);
        float prog = gun.LockState == 2 ? 1f : gun.LockProgress;
        // The bracket radius closes from 70 px at zero progress to 22 px at full; progress 0.5
        // gives 46 px.
        float br = Mathf.Lerp(70f, 22f, prog) * s;
        // The arc sweeps in proportion to progress, with a 2% minimum so a sliver shows as soon as
        // locking starts.
        DrawArc(tp, br, 0f, Mathf.Tau * Mathf.Max(prog, 0.02f), 48, col with { A = 0.9f }, 2f * s, true
        );
        for (int q = 0; q < 4; q++)
        {
            // Brackets sit on the diagonals, rotated up to 0.8 rad at zero progress and settling
            // at 45° offsets when locked.
            float a = q * Mathf.Pi * 0.5f + Mathf.Pi * 0.25f + (1f - prog) * 0.8f;
            var dv = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            DrawLine(tp + dv * (br + 4f * s), tp + dv * (br + 12f * s), col, 2f * s, true);
        }
    }

    /// <summary>INCOMING 경보 + 자기 락 경고: 미사일당 방향을 가리키는 작은 표식(거리 m 표기) + 깜박이는 INCOMING 문구;
    /// 미사일이 없고 나를 락온 중인 적이 있으면 RaidText.T("gun.locked_on") 경고.</summary>
    private void DrawIncoming(RaidClient c, Camera3D cam, Vector2 center, float s, Font mono)
    {
        var gun = c.Gun;
        // Toggles every 250 ms from engine ticks, shared by the arrows and the text.
        bool blink = Time.GetTicksMsec() / 250 % 2 == 0;
        if (gun.Incoming.Count > 0 && Session!.Mode == ViewMode.Pilot)
        {
            // The ring radius is 28% of the height, capped at 220 px scaled.
            float posr = Mathf.Min(base.Size.Y * 0.28f, 220f * s);   // 조준 정보와 겹치지 않도록 중심에서 떨어진 링
            var camInv = cam.GlobalTransform.AffineInverse();
            foreach (var (wpos, _) in gun.Incoming)
            {
                // The affine inverse moves the missile into camera space, where X is right and Y
                // is up; Y is negated for screen space.
                var local = camInv * wpos;
                var dirv = new Vector2(local.X, -local.Y);
                // A missile straight along the view axis yields a near-zero vector; falling back
                // to Down avoids normalising zero.
                if (dirv.LengthSquared() < 1e-4f) dirv = Vector2.Down;
                dirv = dirv.Normalized();
                Vector2 bp = center + dirv * posr;
                var perp = new Vector2(-dirv.Y, dirv.X);
                float sz = 9f * s;
                // A four-point arrowhead: the tip lies along dirv, the wings along the
                // perpendicular, and a notched back point sits at 0.2 × size.
                DrawColoredPolygon(new[] { bp + dirv * sz, bp - perp * sz * 0.8f, bp + dirv * sz * 0.2f, bp + perp * sz * 0.8f },
                    GC.Red with { A = blink ? 1f : 0.6f });
                // Distance is from the own ship's latest state; it shows 0 when that ship is
                // unknown.
                float dist = c.Ships.TryGetValue(c.MyShip, out var mt) ? mt.Latest.Pos.DistanceTo(wpos) : 0f;
                DrawString(mono, bp + perp * (12f * s) + new Vector2(0f, 4f * s), $"{dist:0}", alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(9f), modulate: GC.Red,
                    justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
            }
            var csym = GameSettings.EventText("countermeasures");
            var caution = GameSettings.EventText("countermeasure_noise");
            string msg = RaidText.T("gun.incoming", gun.Incoming.Count, csym, caution);
            float ww = mono.GetStringSize(msg, HorizontalAlignment.Left, -1f, Fs(16f)).X;
            // The banner uses a fixed 134 px scaled offset from the top; only its X follows the
            // centre.
            DrawString(mono, new Vector2(center.X - ww / 2f, 134f * s), msg, alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(16f), modulate: GC.Red with { A = blink ? 1f : 0.6f },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
        }
        else if (gun.LockingMe > 0 && Session!.Mode == ViewMode.Pilot)
        {
            // "나를 락온 중" — 나를 락온한 적의 수.
            string msg = RaidText.T("gun.locked_on", gun.LockingMe);
            // Reached only when no missiles are incoming, so the lock-on warning never stacks
            // under the INCOMING banner.
            float ww = mono.GetStringSize(msg, HorizontalAlignment.Left, -1f, Fs(13f)).X;
            DrawString(mono, new Vector2(center.X - ww / 2f, 134f * s), msg, alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(13f), modulate: GC.Amber with { A = blink ? 0.95f : 0.6f },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
        }
    }

    /// <summary>④ 망원 줌 눈금: 수평선 + 0.25° 눈금(1°마다 긴 눈금과 거리×tanθ m 표기),
    /// 위쪽에 거리 / 최대 사거리 / TOF 요약.</summary>
    private void DrawZoomTicks(RaidSession ss, Vector2 center, float s, Font mono, Func<float, float> px)
    {
        // Fades in with zoom: at the 0.05 threshold the factor is 0.06, and it reaches 1 at ZoomT
        // ≈ 0.83.
        float t = Mathf.Clamp(ss.ZoomT * 1.2f, 0f, 1f);
        var tickCol = GC.Cyan with { A = 0.55f * t };
        // Distance stays 0 without a valid aim, which suppresses the per-degree metre labels.
        float dist = ss.AimValid && ss.ShipNodes.TryGetValue(ss.C.MyShip, out var myn) ? myn.Transform.Origin.DistanceTo(ss.AimPoint) : 0f;
        float extent = base.Size.X * 0.32f;
        // The horizon line leaves a 30 px gap on each side of the centre.
        DrawLine(center - new Vector2(extent, 0f), center - new Vector2(30f * s, 0f), tickCol, 1f);
        DrawLine(center + new Vector2(30f * s, 0f), center + new Vector2(extent, 0f), tickCol, 1f);
        // Ticks step by a quarter degree until their offset passes 32% of the width; the 400 cap
        // bounds the loop below 100°.
        for (int i = 1; i < 400; i++)
        {
            float deg = i * 0.25f;
            float x = px(Mathf.DegToRad(deg));
            if (x > extent) break;
            // Every fourth tick falls on a whole degree and is drawn long.
            bool m1 = i % 4 == 0;
            float tkLen = (m1 ? 8f : 4f) * s;
            foreach (float off in new[] { -x, x })
            {
                DrawLine(center + new Vector2(off, -tkLen), center + new Vector2(off, tkLen), tickCol, 1f);
            }
            // The label is the lateral offset at the aim distance, dist·tanθ; at 2000 m, 1° reads
            // 35 m.
            if (m1 && dist > 0f)
                DrawString(mono, center + new Vector2(x - 8f * s, -12f * s), $"{dist * Mathf.Tan(Mathf.DegToRad(deg)):0}",
                    alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(9f), modulate: tickCol);
        }

        float speed = ss.GroupProjectileSpeed();
        // Takes the longest range among active weapons; with none it is 0 and shows as "—".
        float maxRange = ss.ActiveWeapons().Select(w => w.Item2.Range).DefaultIfEmpty(0f).Max();
        string zoomInfo = RaidText.T("gun.zoom_info", $"{dist:0}", maxRange > 0f ? $"{maxRange:0}" : "—", speed > 0f ? $"{dist / speed:0.0}" : "—");
        float zw = mono.GetStringSize(zoomInfo, HorizontalAlignment.Left, -1f, Fs(11f)).X;
        DrawString(mono, center + new Vector2(-zw / 2f, -40f * s), zoomInfo,
            alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(11f), modulate: GC.Cyan with { A = 0.85f * t },
            justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
    }

    /// <summary>③ 적중 넘버: each queued number rises from its world point for 1.1 s and fades over the
    /// last 0.4 s, drawn with a 1 px drop shadow.</summary>
    private void DrawDamageNumbers(Camera3D cam, float dt, Font mono, float s)
    {
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = _dmgNumbers.Count - 1; i >= 0; i--)
        {
            var (wp, text, col, life) = _dmgNumbers[i];
            life += dt;
            if (life > 1.1f) { _dmgNumbers.RemoveAt(i); continue; }
            // Entries are value tuples, so the aged copy has to be written back into the list.
            _dmgNumbers[i] = (wp, text, col, life);
            if (cam.IsPositionBehind(wp)) continue;
            // Each number starts 14 px above its point and rises 30 px per second.
            Vector2 p = cam.UnprojectPosition(wp) + new Vector2(10f * s, (-14f - life * 30f) * s);
            // Full alpha until 0.7 s, then linear down to 0 at 1.1 s; life 0.9 gives 0.5.
            var c = col with { A = life < 0.7f ? 1f : 1f - (life - 0.7f) / 0.4f };
            // The shadow is drawn first, offset by 1 px, with its alpha tied to the text fade.
            DrawString(mono, p + new Vector2(1f, 1f), text, alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(13f), modulate: new Color(0, 0, 0, 0.6f * c.A),
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
            DrawString(mono, p, text, alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(13f), modulate: c,
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
        }
    }

    /// <summary>Hit-result ribbon strip: one cell per event kind, with its count, shown for 2.5 s and
    /// then faded out over 0.7 s. Labels via RaidText.T("gun.ribbon.*"); per-kind tint stripe.</summary>
    private void DrawRibbons(float dt, Font mono, float s)
    {
        // snapshot before the age tick; entries past 3.2 s are dropped
        var live = _ribbons.Where(kv => kv.Value.Age < 3.2f)
            .OrderBy(kv => kv.Key).ToList();
        // Iterates over a copy of the keys because entries are removed or replaced inside the
        // loop.
        foreach (var kind in _ribbons.Keys.ToList())
        {
            var (cnt, age) = _ribbons[kind];
            if (age + dt > 3.2f) _ribbons.Remove(kind);
            else _ribbons[kind] = (cnt, age + dt);
        }
        // `live` was taken before aging, so each cell draws with its age from before this frame's
        // tick.
        if (live.Count == 0) return;
        float cellW = 112f * s, cellH = 22f * s, gap = 6f * s;
        float totalW = live.Count * cellW + (live.Count - 1) * gap;
        // The strip is centred horizontally, 128 px scaled above the bottom edge.
        var origin = new Vector2((Size.X - totalW) / 2f, Size.Y - 128f * s);
        foreach (var (kind, (cnt, age)) in live)
        {
            // Full alpha until 2.5 s, then linear to zero at 3.2 s; age 2.85 gives 0.5.
            float fade = age < 2.5f ? 1f : 1f - (age - 2.5f) / 0.7f;
            Color tint = kind switch
            {
                HitResultKind.Shield => GC.Cyan,
                HitResultKind.Ricochet => GC.TextDim,
                HitResultKind.Penetration or HitResultKind.ModuleDestroyed => GC.Amber,
                HitResultKind.Fire => GC.Red,
                _ => GC.Text,
            };
            var cell = new Rect2(origin, new Vector2(cellW, cellH));
            DrawRect(cell, new Color(0.02f, 0.05f, 0.09f, 0.55f * fade));
            DrawRect(new Rect2(origin, new Vector2(3f * s, cellH)), tint with { A = fade });
            // The label key is built from the lowercased enum name.
            string label = RaidText.T("gun.ribbon." + kind.ToString().ToLowerInvariant());
            DrawString(mono, origin + new Vector2(8f * s, 15f * s), label,
                alignment: HorizontalAlignment.Left, width: cellW - 40f * s, fontSize: Fs(9f), modulate: tint with { A = fade },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
            DrawString(mono, origin + new Vector2(cellW - 30f * s, 15f * s), $"×{cnt}",
                alignment: HorizontalAlignment.Left, width: -1f, fontSize: Fs(11f), modulate: GC.Text with { A = fade },
                justification: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, direction: TextServer.Direction.Auto, orientation: TextServer.Orientation.Horizontal);
            // Advances to the next cell by its width plus the gap.
            origin.X += cellW + gap;
        }
    }
}
