using Godot;

namespace Brarato.Game.Audio;

/// <summary>
/// None is the default, so a fresh context stays silent until Poll sets a screen.
/// </summary>
public enum AudioScreen { None, Login, Hangar, HangarCalm, Raid, Report }
public enum AudioExplore { Sector, Drift, Void }
public enum AudioZone { None, Nebula, Asteroids }

/// <summary>Everything the audio directors need, sampled from live refs (raid client ships/Own/End, RaidSession
/// mode, hangar tab).</summary>
public sealed class AudioContext
{
    public AudioScreen Screen;
    public Client.Raid.ViewMode Mode;
    /// <summary>
    /// Infinity when no other ship is present.
    /// </summary>
    public float NearestHostile = float.PositiveInfinity;   // m, nearest other non-debris ship
    public bool Locking, Extracting, WreckNear, Boost, Overheated, Rcs;
    public float SinceCombat = float.PositiveInfinity;
    public float HullFrac = 1f;                     // own total module hp / highest total seen this raid
    public float ExtractLeft = -1f;                 // seconds left, -1 unarmed
    public Common.Net.EndReason? End;               // set when the local RaidEnd has arrived
    public AudioZone Zone;
    public float Throttle;                          // own engine throttle fraction
    public bool Proximity, MissileIncoming;         // alarm state
    public bool InRaid => Screen == AudioScreen.Raid;
}

public sealed class GameObserver
{
    public Client.Raid.RaidSession Raid;
    public Client.Hangar.HangarScreen Hangar;
    public Control Report, Login;
    /// <summary>
    /// A -1e9 last-combat time makes SinceCombat huge until the first hit; -1 hull or shield means
    /// there is no previous sample.
    /// </summary>
    float _t, _lastCombat = -1e9f, _prevShield = -1f, _prevHull = -1f, _hullMax;
    int _raidId;

    /// <summary>Records a newly seen raid session or top-level screen; a new raid resets the combat trackers. The
    /// director also POLLS every frame, so this only has to be a fast path.</summary>
    public void Track(Node n)
    {
        switch (n)
        {
            // Resetting stops the first frame of a new raid comparing against the last raid's hull
            // and shield.
            case Client.Raid.RaidSession r: Raid = r; _prevShield = _prevHull = -1f; _hullMax = 0; _raidId++; break;
            case Client.Hangar.HangarScreen h: Hangar = h; break;
            case Client.Raid.PostRaidScreen p: Report = p; break;
            case Client.UI.LoginScreen l: Login = l; break;
        }
    }
    public void MarkCombat() => _lastCombat = _t;

    /// <summary>Own ship's latest position, or null when not in a raid.</summary>
    public Vector3? OwnPos
    {
        get
        {
            var raid = Live(Raid);
            // Null both when there is no live raid and when the own ship is not in Ships.
            return raid?.C.Ships.TryGetValue(raid.C.MyShip, out var own) == true ? own.Latest.Pos : null;
        }
    }

    /// <summary>Godot frees the old root on quit/scene change; a stale ref then passes `!= null` but every member
    /// call throws. Every observable ref goes through this before polling.</summary>
    static T Live<T>(T n) where T : Node
        => n != null && GodotObject.IsInstanceValid(n) && n.IsInsideTree() ? n : null;

