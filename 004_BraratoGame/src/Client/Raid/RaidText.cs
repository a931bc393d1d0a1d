/*
 * Looks up raid-scene UI text by key in an English and a German table and translates the fixed
 * English sentences the server sends. `T` is the single lookup path: it picks the German table
 * when `German` holds and falls back to English, then to the key itself. The static constructor
 * merges the gun-HUD entries into both tables once, before first use. `ServerText` tries four
 * patterns and then a list of fixed prefixes in a set order; it rebuilds any matched sentence from
 * translated keys, and text that matches nothing passes through untouched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Game.Client.Tutorial;

namespace Brarato.Game.Client.Raid;

/// <summary>Raid-scene strings in English and German. The active language is
/// <see cref="TutorialText.Lang"/> (the main menu's toggle). Server-generated
/// sentences (raid end, death, leave) carry no keys — the English wire phrases below
/// are matched and translated on this side into the same German sentences the server
/// writes for German-speaking players.</summary>
public static partial class RaidText
{
    /// <summary>Language override (null = the global TutorialText setting).</summary>
    public static string? LangOverride;

    /// <summary>
    /// Any value other than exactly "de" (case-sensitive) counts as English; a non-null
    /// LangOverride wins over the global setting, even when the global setting is "de".
    /// </summary>
    public static bool German => (LangOverride ?? TutorialText.Lang) == "de";

    /// <summary>Translate into the active language; <paramref name="args"/> fill "{0}" markers.</summary>
    public static string T(string key, params object[] args)
    {
        // When German, a key missing from De falls back to its English entry rather than failing,
        // and a key missing from both returns the key string itself. So T("no.such") yields
        // "no.such", and `MissingGerman` is the way to spot untranslated entries.
        var text = (German && De.TryGetValue(key, out var d) ? d : En.GetValueOrDefault(key)) ?? key;
        // Without args the raw text is returned unformatted, so stray braces in a text are never
        // parsed. The invariant culture keeps numeric formats identical in both languages:
        // "prompt.airlock_cycling" with 1.5 gives "(1.5 s)" in German too, not "(1,5 s)".
        return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    /// <summary>
    /// Server sentences translated by prefix only. The wire prefix is swapped for the translated
    /// key's text and the remainder of the server string is appended unchanged.
    /// </summary>
    static readonly (string Wire, string Key)[] Fixed =
    {
        ("SHIP DESTROYED — you ejected", "eva.ship_destroyed"),
        ("The raid window closed before you extracted. Ship and crew are lost.", "end.raid_over"),
        ("You left the raid from EVA. Your ship was already lost; nothing is recovered.", "leave.eva"),
    };

    // Gun-HUD strings (group names, fire modes, lock and countermeasure labels), added
    // to both tables without replacing existing keys.
    static RaidText()
    {
        // Each tuple is (key, English, German). Static field initializers run before this
        // constructor body, so En and De already exist here, even though they are declared further
        // down.
        foreach (var (key, en, de) in new[]
        {
            ("gun.group", "GROUP {0} · {1}", "GRUPPE {0} · {1}"),
            ("gun.group1", "ALL GUNS", "ALLE GESCHÜTZE"),
            ("gun.group2", "FIXED GUNS", "FESTE GESCHÜTZE"),
            ("gun.group3", "TURRETS", "TÜRME"),
            ("gun.mode_missiles", "MISSILES · {0} left", "RAKETEN · {0} übrig"),
            ("gun.salvo", "Salvo fire: all ready guns together.", "Salvenfeuer: alle bereiten Geschütze zusammen."),
            ("gun.sequential", "Sequential fire: one gun at a time.", "Einzelfeuer: ein Geschütz nach dem anderen."),
            ("gun.salvo_short", "SALVO", "SALVE"),
            ("gun.sequential_short", "SEQUENTIAL", "EINZELFEUER"),
            ("gun.noise", "NOISE {0} [{1}]", "STÖRSENDER {0} [{1}]"),
            ("gun.noise_active", "NOISE ACTIVE {0}s", "STÖRSENDER AKTIV {0}s"),
            ("gun.noise_empty", "No noise charges left.", "Keine Störsender-Ladungen mehr."),
            ("gun.lock_none", "MARK A TARGET [Tab]", "ZIEL MARKIEREN [Tab]"),
            ("gun.lock_nomsl", "NO MISSILES", "KEINE RAKETEN"),
            ("gun.lock_locked", "LOCKED — FIRE", "ERFASST — FEUER"),
            ("gun.lock_cone", "PUT THE TARGET IN THE RING", "ZIEL IN DEN RING"),
            ("gun.lock_wait", "NO LOCK YET — HOLD THE TARGET IN THE RING", "NOCH KEINE ERFASSUNG — ZIEL IM RING HALTEN"),
            ("ship.mode_on", "Ship mode: the mouse steers, {0}/{1} engine telegraph.", "Schiffsmodus: die Maus lenkt, {0}/{1} Maschinentelegraf."),
            ("ship.mode_off", "Expert 6DOF (coupled): the mouse is a rate stick, {0} decouples.", "Experten-6DOF (gekoppelt): die Maus ist ein Steuerknüppel, {0} entkoppelt."),
            ("gun.incoming", "MISSILE ×{0} — [{1}] FLARES  [{2}] NOISE", "RAKETE ×{0} — [{1}] TÄUSCHKÖRPER  [{2}] STÖRSENDER"),
            ("gun.locked_on", "LOCK WARNING ×{0}", "ZIELERFASSUNG DURCH FEIND ×{0}"),
            ("gun.zoom_info", "RANGE {0} m · MAX {1} m · TOF {2} s", "DISTANZ {0} m · MAX {1} m · FLUGZEIT {2} s"),
            ("gun.shield_up", "SHIELD", "SCHILD"),
            ("gun.shield_down", "NO SHIELD", "KEIN SCHILD"),
            ("gun.view_cockpit", "Cockpit view.", "Cockpit-Ansicht."),
            ("gun.view_third", "Third-person view.", "Außenansicht."),
            ("gun.ribbon.hit", "HIT", "TREFFER"),
            ("gun.ribbon.penetration", "PENETRATION", "DURCHSCHLAG"),
            ("gun.ribbon.ricochet", "RICOCHET", "ABPRALLER"),
            ("gun.ribbon.shield", "SHIELD HIT", "SCHILDTREFFER"),
            ("gun.ribbon.moduledestroyed", "MODULE DESTROYED", "MODUL ZERSTÖRT"),
            ("gun.ribbon.fire", "FIRE", "BRAND"),
        })
        {
            // TryAdd keeps an entry already present in the table literal, so a duplicate key here
            // is silently ignored rather than throwing, as Add would.
            En.TryAdd(key, en);
            // Added in the same loop as En, so every gun key gets both languages and
            // `MissingGerman` stays empty for them.
            De.TryAdd(key, de);
        }
    }

    /// <summary>Translate a server-written phrase to the active language (no-op for English).</summary>
    public static string ServerText(string text)
    {
        // English needs no work because the server text is already English; the patterns below are
        // matched only for German.
        if (!German) return text;
        // Tried first so a death sentence is never mistaken for one of the other forms.
        var m = KilledRx().Match(text);
        if (m.Success)
        {
            // The killer clause is optional on the wire; when absent this stays empty and no
            // "Schiff verloren an" sentence is emitted.
            var killer = m.Groups["killer"].Success ? " " + T("death.ship_lost_to", Killer(m.Groups["killer"].Value)) : string.Empty;
            // The cause is looked up as "cause." plus the wire text. Example: "KILLED — oxygen
            // depleted. Ship lost to the environment. Survived 3:05." becomes "GETÖTET —
            // Sauerstoff aufgebraucht. Schiff verloren an die Umgebung. Überlebt 3:05." Anything
            // after the final "Survived …." is dropped.
            return $"{T("death.killed_upper")} — {T("cause." + m.Groups["cause"].Value)}.{killer} {T("death.survived", m.Groups["t"].Value)}";
        }
        // The unmanned and crewed leave sentences share the "You left the raid." prefix and differ
        // in the words after the ship name. Each pattern captures only the ship name and rebuilds
        // the whole German sentence from the key.
        m = LeftUnmannedRx().Match(text);
        // Only the ship name is carried over. The rest of the German sentence comes from
        // "leave.unmanned", so server wording past the matched part is replaced.
        if (m.Success) return T("leave.unmanned", m.Groups["ship"].Value);
        // Checked after the unmanned form; the two cannot both match, because they require
        // different words after the ship name.
        m = LeftCrewedRx().Match(text);
        // Like the unmanned case, only the captured ship name reaches the German "leave.crewed"
        // text.
        if (m.Success) return T("leave.crewed", m.Groups["ship"].Value);
        // Must run before the Fixed loop. Fixed also holds the "SHIP DESTROYED — you ejected"
        // prefix, which would otherwise translate only the prefix and leave the English ship
        // sentence attached.
        m = DestroyedRx().Match(text);
        if (m.Success)
        {
            // Here the killer follows "von", so the environment uses "death.environment_by" ("der
            // Umgebung", dative). The death sentence uses "death.environment" ("die Umgebung")
            // after "an".
            var killer = m.Groups["killer"].Value;
            // Example: "SHIP DESTROYED — you ejected. Kestrel was destroyed by the environment."
            // becomes "SCHIFF ZERSTÖRT — du bist ausgestiegen. Kestrel wurde von der Umgebung
            // zerstört."
            return T("eva.ship_destroyed_full", m.Groups["ship"].Value,
                     killer == "the environment" ? T("death.environment_by") : killer);
        }
        // Ordinal comparison, so the match is exact and independent of the current culture. The
        // first matching prefix wins.
        foreach (var (wire, key) in Fixed)
            if (text.StartsWith(wire, System.StringComparison.Ordinal))
                return T(key) + text[wire.Length..];
        // Unrecognised server text is shown in English rather than dropped.
        return text;
    }

    /// <summary>
    /// Player and ship names pass through as written; only the literal phrase "the environment" is
    /// localised.
    /// </summary>
    static string Killer(string k) => k == "the environment" ? T("death.environment") : k;

    // Wire phrases as the server writes them.
    [System.Text.RegularExpressions.GeneratedRegex(@"^KILLED — (?<cause>[^.]+)\.(?: Ship lost to (?<killer>[^.]+)\.)? Survived (?<t>\d+:\d\d)\.")]
    private static partial System.Text.RegularExpressions.Regex KilledRx();
    /// <summary>
    /// The ship name is captured lazily up to " stays behind unmanned", so a name may itself
    /// contain spaces or periods.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^You left the raid. (?<ship>.+) stays behind unmanned and is lost")]
    private static partial System.Text.RegularExpressions.Regex LeftUnmannedRx();
    /// <summary>
    /// The same prefix as the unmanned form, told apart by the " stays with its crew" continuation.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^You left the raid. (?<ship>.+) stays with its crew")]
    private static partial System.Text.RegularExpressions.Regex LeftCrewedRx();
    /// <summary>
    /// Anchored at both ends, so it only matches the full single-sentence form. A bare "SHIP
    /// DESTROYED — you ejected" falls through to the Fixed prefix list instead.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^SHIP DESTROYED — you ejected\. (?<ship>.+) was destroyed by (?<killer>.+)\.$")]
    private static partial System.Text.RegularExpressions.Regex DestroyedRx();

    /// <summary>Keys with no German entry (should be empty).</summary>
    public static IEnumerable<string> MissingGerman => En.Keys.Where(k => !De.ContainsKey(k));

    /// <summary>
    /// The English texts double as the reference key set. Placeholders such as {0} and {1:0} must
    /// appear in both tables with the same indices, because T passes the same args to whichever
    /// language it picks.
    /// </summary>
    static readonly Dictionary<string, string> En = new()
    {
        ["eva.ship_destroyed"] = "SHIP DESTROYED — you ejected",
        ["eva.ship_destroyed_full"] = "SHIP DESTROYED — you ejected. {0} was destroyed by {1}.",
        ["eva.title"] = "EVA — SUIT LIFE SUPPORT",
        ["eva.suit"] = "SUIT",
        ["eva.oxygen"] = "OXYGEN",
        ["eva.board"] = "Board {0} ({1:0} m): fly to its airlock, [{2}]",
        ["eva.no_ship"] = "No ship in range: wait for your party to pick you up",
        ["eva.give_up"] = "[Hold Backspace] give up — end the raid for you (ship and cargo lost)",
        ["eva.board_marker"] = "BOARD",
        ["fire.no_capture"] = "Click the game window to fly and fire",
        ["fire.no_ship"] = "No ship",
        ["fire.no_weapons"] = "No weapons on this ship",
        ["fire.no_ammo"] = "Out of ammo: load ammo in the hangar or loot some",
        ["fire.overheated"] = "Weapons offline: reactor overheated",
        ["fire.no_power"] = "Weapons offline: no power",
        ["prompt.take_station"] = "[{0}] Take {1} station",
        ["prompt.airlock_cycling"] = "Cycling airlock… keep holding [{0}] ({1:0.0} s)",
        ["prompt.airlock"] = "[Hold {0}] Exit through airlock (EVA)",
        ["prompt.ladder_up"] = "[{0}] Climb up",
        ["prompt.ladder_down"] = "[{0}] Climb down",
        ["prompt.climbing"] = "[{0}]/[{1}] climb   [{2}] let go",
        ["prompt.to_pilot_seat"] = "Walk to the cockpit and press [{0}] to take the pilot seat",
        ["prompt.eva"] = "[{0}] Board through an airlock   [{1}] brake   [Hold Backspace] give up",
        ["prompt.leave_station"] = "[Hold {0}] Leave station",
        ["prompt.spectate"] = "Spectating {0}   [{1}] next squadmate   [{2}] leave to hangar",
        ["spectate.none_left"] = "No squadmates left in the raid.",
        ["salvage.start"] = "Salvaging {0}…",
        ["salvage.marker"] = "SALVAGE",
        ["threat.label"] = "THREAT {0}",
        ["flares.count"] = "FLARES {0}  [{1}]",
        ["flares.none"] = "NO COUNTERMEASURES",
        ["flares.incoming"] = "MISSILE INCOMING ×{0} — [{1}] FLARES",
        ["flares.incoming_nohint"] = "MISSILE INCOMING ×{0} — EVADE",
        ["lock.progress"] = "LOCK {0}%",
        ["holo.title"] = "HULL",
        ["holo.collapsed"] = "HULL [{0}]",
        ["holo.destroyed"] = "{0} DESTROYED",
        ["holo.target"] = "TARGET",
        ["holo.shd_up"] = "UP",
        ["holo.shd_down"] = "DOWN",
        ["end.left"] = "LEFT THE RAID",
        ["end.left_fallback"] = "You left the raid. Without a server answer: if you do not rejoin before the raid ends, your ship and cargo are lost.",
        ["leave.unmanned"] = "You left the raid. {0} stays behind unmanned and is lost when the raid ends (Abandoned), with all modules and cargo aboard. Your blueprint is kept.",
        ["leave.crewed"] = "You left the raid. {0} stays with its crew; whatever they extract is theirs, you get nothing from this raid.",
        ["leave.eva"] = "You left the raid from EVA. Your ship was already lost; nothing is recovered.",
        ["leave.button"] = "Leave raid",
        ["version.title"] = "RAID SERVER VERSION MISMATCH",
        ["version.server_old"] = "Your raid server is outdated ({0}). Restart it from the same build as the game: close the old server window and run tools/play-local.ps1 again (it restarts the server).",
        ["version.client_old"] = "Your game client is older than the raid server ({0}). Update the game (re-export / restart via tools/play-local.ps1) and try again.",
        ["leave.confirm"] = "Leave the raid for good? If you have not extracted: an unmanned ship stays behind and is lost when the raid ends (Abandoned) with all modules and cargo aboard; with crew aboard it stays with them and you get nothing from this raid. Your blueprint is kept. You cannot rejoin.",
        ["leave.tooltip"] = "Leave for good: an unmanned ship stays behind and is lost (Abandoned) with its cargo; your blueprint is kept.",
        ["threat.low"] = "LOW",
        ["threat.moderate"] = "MODERATE",
        ["threat.high"] = "HIGH",
        ["threat.extreme"] = "EXTREME",
        ["death.killed"] = "KILLED",
        ["death.killed_upper"] = "KILLED",
        ["death.ship_lost_to"] = "Ship lost to {0}.",
        ["death.survived"] = "Survived {0}.",
        ["death.environment"] = "the environment",
        ["death.environment_by"] = "the environment",
        ["death.time"] = "Time survived {0}:{1:00}   ·   kills {2}",
        ["death.continue"] = "Continue",
        ["death.spectate"] = "Spectate squad",
        ["cause.gave up in EVA"] = "gave up in EVA",
        ["cause.oxygen depleted"] = "oxygen depleted",
        ["cause.suit destroyed"] = "suit destroyed",
        ["end.extracted"] = "EXTRACTED",
        ["end.killed"] = "KILLED IN ACTION",
        ["end.disconnected"] = "DISCONNECTED",
        ["end.mia"] = "MISSING IN ACTION",
        ["end.raid_over"] = "The raid window closed before you extracted. Ship and crew are lost.",
        ["report.time"] = "Time in raid {0}:{1:00}   ·   kills {2}",
        ["report.cargo"] = "Recovered cargo (delivered to your hangar inventory):",
        ["report.value"] = "Estimated value ₡{0:N0}",
        ["report.lost"] = "Ship and the cargo aboard are lost. Your blueprint is kept: rebuild it in the Ships tab.",
        ["report.hangar"] = "Return to hangar",
        ["report.rejoin"] = "Try to rejoin",
        ["notice.coupled"] = "COUPLED: flight computer holds the throttle-lever velocity.",
        ["notice.decoupled"] = "DECOUPLED: pure Newtonian, thrust only.",
    };

    /// <summary>
    /// Must hold the same keys as En. A key missing here silently shows English through T's
    /// fallback, and `MissingGerman` lists such keys.
    /// </summary>
    static readonly Dictionary<string, string> De = new()
    {
        ["eva.ship_destroyed"] = "SCHIFF ZERSTÖRT — du bist ausgestiegen",
        ["eva.ship_destroyed_full"] = "SCHIFF ZERSTÖRT — du bist ausgestiegen. {0} wurde von {1} zerstört.",
        ["eva.title"] = "EVA — ANZUG-LEBENSERHALTUNG",
        ["eva.suit"] = "ANZUG",
        ["eva.oxygen"] = "SAUERSTOFF",
        ["eva.board"] = "{0} entern ({1:0} m): zur Luftschleuse fliegen, [{2}]",
        ["eva.no_ship"] = "Kein Schiff in Reichweite: warte auf Abholung durch deine Gruppe",
        ["eva.give_up"] = "[Rücktaste halten] aufgeben — Raid für dich beenden (Schiff und Fracht verloren)",
        ["eva.board_marker"] = "ENTERN",
        ["fire.no_capture"] = "Ins Spielfenster klicken, um zu fliegen und zu feuern",
        ["fire.no_ship"] = "Kein Schiff",
        ["fire.no_weapons"] = "Keine Waffen an diesem Schiff",
        ["fire.no_ammo"] = "Keine Munition: im Hangar laden oder erbeuten",
        ["fire.overheated"] = "Waffen offline: Reaktor überhitzt",
        ["fire.no_power"] = "Waffen offline: keine Energie",
        ["prompt.take_station"] = "[{0}] Station {1} übernehmen",
        ["prompt.airlock_cycling"] = "Luftschleuse arbeitet… [{0}] gedrückt halten ({1:0.0} s)",
        ["prompt.airlock"] = "[{0} halten] Durch die Luftschleuse aussteigen (EVA)",
        ["prompt.ladder_up"] = "[{0}] Hinaufklettern",
        ["prompt.ladder_down"] = "[{0}] Hinunterklettern",
        ["prompt.climbing"] = "[{0}]/[{1}] klettern   [{2}] loslassen",
        ["prompt.to_pilot_seat"] = "Geh ins Cockpit und drücke [{0}], um den Pilotensitz zu übernehmen",
        ["prompt.eva"] = "[{0}] Durch eine Luftschleuse einsteigen   [{1}] bremsen   [Rücktaste halten] aufgeben",
        ["prompt.leave_station"] = "[{0} halten] Station verlassen",
        ["prompt.spectate"] = "Zuschauen: {0}   [{1}] nächstes Gruppenmitglied   [{2}] zum Hangar",
        ["spectate.none_left"] = "Keine Gruppenmitglieder mehr im Raid.",
        ["salvage.start"] = "Berge {0}…",
        ["salvage.marker"] = "BERGUNG",
        ["threat.label"] = "BEDROHUNG {0}",
        ["flares.count"] = "TÄUSCHKÖRPER {0}  [{1}]",
        ["flares.none"] = "KEINE GEGENMASSNAHMEN",
        ["flares.incoming"] = "RAKETE IM ANFLUG ×{0} — [{1}] TÄUSCHKÖRPER",
        ["flares.incoming_nohint"] = "RAKETE IM ANFLUG ×{0} — AUSWEICHEN",
        ["lock.progress"] = "ZIELERFASSUNG {0}%",
        ["holo.title"] = "RUMPF",
        ["holo.collapsed"] = "RUMPF [{0}]",
        ["holo.destroyed"] = "{0} ZERSTÖRT",
        ["holo.target"] = "ZIEL",
        ["holo.shd_up"] = "AKTIV",
        ["holo.shd_down"] = "AUS",
        ["end.left"] = "RAID VERLASSEN",
        ["end.left_fallback"] = "Du hast den Raid verlassen. Ohne Serverantwort gilt: trittst du nicht vor Raid-Ende wieder bei, sind Schiff und Fracht verloren.",
        ["leave.unmanned"] = "Du hast den Raid verlassen. {0} bleibt unbemannt zurück und geht bei Raid-Ende verloren (aufgegeben), mit allen Modulen und der Fracht. Dein Bauplan bleibt.",
        ["leave.crewed"] = "Du hast den Raid verlassen. {0} bleibt bei seiner Crew; was sie extrahiert, gehört ihr, du erhältst aus diesem Raid nichts.",
        ["leave.eva"] = "Du hast den Raid aus dem EVA verlassen. Dein Schiff war bereits verloren; nichts wird geborgen.",
        ["leave.button"] = "Raid verlassen",
        ["version.title"] = "RAID-SERVER-VERSION PASST NICHT",
        ["version.server_old"] = "Dein Raid-Server ist veraltet ({0}). Starte ihn aus demselben Build wie das Spiel neu: altes Serverfenster schließen und tools/play-local.ps1 erneut ausführen (startet den Server neu).",
        ["version.client_old"] = "Dein Spiel ist älter als der Raid-Server ({0}). Spiel aktualisieren (neu exportieren / über tools/play-local.ps1 starten) und erneut versuchen.",
        ["leave.confirm"] = "Den Raid endgültig verlassen? Ohne Extraktion gilt: ein unbemanntes Schiff bleibt zurück und geht bei Raid-Ende verloren (aufgegeben), mit allen Modulen und der Fracht; mit Crew an Bord bleibt es bei ihr und du erhältst aus diesem Raid nichts. Dein Bauplan bleibt. Kein Wiedereinstieg.",
        ["leave.tooltip"] = "Endgültig verlassen: ein unbemanntes Schiff bleibt zurück und geht verloren (aufgegeben), samt Fracht; dein Bauplan bleibt.",
        ["threat.low"] = "GERING",
        ["threat.moderate"] = "MITTEL",
        ["threat.high"] = "HOCH",
        ["threat.extreme"] = "EXTREM",
        ["death.killed"] = "GETÖTET",
        ["death.killed_upper"] = "GETÖTET",
        ["death.ship_lost_to"] = "Schiff verloren an {0}.",
        ["death.survived"] = "Überlebt {0}.",
        ["death.environment"] = "die Umgebung",
        ["death.environment_by"] = "der Umgebung",
        ["death.time"] = "Überlebt {0}:{1:00}   ·   Abschüsse {2}",
        ["death.continue"] = "Weiter",
        ["death.spectate"] = "Gruppe zuschauen",
        ["cause.gave up in EVA"] = "im EVA aufgegeben",
        ["cause.oxygen depleted"] = "Sauerstoff aufgebraucht",
        ["cause.suit destroyed"] = "Anzug zerstört",
        ["end.extracted"] = "EXTRAHIERT",
        ["end.killed"] = "IM EINSATZ GETÖTET",
        ["end.disconnected"] = "VERBINDUNG GETRENNT",
        ["end.mia"] = "IM EINSATZ VERMISST",
        ["end.raid_over"] = "Das Raid-Fenster hat sich vor deiner Extraktion geschlossen. Schiff und Crew sind verloren.",
        ["report.time"] = "Zeit im Raid {0}:{1:00}   ·   Abschüsse {2}",
        ["report.cargo"] = "Geborgene Fracht (ins Hangar-Inventar geliefert):",
        ["report.value"] = "Geschätzter Wert ₡{0:N0}",
        ["report.lost"] = "Schiff und Fracht an Bord sind verloren. Dein Bauplan bleibt: im Schiffe-Tab neu bauen.",
        ["report.hangar"] = "Zurück zum Hangar",
        ["report.rejoin"] = "Erneut beitreten",
        ["notice.coupled"] = "GEKOPPELT: der Flugcomputer hält die Geschwindigkeit des Schubhebels.",
        ["notice.decoupled"] = "ENTKOPPELT: rein newtonsch, nur Schub.",
    };
}
