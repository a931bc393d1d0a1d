// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The engine's string helpers that the game calls.</summary>
public static class StringExtensions
{
    /// <summary>Wildcard match of the whole string: '*' any run of characters, '?' any one character.</summary>
    public static bool Match(this string instance, string expr) => WildMatch(instance, 0, expr, 0, false);
    public static bool MatchN(this string instance, string expr) => WildMatch(instance, 0, expr, 0, true);

    private static bool WildMatch(string s, int si, string p, int pi, bool ignoreCase)
    {
        while (pi < p.Length)
        {
            char c = p[pi];
            if (c == '*')
            {
                for (int k = si; k <= s.Length; k++)
                    if (WildMatch(s, k, p, pi + 1, ignoreCase)) return true;
                return false;
            }
            if (si >= s.Length) return false;
            if (c != '?' && (ignoreCase ? char.ToLowerInvariant(c) != char.ToLowerInvariant(s[si]) : c != s[si])) return false;
            si++;
            pi++;
        }
        return si == s.Length;
    }

    /// <summary>The path without its extension ("a/b.glb" → "a/b").</summary>
    public static string GetBaseName(this string instance)
    {
        int dot = instance.LastIndexOf('.');
        int slash = instance.LastIndexOf('/');
        return dot > slash ? instance[..dot] : instance;
    }

    /// <summary>The file part of a path ("res://a/b.glb" → "b.glb").</summary>
    public static string GetFile(this string instance)
    {
        int slash = instance.LastIndexOf('/');
        return slash < 0 ? instance : instance[(slash + 1)..];
    }

    public static string GetExtension(this string instance)
    {
        var file = instance.GetFile();
        int dot = file.LastIndexOf('.');
        return dot < 0 ? string.Empty : file[(dot + 1)..];
    }
}
