// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Godot;

/// <summary>
/// Sections of keys and values in the engine's text format:
/// <code>
/// [section]
///
/// key="text"
/// number=1.5
/// list=["a", 2]
/// </code>
/// Values are written as text literals: null, true/false, numbers, "strings", &amp;"names",
/// [arrays], {"dictionaries": 1}, PackedXArray(...), value types such as Vector3(1, 2, 3) and objects
/// (an InputEvent) as Object(InputEventKey,"physical_keycode":72,...) with their plain properties.
/// </summary>
public partial class ConfigFile : RefCounted
{
    private readonly List<(string Name, List<(string Key, Variant Value)> Keys)> _sections = new();

    public ConfigFile() { }

    private List<(string Key, Variant Value)>? Section(string section) =>
        _sections.FirstOrDefault(s => s.Name == section).Keys;

    /// <summary>Sets a value; a null value erases the key (and an emptied section).</summary>
    public void SetValue(string section, string key, Variant value)
    {
        var keys = Section(section);
        if (value.VariantType == Variant.Type.Nil)
        {
            if (keys == null) return;
            keys.RemoveAll(k => k.Key == key);
            if (keys.Count == 0) _sections.RemoveAll(s => s.Name == section);
            return;
        }
        if (keys == null)
        {
            keys = new();
            _sections.Add((section, keys));
        }
        int i = keys.FindIndex(k => k.Key == key);
        if (i >= 0) keys[i] = (key, value);
        else keys.Add((key, value));
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = Section(section);
        if (keys != null)
            foreach (var (k, v) in keys)
                if (k == key) return v;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"ConfigFile: no value for \"{key}\" in section \"{section}\" and no default.");
        return @default;
    }

    public bool HasSection(string section) => Section(section) != null;
    public bool HasSectionKey(string section, string key) => Section(section)?.Any(k => k.Key == key) == true;
    public string[] GetSections() => _sections.Select(s => s.Name).ToArray();

    public string[] GetSectionKeys(string section)
    {
        var keys = Section(section);
        if (keys == null) GD.PushError($"ConfigFile: no section \"{section}\".");
        return keys?.Select(k => k.Key).ToArray() ?? System.Array.Empty<string>();
    }

    public void EraseSection(string section) => _sections.RemoveAll(s => s.Name == section);

    public void EraseSectionKey(string section, string key)
    {
        var keys = Section(section);
        if (keys == null) return;
        keys.RemoveAll(k => k.Key == key);
        if (keys.Count == 0) EraseSection(section);
    }

    public void Clear() => _sections.Clear();

    public Error Save(string path)
    {
        try
        {
            var full = ProjectSettings.GlobalizePath(path);
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) return Error.FileCantOpen;
            File.WriteAllText(full, EncodeToText());
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantWrite; }
    }

    public Error Load(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        string text;
        try { text = File.ReadAllText(full); }
        catch (Exception) { return Error.FileCantRead; }
        return Parse(text);
    }

    public string EncodeToText()
    {
        var sb = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (k, v) in keys) sb.Append(k).Append('=').Append(Write(v.Obj)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Reads the text format; on a malformed line the file is left as read so far and ParseError returned.</summary>
    public Error Parse(string data)
    {
        Clear();
        string section = string.Empty;
        var lines = data.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line.EndsWith(']'))
            {
                section = line[1..^1];
                if (Section(section) == null) _sections.Add((section, new()));
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) return Error.ParseError;
            string key = line[..eq].Trim();
            string value = line[(eq + 1)..];
            while (!Balanced(value) && i + 1 < lines.Length) value += "\n" + lines[++i];
            var reader = new Reader(value);
            object? parsed;
            try { parsed = reader.Value(); }
            catch (FormatException) { return Error.ParseError; }
            SetValue(section, key, Variant.FromObject(parsed));
        }
        return Error.Ok;
    }

    private static bool Balanced(string s)
    {
        int depth = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quoted)
            {
                if (c == '\\') i++;
                else if (c == '"') quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c is '[' or '{' or '(') depth++;
            else if (c is ']' or '}' or ')') depth--;
        }
        return depth <= 0 && !quoted;
    }

    // ---- writing values ----

    private static string Write(object? o) => o switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        long or int or short or byte or uint or ulong => Convert.ToString(o, CultureInfo.InvariantCulture)!,
        Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
        double d => Number(d),
        float f => Number(f),
        string s => Quote(s),
        StringName sn => "&" + Quote(sn.ToString()),
        NodePath np => "^" + Quote(np.ToString()),
        Collections.Array a => "[" + string.Join(", ", a.Select(v => Write(v.Obj))) + "]",
        Collections.Dictionary d => d.Count == 0 ? "{}" : "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key.Obj) + ": " + Write(kv.Value.Obj))) + "\n}",
        byte[] a => "PackedByteArray(" + string.Join(", ", a) + ")",
        int[] a => "PackedInt32Array(" + string.Join(", ", a) + ")",
        long[] a => "PackedInt64Array(" + string.Join(", ", a) + ")",
        float[] a => "PackedFloat32Array(" + string.Join(", ", a.Select(x => Number(x))) + ")",
        double[] a => "PackedFloat64Array(" + string.Join(", ", a.Select(Number)) + ")",
        string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")",
        System.Array a when a.GetType().GetElementType()!.IsValueType && a.GetType().GetElementType()!.Namespace == "Godot" =>
            "Packed" + a.GetType().GetElementType()!.Name + "Array(" + string.Join(", ", a.Cast<object>().Select(Fields)) + ")",
        _ when o.GetType().IsValueType && o.GetType().Namespace == "Godot" => o.GetType().Name + "(" + Fields(o) + ")",
        GodotObject g => "Object(" + g.GetType().Name + string.Concat(g.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
            .Select(p => "," + Quote(Snake(p.Name)) + ":" + Write(p.GetValue(g)))) + ")",
        _ => "null",
    };

    /// <summary>
    /// Object(...) values here carry only public read-write properties of primitive, enum or string
    /// type, named by turning the C# name into snake case (PhysicalKeycode becomes
    /// physical_keycode). Godot's writer stores every stored property of the object.
    /// </summary>
    private static string Snake(string name) =>
        string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    private static IEnumerable<FieldInfo> NumberFields(Type t) =>
        t.GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType.IsPrimitive || f.FieldType.IsValueType && f.FieldType.Namespace == "Godot");

    private static string Fields(object o) => string.Join(", ", NumberFields(o.GetType()).Select(f =>
    {
        var v = f.GetValue(o)!;
        return v is float or double ? Number(Convert.ToDouble(v, CultureInfo.InvariantCulture))
            : v.GetType().IsPrimitive ? Convert.ToString(v, CultureInfo.InvariantCulture)! : Fields(v);
    }));

    private static string Number(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        // This stub writes negative infinity as -inf, unlike Godot 4, which writes inf_neg. A file
        // from Godot that holds inf_neg fails to parse here, because the reader takes inf_neg as a
        // constructor name and then expects '('.
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    private static string Number(float f) =>
        float.IsFinite(f) ? Number(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)) : Number((double)f);

    private static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\t' => "\\t", '\r' => "\\r", _ => c.ToString() });
        return sb.Append('"').ToString();
    }

    // ---- reading values ----

    private sealed class Reader
    {
        private readonly string _s;
        private int _i;

        public Reader(string s) => _s = s;

        private void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
        private char Peek() { Skip(); return _i < _s.Length ? _s[_i] : '\0'; }

        private void Expect(char c)
        {
            if (Peek() != c) throw new FormatException($"expected '{c}' at {_i}");
            _i++;
        }

        public object? Value()
        {
            char c = Peek();
            switch (c)
            {
                case '"': return Str();
                case '&': _i++; return new StringName(Str());
                case '^': _i++; return new NodePath(Str());
                case '[':
                {
                    _i++;
                    var a = new Collections.Array();
                    while (Peek() != ']')
                    {
                        a.Add(Variant.FromObject(Value()));
                        if (Peek() == ',') _i++;
                    }
                    _i++;
                    return a;
                }
                case '{':
                {
                    _i++;
                    var d = new Collections.Dictionary();
                    while (Peek() != '}')
                    {
                        var k = Value();
                        Expect(':');
                        d[Variant.FromObject(k)] = Variant.FromObject(Value());
                        if (Peek() == ',') _i++;
                    }
                    _i++;
                    return d;
                }
            }
            if (c == '-' || c == '+' || c == '.' || char.IsDigit(c)) return Num();
            int start = _i;
            while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
            string word = _s[start.._i];
            switch (word)
            {
                case "null": return null;
                case "true": return true;
                case "false": return false;
                case "inf": return double.PositiveInfinity;
                case "nan": return double.NaN;
                case "": throw new FormatException($"unexpected '{c}' at {_i}");
            }
            Expect('(');
            if (word == "Object") return Object();
            var args = new List<object?>();
            while (Peek() != ')')
            {
                args.Add(Value());
                if (Peek() == ',') _i++;
            }
            _i++;
            return Construct(word, args);
        }

        /// <summary>Object(Class,"property":value,...): a new object of the class with those properties set.</summary>
        private object? Object()
        {
            int start = _i;
            while (_i < _s.Length && _s[_i] != ',' && _s[_i] != ')') _i++;
            var t = typeof(GodotObject).Assembly.GetType("Godot." + _s[start.._i].Trim());
            // Here a class name that is not found gives a null value, and its properties are still
            // read and then dropped. Godot's parser fails with a parse error when it cannot create
            // the class.
            var o = t != null && typeof(GodotObject).IsAssignableFrom(t) ? (GodotObject?)Activator.CreateInstance(t) : null;
            while (Peek() == ',')
            {
                _i++;
                var name = Str();
                Expect(':');
                var v = Value();
                o?.Set(name, Variant.FromObject(v));
            }
            Expect(')');
            return o;
        }

        private string Str()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (_i < _s.Length && _s[_i] != '"')
            {
                char c = _s[_i++];
                if (c == '\\' && _i < _s.Length)
                {
                    char e = _s[_i++];
                    sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
                }
                else sb.Append(c);
            }
            Expect('"');
            return sb.ToString();
        }

        private object Num()
        {
            int start = _i;
            if (_s[_i] is '-' or '+') _i++;
            if (_s.AsSpan(_i).StartsWith("inf")) { _i += 3; return _s[start] == '-' ? double.NegativeInfinity : double.PositiveInfinity; }
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] is '.' or 'e' or 'E' || (_s[_i] is '-' or '+' && _s[_i - 1] is 'e' or 'E'))) _i++;
            var text = _s[start.._i];
            if (text.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw new FormatException($"bad number \"{text}\"");
        }

        private static object? Construct(string type, List<object?> args)
        {
            switch (type)
            {
                case "PackedByteArray": return args.Select(a => Convert.ToByte(a, CultureInfo.InvariantCulture)).ToArray();
                case "PackedInt32Array": return args.Select(a => Convert.ToInt32(a, CultureInfo.InvariantCulture)).ToArray();
                case "PackedInt64Array": return args.Select(a => Convert.ToInt64(a, CultureInfo.InvariantCulture)).ToArray();
                case "PackedFloat32Array": return args.Select(a => Convert.ToSingle(a, CultureInfo.InvariantCulture)).ToArray();
                case "PackedFloat64Array": return args.Select(a => Convert.ToDouble(a, CultureInfo.InvariantCulture)).ToArray();
                case "PackedStringArray": return args.Select(a => a?.ToString() ?? string.Empty).ToArray();
            }
            var numbers = new Queue<object?>(args);
            if (type.StartsWith("Packed") && type.EndsWith("Array"))
            {
                var elem = typeof(GodotObject).Assembly.GetType("Godot." + type[6..^5]);
                if (elem == null) return null;
                var list = new List<object>();
                int per = CountNumbers(elem);
                while (per > 0 && numbers.Count >= per) list.Add(Fill(elem, numbers));
                var arr = System.Array.CreateInstance(elem, list.Count);
                for (int k = 0; k < list.Count; k++) arr.SetValue(list[k], k);
                return arr;
            }
            var t = typeof(GodotObject).Assembly.GetType("Godot." + type);
            // A name that is no value type of this stub gives null here. Godot's parser rejects an
            // unknown constructor with a parse error.
            return t != null && t.IsValueType ? Fill(t, numbers) : null;
        }

        private static int CountNumbers(Type t) => NumberFields(t).Sum(f => f.FieldType.IsPrimitive ? 1 : CountNumbers(f.FieldType));

        private static object Fill(Type t, Queue<object?> numbers)
        {
            object o = Activator.CreateInstance(t)!;
            // Missing numbers become 0 and extra numbers are left unused. For packed arrays, a
            // tail shorter than one element is dropped. Godot's parser fails instead when a
            // constructor gets the wrong number of arguments.
            foreach (var f in NumberFields(t))
                f.SetValue(o, f.FieldType.IsPrimitive
                    ? Convert.ChangeType(numbers.Count > 0 ? numbers.Dequeue() ?? 0 : 0, f.FieldType, CultureInfo.InvariantCulture)
                    : Fill(f.FieldType, numbers));
            return o;
        }
    }
}
