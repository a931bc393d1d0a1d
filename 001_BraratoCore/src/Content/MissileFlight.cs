using System.Numerics;

namespace Brarato.Core.Content;

/// <summary>
/// Step only moves forward through these phases. If fuel runs out during Boost, it goes straight to
/// Coast.
/// </summary>
public enum MissilePhase : byte
{
    /// <summary>Ejected from the tube; no thrust.</summary>
    Drop,
    /// <summary>Main motor ignited; heavy thrust.</summary>
    Boost,
    /// <summary>Reduced thrust holding cruise until the fuel runs out.</summary>
    Sustain,
    /// <summary>Burnout: no thrust, counting down to self-destruct.</summary>
    Coast,
    Dropped = Drop,
    Cruise = Sustain,
    Ballistic = Drop,
    Ignited = Boost,
    Terminal = Sustain,
    Burnout = Coast,
}

/// <summary>
/// Several flags can be set in one step, e.g. LostTrack together with Burnout.
/// </summary>
[Flags]
public enum MissileEvents : byte
{
    None = 0,
    Ignition = 1 << 0,
    Burnout = 1 << 1,
    /// <summary>Coast window elapsed — the clean self-destruct. A proximity pop near a
    /// ship is the caller's call, not the clock's.</summary>
    SelfDestruct = 1 << 2,
    /// <summary>Target left the seeker gimbal.</summary>
    LostTrack = 1 << 3,
}

/// <summary>
/// In-flight missile state. Kept OUTSIDE the content types (which are
/// catalog-shared); the server simulation owns instances.
/// </summary>
public struct MissileFlightState
{
    public MissilePhase Phase;
    public float T;          // seconds since launch
    public float Burn;       // remaining propulsion seconds
    public float CoastT;     // seconds since burnout
    public Vector3 Heading;  // unit
    public float CruiseSpeed;
    public float TurnRad;      // turn rate cap, rad/s
    public float LatAccel;     // lateral acceleration cap
    public float BoostAccel;   // forward acceleration while boosting
    public float SustainAccel; // forward acceleration while sustaining
    /// <summary>
    /// Holds float.MaxValue until the first step that samples a target.
    /// </summary>
    public float PrevRange;  // last frame's distance to the target
    public float MinRange;   // closest approach so far
}

/// <summary>
/// Guided-missile simulation: launch impulse, ignition after the drop window, boost,
/// sustain until the fuel runs out, coast, then self-destruct. Pure step function — all
/// bookkeeping lives in <see cref="MissileFlightState"/>.
/// </summary>
public static class MissileFlight
{
    public const float DropSeconds = 0.3f;   // tube-aft ballistic window before ignition
    public const float BoostSeconds = 0.9f;  // boost window ends at sustain
    public const float CoastSeconds = 2.5f;  // coast after burnout before self-destruct
    public const float Navigation = 4f;      // N: lateral demand = N * closing speed * LOS rate
    public const float GimbalDeg = 80f;      // seeker gimbal half-angle
    public const float EjectSpeed = 12f;     // tube-axis separation impulse
    public const float SlipDamping = 2.2f;   // lateral-velocity bleed, /s
    public const float CruiseTurnShare = 0.75f; // share of the turn rate at cruise used as the lateral-accel cap
    public const float PursuitDeg = 35f;     // beyond this off the lead point, steer straight at it

    /// <summary>Total flight life: drop + fuel + coast.</summary>
    public static float Life(WeaponDefinition w) => DropSeconds + Gunnery.MissileFuel(w) + CoastSeconds;

    /// <summary>
    /// Launch impulse: eject away from the ship along <paramref name="away"/> with a small
    /// forward nudge. Cruise adds the ship's forward speed along the heading.
    /// </summary>
    public static MissileFlightState Launch(WeaponDefinition w, Vector3 shipVel, Vector3 heading, Vector3 away,
        out Vector3 vel)
    {
        heading = Vector3.Normalize(heading);
        float cruise = MathF.Max(w.ProjectileSpeed, 50f);
        float turn = Gunnery.MissileTurnRate(w) * Gunnery.Deg;
        // away is not normalised here, so its length scales the eject speed.
        vel = shipVel + away * EjectSpeed + heading * 6f; // small forward nudge
        return new MissileFlightState
        {
            Phase = MissilePhase.Drop, Heading = heading,
            CruiseSpeed = cruise + MathF.Max(0f, Vector3.Dot(shipVel, heading)),
            TurnRad = turn, LatAccel = turn * cruise * CruiseTurnShare,
            BoostAccel = cruise / BoostSeconds * 1.1f, SustainAccel = cruise * 0.45f,
            Burn = Gunnery.MissileFuel(w), PrevRange = float.MaxValue,
            MinRange = float.MaxValue,
        };
    }

