// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Reflection;

namespace Godot;

/// <summary>
/// Animates named properties over time. Tweeners run one step after another; Parallel() joins the
/// next tweener to the previous step. Stepped by the scene tree each frame; a tween bound to a node
/// dies with it.
/// </summary>
public partial class Tween : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public enum TransitionType { Linear = 0, Sine = 1, Quad = 4 }
    public enum EaseType { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    public event Action? Finished;

    private readonly Node? _bound;
    private readonly List<List<Tweener>> _steps = new();
    private int _current;
    private bool _parallelNext;
    private int _loops = 1;
    private int _loopsDone;
    private bool _dead;

    internal Tween(Node? bound) => _bound = bound;

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    /// <summary>Runs the steps <paramref name="loops"/> times; 0 repeats for ever.</summary>
    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public void Kill() => _dead = true;
    public bool IsValid() => !_dead;
    public bool IsRunning() => !_dead;

    /// <summary>Advances by <paramref name="delta"/> seconds; false once the tween is over.</summary>
    internal bool Step(double delta)
    {
        if (_dead) return false;
        if (_bound != null && !IsInstanceValid(_bound)) { _dead = true; return false; }
        if (_bound != null && !_bound.IsInsideTree()) return true;
        if (_steps.Count == 0) { _dead = true; return false; }
        double left = delta;
        bool progressedThisLoop = false;
        while (true)
        {
            double stepLeft = double.MaxValue;
            bool running = false;
            foreach (var t in _steps[_current])
            {
                double r = t.Advance(left);
                if (r < 0) running = true;
                else stepLeft = Math.Min(stepLeft, r);
            }
            if (running) return true;
            progressedThisLoop |= stepLeft < left;
            left = stepLeft == double.MaxValue ? 0 : stepLeft;
            if (++_current < _steps.Count) continue;
            _loopsDone++;
            if (_loops != 0 && _loopsDone >= _loops)
            {
                _dead = true;
                Engine.Guard(() => Finished?.Invoke());
                return false;
            }
            _current = 0;
            foreach (var s in _steps) foreach (var t in s) t.Reset();
            if (!progressedThisLoop) return true;
            progressedThisLoop = false;
        }
    }
}

/// <summary>One timed piece of a tween.</summary>
public abstract partial class Tweener : RefCounted
{
    protected double Elapsed;
    private bool _done;

    internal void Reset()
    {
        Elapsed = 0;
        _done = false;
        OnReset();
    }

    protected virtual void OnReset() { }

    /// <summary>Advances; returns the time left over once finished, or -1 while still running.</summary>
    internal double Advance(double delta)
    {
        if (_done) return delta;
        double over = Run(delta);
        if (over >= 0) _done = true;
        return over;
    }

    protected abstract double Run(double delta);
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant _initial;
    private bool _started;
    private Tween.TransitionType _trans = Tween.TransitionType.Linear;
    private Tween.EaseType _ease = Tween.EaseType.InOut;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    {
        _target = target;
        _property = property;
        _final = final;
        _duration = duration;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }

    protected override void OnReset() => _started = false;

    protected override double Run(double delta)
    {
        if (!IsInstanceValid(_target)) return delta;
        if (!_started)
        {
            _initial = Signals.GetProperty(_target, _property);
            _started = true;
        }
        Elapsed += delta;
        double x = _duration <= 0 ? 1 : Math.Min(1, Elapsed / _duration);
        Signals.SetProperty(_target, _property, Interpolate(_initial, _final, Ease(_trans, _ease, x)));
        return Elapsed >= _duration ? Elapsed - _duration : -1;
    }

    private static double Ease(Tween.TransitionType trans, Tween.EaseType ease, double x)
    {
        Func<double, double> easeIn = trans switch
        {
            Tween.TransitionType.Sine => v => 1 - Math.Cos(v * Math.PI / 2),
            Tween.TransitionType.Quad => v => v * v,
            _ => v => v,
        };
        return ease switch
        {
            Tween.EaseType.In => easeIn(x),
            Tween.EaseType.Out => 1 - easeIn(1 - x),
            Tween.EaseType.InOut => x < 0.5 ? easeIn(2 * x) / 2 : 1 - easeIn(2 - 2 * x) / 2,
            _ => x < 0.5 ? (1 - easeIn(1 - 2 * x)) / 2 : 0.5 + easeIn(2 * x - 1) / 2,
        };
    }

    /// <summary>Numbers blend directly; vectors and colours blend field by field.</summary>
    private static Variant Interpolate(Variant from, Variant to, double w)
    {
        object? a = from.Obj, b = to.Obj;
        if (a is IConvertible && b is IConvertible && a is not string && b is not string && a is not bool && b is not bool)
        {
            double x = Convert.ToDouble(a), y = Convert.ToDouble(b);
            return x + (y - x) * w;
        }
        // Any struct with public float or double fields is blended field by field. So a quaternion
        // is not slerped, as Godot's own interpolation does for rotations.
        if (a != null && b != null && a.GetType() == b.GetType() && a.GetType().IsValueType)
        {
            var fields = a.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(float) || f.FieldType == typeof(double)).ToArray();
            if (fields.Length > 0)
            {
                object result = a;
                foreach (var f in fields)
                {
                    double x = Convert.ToDouble(f.GetValue(a)), y = Convert.ToDouble(f.GetValue(b));
                    double v = x + (y - x) * w;
                    f.SetValue(result, f.FieldType == typeof(float) ? (float)v : v);
                }
                return Variant.FromObject(result);
            }
        }
        return w < 1 ? from : to;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    protected override double Run(double delta)
    {
        var cb = _callback;
        Engine.Guard(() => cb.Call());
        return delta;
    }
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    internal IntervalTweener(double time) => _time = time;

    protected override double Run(double delta)
    {
        Elapsed += delta;
        return Elapsed >= _time ? Elapsed - _time : -1;
    }
}