    /// <summary>
    /// Returns a fresh context each call, so anything not set stays at its default. A live raid
    /// outranks report, then hangar, then login.
    /// </summary>
    public AudioContext Poll(float dt)
    {
        _t += dt;
        var c = new AudioContext();
        if (Live(Raid) is { } raid)
        {
            c.Screen = AudioScreen.Raid; c.Mode = raid.Mode; var cl = raid.C; c.End = cl.End?.Reason;
            c.Locking = cl.Own.Lock != 0; c.Overheated = cl.Own.Overheated; c.Boost = raid.Boosting;
            if (raid.Mode == Client.Raid.ViewMode.Pilot)
                c.Rcs = Input.IsActionPressed("strafe_left") || Input.IsActionPressed("strafe_right") || Input.IsActionPressed("strafe_up")
                    || Input.IsActionPressed("strafe_down") || Input.IsActionPressed("roll_left") || Input.IsActionPressed("roll_right");
            if (cl.Ships.TryGetValue(cl.MyShip, out var own))
            {
                // The byte throttle maps to 0..1; for example, 128 → about 0.5.
                var p = own.Latest.Pos; c.Throttle = own.Latest.Throttle / 255f;
                c.Extracting = own.Extracting || (own.Latest.Flags & 1) != 0;                  // authoritative flag
                // Clamped at 0; for example, a total of 30 with t 22.5 gives 7.5 s left.
                c.ExtractLeft = own.Extracting && own.ExtractTotal > 0 ? Mathf.Max(0, own.ExtractTotal - own.ExtractT) : -1f;
                c.Proximity = raid.ProximityWarning; c.MissileIncoming = cl.Own.IncomingMissiles > 0;
                // Every other non-debris ship counts, whatever its side.
                foreach (var s in cl.Ships.Values) { if (s.Id != cl.MyShip && !s.Debris) c.NearestHostile = Mathf.Min(c.NearestHostile, s.Latest.Pos.DistanceTo(p)); }
                float hp = 0f;
                // Negative module hp counts as zero.
                foreach (var (cur, _) in own.Modules.Values) hp += Mathf.Max(cur, 0);
                // Relative to the highest total seen this raid: 150 of a peak of 800 gives 0.1875,
                // under the 0.25 hull alarm line.
                _hullMax = Mathf.Max(_hullMax, hp); c.HullFrac = _hullMax > 0 ? hp / _hullMax : 1f;
                // && binds before ||, so either a hull drop over 0.01 or a shield drop over 0.5
                // marks combat; the -1 guards skip the first sample.
                if (_prevHull >= 0 && hp < _prevHull - 0.01f || _prevShield >= 0 && cl.Own.Shield < _prevShield - 0.5f) _lastCombat = _t;
                _prevHull = hp; _prevShield = cl.Own.Shield;
                var lay = raid.World?.Layout;
                if (lay != null)
                {
                    int near = 0;
                    // Stops counting once six asteroids lie within 1500 m.
                    foreach (var a in lay.Asteroids) if (a.Pos.DistanceSquaredTo(p) < 1500f * 1500f && ++near >= 6) break;
                    c.Zone = near >= 6 ? AudioZone.Asteroids : AudioZone.None;
                    // An ion storm within its radius + 500 m overrides the asteroid zone.
                    foreach (var h in lay.Hazards) if (h.Type == Sim.HazardType.IonStorm && h.Pos.DistanceTo(p) < h.Radius + 500) c.Zone = AudioZone.Nebula;
                    foreach (var poi in lay.Pois) if (poi.Kind is Sim.PoiKind.Mothership or Sim.PoiKind.Wreck && poi.Pos.DistanceTo(p) < poi.Radius + 1200) c.WreckNear = true;
                }
            }
            // Combat time is only reported inside a raid; elsewhere it stays infinite.
            c.SinceCombat = _t - _lastCombat;
        }
        else if (Live(Report) != null) c.Screen = AudioScreen.Report;
        else if (Live(Hangar) is { } h)
        {   // Builder, crafting and inventory tabs are the calm hangar.
            // With no tabs, this counts as the busy hangar.
            c.Screen = h.Tabs?.GetCurrentTabControl() is Client.Hangar.BuilderTab or Client.Hangar.CraftingTab or Client.Hangar.InventoryTab
                ? AudioScreen.HangarCalm : AudioScreen.Hangar;
        }
        else if (Live(Login) != null) c.Screen = AudioScreen.Login;
        return c;
    }
}
