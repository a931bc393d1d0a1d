using System;
using System.IO;

namespace Brarato.Client;

/// <summary>Per-machine identity: a stable token (32 random bytes as lowercase hex) and a default player name.
/// Both are stored in user data and reused on later runs.</summary>
public static class Identity
{
    private static string Folder => Godot.OS.GetUserDataDir();

    public static string Token() => ReadOrCreate("token.txt", () => Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));

    /// <summary>
    /// The upper bound is exclusive, so names run from Player-1000 to Player-9998.
    /// </summary>
    public static string DefaultName() => ReadOrCreate("name.txt", () => $"Player-{Random.Shared.Next(1000, 9999)}");

    private static string ReadOrCreate(string file, System.Func<string> create)
    {
        string path = Path.Combine(Folder, file);
        if (File.Exists(path))
        {
            string value = File.ReadAllText(path).Trim();
            // A blank or whitespace-only file counts as missing, so a fresh value is generated and
            // written over it.
            if (value.Length > 0) return value;
        }
        string generated = create();
        Directory.CreateDirectory(Folder);
        File.WriteAllText(path, generated);
        return generated;
    }
}
