using System.Globalization;
using Brarato.Game.Client.Tutorial;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// The game's UI text: the English string is the message key, German comes from a translation
/// registered with the TranslationServer, and the active language is TutorialText.Lang.
/// Other tables (research, admin) register their own translations beside this one.
/// </summary>
public static class Loc
{
    private static bool _registered;

    /// <summary>Registers the game's German table once, then applies the chosen language.</summary>
    public static void Init()
    {
        if (!_registered)
        {
            _registered = true;
            var de = new Translation { Locale = "de" };
            foreach (var (en, german) in De)
            {
                de.AddMessage(en, german);
                // All-caps labels translate too, upper-cased by German rules.
                de.AddMessage(en.ToUpper(CultureInfo.InvariantCulture), german.ToUpper(CultureInfo.GetCultureInfo("de")));
            }
            TranslationServer.AddTranslation(de);
        }
        Apply();
    }

    /// <summary>Switches the TranslationServer to the current language; open controls re-translate.</summary>
    public static void Apply() => TranslationServer.SetLocale(TutorialText.Lang);

    /// <summary>The text in the current language; an unknown text comes back unchanged.</summary>
    public static string T(string text) => string.IsNullOrEmpty(text) ? text ?? string.Empty : TranslationServer.Translate(text).ToString();

    /// <summary>Translates the format string, then fills it in the current culture.</summary>
    public static string F(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(format), args);

    private static readonly (string En, string German)[] De =
    {
        ("Done.", "Erledigt."), ("Done", "Fertig"), ("Ready", "Bereit"), ("Locked", "Gesperrt"),
        ("Door", "Tür"), ("Wall", "Wand"), ("SAVED", "GESPEICHERT"), ("Reset to defaults?", "Auf Standard zurücksetzen?"),
        ("All {0} settings return to their defaults. This cannot be undone.", "Alle Einstellungen unter {0} werden zurückgesetzt. Das lässt sich nicht rückgängig machen."),
        ("{0}: defaults restored.", "{0}: Standard wiederhergestellt."),
        ("no trades in 24 h", "keine Abschlüsse in 24 h"), ("min", "min"), ("avg", "Ø"), ("max", "max"),
        ("just now", "gerade eben"), ("expired", "abgelaufen"), ("power", "Energie"), ("auto", "auto"),
    };
}
