/*
 * Converts directions between a fixed celestial frame and the local sky by rotating them about a
 * tilted axis by the day's turn angle. The static constructor places a band's centre and pole in
 * the sky at altitude 40° and azimuth 20°. It then carries both into celestial coordinates at the
 * middle-of-night turn. OnBand measures any celestial direction against that band.
 */
using System.Numerics;

namespace Brarato.Core.World;

public static class NightSky
{
    public const double SunTilt = 0.42;

    public static readonly Vector3 Pole
        = new(0f, (float)Math.Sin(SunTilt), (float)-Math.Cos(SunTilt));

    /// <summary>
    /// This is the opposite of Pole, and ToSky rotates about it. Field initializers run before the
    /// static constructor body, so it is already set when the constructor calls ToCelestial.
    /// </summary>
    private static readonly (double x, double y, double z) Axis
        = (0, -Math.Sin(SunTilt), Math.Cos(SunTilt));

    public const double HeartAltitudeDegrees = 40.0;
    public const double HeartAzimuthDegrees = 20.0;

    public static readonly Vector3 BandHeart;
    public static readonly Vector3 BandPole;

    static NightSky()
    {
        var altitude = HeartAltitudeDegrees * Math.PI / 180.0;
        var azimuth = HeartAzimuthDegrees * Math.PI / 180.0;
        var heart = new Vector3(
            (float)(Math.Sin(azimuth) * Math.Cos(altitude)),
            (float)Math.Sin(altitude),
            (float)(Math.Cos(azimuth) * Math.Cos(altitude)));
        // Crossing with up gives a horizontal unit vector at right angles to the heart, which
        // serves as the band's pole.
        var pole = Vector3.Normalize(Vector3.Cross(heart, Vector3.UnitY));
        BandHeart = ToCelestial(heart, MiddleOfNightTurn);
        BandPole = ToCelestial(pole, MiddleOfNightTurn);
    }

    public static double MiddleOfNightTurn => 3 * Math.PI / 2;

    public static double Turn(double worldSeconds, double daySeconds)
        => WorldClock.SunAngle(WorldClock.Phase(worldSeconds, daySeconds));

    public static Vector3 ToSky(Vector3 celestial, double turn)
    {
        var c = Math.Cos(turn);
        var s = Math.Sin(turn);
        var (ax, ay, az) = Axis;

        var px = celestial.X;
        var py = celestial.Y;
        var pz = celestial.Z;
        var cross = (
            ay * pz - az * py,
            az * px - ax * pz,
            ax * py - ay * px);

        // Rodrigues' rotation, p·cos + (axis×p)·sin + axis·(axis·p)(1−cos), which needs Axis to be
        // a unit vector; sin² + cos² = 1 makes it one.
        var dot = (ax * px + ay * py + az * pz) * (1 - c);
        return new Vector3(
            (float)(px * c + cross.Item1 * s + ax * dot),
            (float)(py * c + cross.Item2 * s + ay * dot),
            (float)(pz * c + cross.Item3 * s + az * dot));
    }

    /// <summary>
    /// Rotating by the negative angle undoes ToSky.
    /// </summary>
    public static Vector3 ToCelestial(Vector3 sky, double turn) => ToSky(sky, -turn);

    public static (float altitude, float position) OnBand(Vector3 celestial)
    {
        var across = Vector3.Cross(BandPole, BandHeart);
        // Clamping stops float rounding from pushing the dot product just past ±1, where Asin
        // returns NaN.
        var altitude = Math.Asin(Math.Clamp(Vector3.Dot(celestial, BandPole), -1f, 1f));
        // Angle along the band in radians, from −π to π, with 0 at the heart.
        var along = Math.Atan2(Vector3.Dot(celestial, across), Vector3.Dot(celestial, BandHeart));
        return ((float)altitude, (float)along);
    }
}
