// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Printing, errors, loading and random numbers.</summary>
public static class GD
{
    private static Random s_random = new();

    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void Print(params object[] what) => Console.Out.WriteLine(string.Concat(what.Select(Text)));
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what.Select(Text)));
    /// <summary>
    /// BBCode tags are written out as they are here; Godot turns them into terminal colours or
    /// drops them.
    /// </summary>
    public static void PrintRich(string what) => Console.Out.WriteLine(what);

    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => PushError(string.Concat(what.Select(Text)));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what.Select(Text)));

    private static string Text(object? o) => o is Variant v ? v.AsString() : Variant.FromObject(o).AsString();

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    public static Resource Load(string path) => ResourceLoader.Load(path);

    public static void Randomize() => s_random = new Random();
    /// <summary>
    /// A seed gives a repeatable sequence here too, but not the numbers Godot's own generator gives
    /// for the same seed.
    /// </summary>
    public static void Seed(ulong seed) => s_random = new Random((int)(seed ^ (seed >> 32)));
    public static float Randf() => (float)s_random.NextDouble();
    public static uint Randi() => (uint)s_random.NextInt64(0, 1L << 32);
    public static double RandRange(double from, double to) => from + (to - from) * s_random.NextDouble();
    public static int RandRange(int from, int to) => from <= to ? s_random.Next(from, to + 1) : s_random.Next(to, from + 1);
}

/// <summary>Milliseconds and microseconds since the engine started.</summary>
public static class Time
{
    // The engine starts with the process, not at the first call here: the clock counts on from the process's age.
    private static readonly double s_startUsec = Math.Max(0, (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMicroseconds);
    private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

    public static ulong GetTicksMsec() => GetTicksUsec() / 1000;
    public static ulong GetTicksUsec() => (ulong)(s_startUsec + s_clock.ElapsedTicks * 1_000_000.0 / System.Diagnostics.Stopwatch.Frequency);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

/// <summary>The engine's performance counters; nothing is rendered, so render counts are zero.</summary>
public static class Performance
{
    public enum Monitor
    {
        TimeFps = 0,
        TimeProcess = 1,
        TimePhysicsProcess = 2,
        RenderTotalObjectsInFrame = 11,
        RenderTotalPrimitivesInFrame = 12,
        RenderTotalDrawCallsInFrame = 13,
    }

    /// <summary>
    /// Only the frame rate is reported; process and physics times read 0 here, unlike Godot, which
    /// measures them.
    /// </summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.GetFramesPerSecond(),
        _ => 0,
    };
}

/// <summary>A message catalogue for one locale.</summary>
public partial class Translation : Resource
{
    private readonly System.Collections.Generic.Dictionary<(string, string), StringName> _messages = new();

    public Translation() { }

    public string Locale { get; set; } = "en";

    public void AddMessage(StringName srcMessage, StringName xlatedMessage, StringName context = default) =>
        _messages[(srcMessage.ToString(), context?.ToString() ?? string.Empty)] = xlatedMessage;

    public StringName GetMessage(StringName srcMessage, StringName context = default) => _GetMessage(srcMessage, context ?? new StringName());

    public virtual StringName _GetMessage(StringName srcMessage, StringName context) =>
        _messages.TryGetValue((srcMessage.ToString(), context?.ToString() ?? string.Empty), out var m) ? m : new StringName();
}

/// <summary>Picks the translation of the current locale (or its language) for Tr().</summary>
public static class TranslationServer
{
    private static readonly List<Translation> s_translations = new();
    private static string s_locale = "en";

    public static void AddTranslation(Translation translation) { if (!s_translations.Contains(translation)) s_translations.Add(translation); }
    public static void RemoveTranslation(Translation translation) => s_translations.Remove(translation);
    public static string GetLocale() => s_locale;

    public static void SetLocale(string locale)
    {
        s_locale = locale;
        if (Engine.GetMainLoop() is SceneTree tree) tree.Root.PropagateNotification((int)Node.NotificationTranslationChanged);
    }

    public static StringName Translate(StringName message, StringName context = default)
    {
        string lang = s_locale.Split('_')[0];
        foreach (var t in s_translations.Where(t => t.Locale == s_locale).Concat(s_translations.Where(t => t.Locale != s_locale && t.Locale.Split('_')[0] == lang)))
        {
            var m = t.GetMessage(message, context);
            if (m != null && !m.IsEmpty) return m;
        }
        return message;
    }
}
