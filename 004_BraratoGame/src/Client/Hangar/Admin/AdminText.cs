using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar.Admin;

/// <summary>
/// The console's strings, registered as a German translation beside the game's own English ones.
/// Fixed strings in the admin screens go through these keys instead of bare literals, so the client
/// auto-translate pass does not guess (and mangle) what the team wrote — e.g. "GRANT" is taken as a
/// license plate. English is the fallback when a key is missing.
/// </summary>
public static class AdminText
{
    private static bool _done;

    public static void Register()
    {
        // Registration runs only once, because a second call would add another "de" translation.
        if (_done) return;
        _done = true;
        // The English texts themselves are the message keys, and English is used wherever a key
        // has no entry.
        var de = new Translation { Locale = "de" };
        foreach (var (key, german) in De)
        {
            de.AddMessage(key, german);
            // AdminRows uppercases known action words, so translated keys must cover the shouting form too
            var shouting = key.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // This skips keys that are unchanged by uppercasing, so no message is added twice.
            if (shouting != key)
                de.AddMessage(shouting, german.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("de")));
        }
        // The messages take effect only once the translation is added to the server. Which locale
        // is active is decided elsewhere.
        TranslationServer.AddTranslation(de);

    }

    /// <summary>
    /// Keys must stay unique. Different keys may share a German text, as "Abandon" and "Cancel"
    /// both map to "Abbrechen".
    /// </summary>
    private static readonly (string Key, string German)[] De =
    {
        ("Administration", "Administration"), ("Players", "Spieler"), ("Live Ops", "Live-Betrieb"),
        ("Economy", "Wirtschaft"), ("Galactic War", "Galaktischer Krieg"), ("Audit log", "Audit-Protokoll"),
        ("Search players…", "Spieler suchen…"), ("Search", "Suchen"), ("Refresh", "Aktualisieren"),
        ("Profile", "Profil"), ("Inventory", "Inventar"), ("Ships", "Schiffe"), ("Raids", "Raids"),
        ("Grant", "Gewähren"), ("Revoke", "Entziehen"), ("Ban", "Sperren"), ("Unban", "Entsperren"),
        ("Kick", "Trennen"), ("Reason (required)", "Begründung (Pflicht)"), ("Item", "Gegenstand"),
        ("Credits", "Credits"), ("Quantity", "Menge"), ("Duration", "Dauer"), ("Permanent", "Dauerhaft"),
        ("hours", "Stunden"), ("days", "Tage"),
        ("Raid servers", "Raid-Server"), ("Running raids", "Laufende Raids"), ("Matchmaking queues", "Matchmaking-Warteschlangen"),
        ("Drain", "Leeren"), ("Disable", "Deaktivieren"), ("Enable", "Aktivieren"), ("Abandon", "Abbrechen"),
        ("Status", "Status"), ("Version", "Version"), ("Load", "Last"), ("Heartbeat", "Heartbeat"),
        ("Waiting", "Wartend"), ("Wait time", "Wartezeit"),
        ("Circulation", "Umlauf"), ("Market volume", "Marktvolumen"), ("Anomalies", "Auffälligkeiten"),
        ("Top earners", "Top-Verdiener"), ("Campaign", "Kampagne"),
        ("Events", "Ereignisse"), ("Filter", "Filter"), ("Actor", "Akteur"), ("Action", "Aktion"),
        ("Target", "Ziel"), ("Time", "Zeit"), ("Details", "Details"),
        ("Not available on this server yet.", "Auf diesem Server noch nicht verfügbar."),
        ("Select a player.", "Spieler auswählen."), ("A reason is required.", "Eine Begründung ist erforderlich."),
        ("Banned", "Gesperrt"), ("Online", "Online"), ("Offline", "Offline"), ("Role", "Rolle"),
        ("Created", "Erstellt"), ("Last seen", "Zuletzt gesehen"), ("Staff only", "Nur für Team"),
        ("Confirm", "Bestätigen"), ("Cancel", "Abbrechen"),
        ("Grant items or credits", "Gegenstände oder Credits gewähren"),
        ("Revoke items or credits", "Gegenstände oder Credits entziehen"), ("Ban player", "Spieler sperren"),
        ("Unban player", "Spieler entsperren"), ("Kick player", "Spieler trennen"), ("Drain server", "Server leeren"),
        ("Disable server", "Server deaktivieren"), ("Abandon raid", "Raid abbrechen"),
        ("Ships return to their owners unchanged (technical failure rules).", "Schiffe gehen unverändert an ihre Besitzer zurück (Regeln für technische Fehler)."),
        ("No new raids are assigned; running raids finish.", "Keine neuen Raids; laufende Raids laufen zu Ende."),
        ("Done.", "Erledigt."),
        ("Loading…", "Lädt…"), ("No results.", "Keine Ergebnisse."), ("Moderator", "Moderator"), ("Admin", "Admin"),
    };
}
