using System;
using System.Security.Cryptography;
using System.Text;

namespace Brarato.Net;

/// <summary>a name's secret, independent of which world is being played. Signing in again
/// as the same name has to give the same secret, or the game would have nobody to say
/// has come back.</summary>
public static class SignIn
{
    private const int Iterations = 100_000;

    /// <summary>the secret for a name and password. An empty password has no secret —
    /// a server that takes passwords turns people away, one that doesn't remembers no one.
    /// The secret is the same whatever case the name is typed in.</summary>
    public static string KeyFor(string name, string password)
    {
        if (string.IsNullOrEmpty(password)) return "";
        // Trimming and lowering give " Ann" and "ann" the same key, and the prefix keeps this salt
        // apart from other uses of the name.
        byte[] salt = Encoding.UTF8.GetBytes("BRARATO sign-in:" + name.Trim().ToLowerInvariant());
        // Changing the iterations or length changes every key, so returning names would stop
        // matching; 32 bytes give 64 hex characters.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return Convert.ToHexStringLower(hash);
    }
}
