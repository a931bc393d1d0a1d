// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float Inf = float.PositiveInfinity;
    public const float NaN = float.NaN;
    public const float Epsilon = 1e-6f;
    const float ApproxEpsilon = 1e-5f;

    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);

    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static double Asin(double s) => Math.Asin(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static double Acos(double s) => Math.Acos(s);
    public static float Atan(float s) => MathF.Atan(s);
    public static double Atan(double s) => Math.Atan(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);

    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    /// <summary>
    /// Halfway cases round away from zero here (2.5 gives 3, -2.5 gives -3). Godot's Mathf.Round
    /// rounds them to the nearest even number (2.5 gives 2).
    /// </summary>
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    /// <summary>
    /// As with Round, halfway cases go away from zero here, so 0.5 gives 1; Godot's RoundToInt
    /// rounds them to even, so 0.5 gives 0.
    /// </summary>
    public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int RoundToInt(double s) => (int)Math.Round(s, MidpointRounding.AwayFromZero);

    public static int Sign(float s) => s > 0 ? 1 : s < 0 ? -1 : 0;
    public static int Sign(double s) => s > 0 ? 1 : s < 0 ? -1 : 0;
    public static int Sign(int s) => s > 0 ? 1 : s < 0 ? -1 : 0;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    public static float LerpAngle(float from, float to, float weight)
    {
        float difference = (to - from) % Tau;
        float distance = (2f * difference) % Tau - difference;
        return from + distance * weight;
    }

    public static double LerpAngle(double from, double to, double weight)
    {
        double tau = Math.PI * 2.0;
        double difference = (to - from) % tau;
        double distance = (2.0 * difference) % tau - difference;
        return from + distance * weight;
    }

    public static float MoveToward(float from, float to, float delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    public static double MoveToward(double from, double to, double delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float t = Clamp((weight - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    public static double SmoothStep(double from, double to, double weight)
    {
        if (IsEqualApprox(from, to)) return from;
        double t = Clamp((weight - from) / (to - from), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Math.Max(ApproxEpsilon * Math.Abs(a), ApproxEpsilon);
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = Math.Max(1e-14 * Math.Abs(a), 1e-14);
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Math.Abs(a - b) < tolerance;
    public static bool IsEqualApprox(double a, double b, double tolerance) => a == b || Math.Abs(a - b) < tolerance;
    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
    public static bool IsFinite(float s) => float.IsFinite(s);

    public static float LinearToDb(float linear) => MathF.Log(linear) * (20f / MathF.Log(10f));
    public static double LinearToDb(double linear) => Math.Log(linear) * (20.0 / Math.Log(10.0));
    public static float DbToLinear(float db) => MathF.Exp(db * (MathF.Log(10f) / 20f));

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static double PosMod(double a, double b)
    {
        double c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static int PosMod(int a, int b)
    {
        int c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
    public static double Snapped(double s, double step) => step != 0.0 ? Math.Floor(s / step + 0.5) * step : s;

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return IsZeroApprox(range) ? min : min + PosMod(value - min, range);
    }

    public static double Wrap(double value, double min, double max)
    {
        double range = max - min;
        return range == 0 ? min : min + PosMod(value - min, range);
    }

    public static int Wrap(int value, int min, int max)
    {
        int range = max - min;
        return range == 0 ? min : min + PosMod(value - min, range);
    }
}