    /// <summary>
    /// One simulation step. <paramref name="targetPos"/>/<paramref name="targetVel"/> are only
    /// consulted while a lock holds (caller passes the gate result).
    /// </summary>
    public static MissileEvents Step(ref MissileFlightState s, Vector3 pos, ref Vector3 vel,
        bool hasTarget, Vector3 targetPos, Vector3 targetVel, float dt)
    {
        var ev = MissileEvents.None;
        // T includes the drop window.
        s.T += dt;

        switch (s.Phase)
        {
            case MissilePhase.Drop:
                // The ignition step still returns early below, so thrust starts on the following
                // step.
                if (s.T >= DropSeconds) { s.Phase = MissilePhase.Boost; ev |= MissileEvents.Ignition; }
                break;
            case MissilePhase.Coast:
                s.CoastT += dt;
                // Once the coast window passes, every later step reports SelfDestruct again.
                if (s.CoastT >= CoastSeconds) ev |= MissileEvents.SelfDestruct;
                // While coasting there is no guidance, thrust or slip damping, so velocity is left
                // unchanged.
                return ev;
        }

        if (s.Phase == MissilePhase.Drop) return ev; // ballistic eject, no thrust/guidance

        // --- guidance
        if (hasTarget)
        {
            Vector3 to = targetPos - pos;
            float dist = to.Length();
            if (dist > 1e-3f)
            {
                Vector3 d = to / dist;
                float heat = Gunnery.Angle(s.Heading, d);
                // The gimbal check is skipped until T passes 0.55 s. A lost target changes no
                // state; the heading simply holds that step.
                if (s.T > 0.55f && heat > GimbalDeg * Gunnery.Deg)
                {
                    // target is outside the seeker gimbal — lost
                    ev |= MissileEvents.LostTrack;
                }
                else
                {
                    // The 60 m/s floor keeps the turn cap finite right after ejection.
                    float speedRef = MathF.Max(vel.Length(), 60f);
                    // At 400 m/s with a 288 m/s² cap this gives 0.72 rad/s, below a 0.96 rad/s
                    // rate cap.
                    float turn = MathF.Min(s.TurnRad, s.LatAccel / speedRef);
                    // Lead point: target advanced by its velocity relative to the missile's
                    // lateral drift over the time-to-go (capped at 8s).
                    Vector3 rel = targetVel - vel;
                    float closing = -Vector3.Dot(rel, d);
                    float time = dist / MathF.Max(closing, GimbalDeg);
                    Vector3 vSubject = vel - s.Heading * Vector3.Dot(vel, s.Heading);
                    Vector3 lead = to + (targetVel - vSubject) * MathF.Min(time, 8f);
                    Vector3 goalDir = lead.LengthSquared() > 1e-4f ? Vector3.Normalize(lead) : d;
                    Vector3 path;
                    // Far off the lead point, or with range opening, steer straight at the lead
                    // point.
                    if (Gunnery.Angle(s.Heading, goalDir) > PursuitDeg * Gunnery.Deg || closing <= 0f)
                    {
                        path = goalDir;
                    }
                    else
                    {
                        // Proportional term: steer against the line-of-sight rotation, and cap
                        // the turn by the lateral demand.
                        Vector3 dBear = (rel - d * Vector3.Dot(rel, d)) / dist;
                        Vector3 want = dBear * (Navigation * closing); // desired lateral velocity
                        Vector3 wPerp = want - s.Heading * Vector3.Dot(want, s.Heading);
                        path = s.Heading + wPerp / speedRef * MathF.Max(dt, 1e-3f) * 8f;
                        path = path.LengthSquared() > 1e-6f ? Vector3.Normalize(path) : s.Heading;
                        // With no line-of-sight rotation wPerp is zero, so the heading holds.
                        turn = MathF.Min(turn, wPerp.Length() / speedRef);
                    }
                    s.Heading = Gunnery.RotateToward(s.Heading, path, turn * dt);
                }
                // Range bookkeeping updates even on a LostTrack step.
                s.MinRange = MathF.Min(s.MinRange, dist);
                s.PrevRange = dist;
            }
        }

        // --- thrust along the (possibly corrected) course
        float along = Vector3.Dot(vel, s.Heading);
        float thrust = s.Phase == MissilePhase.Boost ? s.BoostAccel : s.SustainAccel;
        // Thrust only tops up to cruise and never brakes a faster missile.
        if (along < s.CruiseSpeed)
            vel += s.Heading * MathF.Min(thrust * dt, s.CruiseSpeed - along);
        // lateral decay: slip off the heading bleeds away, more gently while boosting
        var lateral = vel - s.Heading * Vector3.Dot(vel, s.Heading);
        // The bleed is exact for any dt. At dt 0.05 it removes about 10.4% of slip when sustaining
        // and 6.4% when boosting.
        vel -= lateral * (1f - MathF.Exp(-SlipDamping * (s.Phase == MissilePhase.Boost ? 0.6f : 1f) * dt));

        // --- propulsion windows
        s.Burn -= dt;
        // Boost ends at T = 1.2 s.
        if (s.Phase == MissilePhase.Boost && s.T >= DropSeconds + BoostSeconds)
            s.Phase = MissilePhase.Sustain;
        // Checked after the sustain switch, so a fuel load under 0.9 s ends in Coast directly from
        // Boost.
        if (s.Burn <= 0f)
        {
            s.Phase = MissilePhase.Coast;
            ev |= MissileEvents.Burnout;
        }
        return ev;
    }
}

/// <summary>Ignited: another name for Ignition.</summary>
public static class MissileEventsNames
{
    extension(MissileEvents)
    {
        public static MissileEvents Ignited => MissileEvents.Ignition;
    }
}
