/*
 * Supplies every localized string for the tutorial, the controls reference and related menus, in
 * English or German. The language is recomputed on each read of Lang: a command-line argument
 * wins, a test run forces English, and otherwise the saved UI preference decides. T looks the key
 * up in the German table when German is active, falls back to the English table and then to the
 * key itself, and then replaces each {key:action} placeholder with that action's current binding
 * from GameSettings. The two dictionaries are static and built once, on first use of the class,
 * and nothing here modifies them afterwards.
 */
using System;
using System.Collections.Generic;
using Godot;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Tutorial;

/// <summary>
/// The whole in-game manual: a short guided tutorial plus a quick controls reference, in English
/// and German. Both languages carry the same keys (s&lt;step&gt;.title / s&lt;step&gt;.body,
/// act.&lt;action&gt;, grp.&lt;group&gt;). "{key:weapon_group_1}" inside a text expands to the
/// current binding of that action, so a rebinding never makes the text lie.
/// </summary>
public static class TutorialText
{
    /// <summary>
    /// Language codes offered to callers. The Lang getter only ever returns one of these two
    /// values, so any other code that is stored or passed on the command line reads back as "en".
    /// </summary>
    public static readonly string[] Languages = { "en", "de" };

    /// <summary>
    /// Nothing is cached. Each get re-reads Args and UiPrefs, so a change to the stored preference
    /// shows up on the very next lookup.
    /// </summary>
    public static string Lang
    {
        // Precedence is: the --lang argument if Args.Get yields non-null, else "en" when --test is
        // present, else the "language" preference defaulting to "en". The result is then collapsed
        // so that only an exact, case-sensitive "de" selects German. For example, --lang DE or
        // --lang fr both give "en", and a stored "de" gives "de" only when neither argument is
        // present.
        get => ((Args.Get("--lang") ?? (Args.Has("--test") ? "en" : UiPrefs.GetString("language", "en"))) == "de") ? "de" : "en";
        // Stores the value as given, without normalizing it, and then calls Loc.Apply. Because the
        // getter checks --lang and --test first, a value set here has no effect on Lang while
        // either argument is present in the session.
        set { UiPrefs.Set("language", value); Loc.Apply(); }
    }

    /// <summary>
    /// Resolves a key to display text. It checks German first when Lang is "de", then English, then
    /// returns the key itself, so a missing entry shows up on screen as its raw key, such as
    /// "act.unknown", rather than as null. Only {key:...} placeholders are expanded. Format slots
    /// such as "{0} / {1}" in nav.step come back unchanged.
    /// </summary>
    public static string T(string key)
    {
        // The parenthesized conditional yields null both when German is inactive and when the
        // German table lacks the key. In either case the English table is tried next, and
        // GetValueOrDefault returns null for a missing key so the final ?? can fall back to the
        // key string.
        string s = (Lang == "de" && De.TryGetValue(key, out var de) ? de : null) ?? En.GetValueOrDefault(key) ?? key;
        // {key:action_name} renders as the action's current binding in square brackets.
        int open;
        // Each pass searches again from the start of the already rewritten string, with ordinal
        // comparison, and replaces the first remaining placeholder. One placeholder is removed per
        // pass until none is left.
        while ((open = s.IndexOf("{key:", StringComparison.Ordinal)) >= 0)
        {
            // The closing brace is searched from the opening position, so the first '}' after
            // "{key:" ends the action name, even if another placeholder starts in between.
            int close = s.IndexOf('}', open);
            // An unclosed placeholder stops all expansion. That placeholder and any placeholders
            // after it stay in the text as written.
            if (close < 0) break;
            // The offset 5 is the length of "{key:". For "Hold {key:boost} now", open is 5 and
            // close is 15, so Substring(10, 5) gives "boost".
            string action = s.Substring(open + 5, close - open - 5);
            // Splices the binding text between square brackets in place of the whole placeholder,
            // braces included, so the example above becomes "Hold [" + EventText("boost") + "]
            // now". Literal bracketed text already in a string, such as "[Backspace]" in s8.body,
            // has no "{key:" prefix and is left alone.
            s = s[..open] + "[" + GameSettings.EventText(action) + "]" + s[(close + 1)..];
        }
        // The returned string is a fresh result on every call. Bindings are looked up at call
        // time, so callers that keep the text must call T again after a rebinding to show the new
        // keys.
        return s;
    }

    /// <summary>
    /// English table, and the fallback for every lookup, including German lookups that miss. Keys
    /// fall into menu/prompt/nav/controls labels, tutorial steps s1 to s9 as title/body pairs,
    /// act.&lt;action&gt; labels for the controls reference and grp.&lt;group&gt; headings. Each
    /// action name inside a {key:...} placeholder is passed verbatim to GameSettings.EventText, so
    /// renaming an action requires editing both tables' body texts as well.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["menu.howto"] = "HOW TO PLAY", ["menu.controls"] = "CONTROLS",
        ["prompt.title"] = "Welcome to Starfall Dominion", ["prompt.body"] = "Show the short tutorial? It takes about two minutes and you can reopen it any time from HOW TO PLAY.",
        ["prompt.yes"] = "Show tutorial", ["prompt.later"] = "Later",
        ["nav.next"] = "Next  >", ["nav.back"] = "<  Back", ["nav.skip"] = "Skip tutorial", ["nav.done"] = "Finish", ["nav.step"] = "STEP {0} / {1}",
        ["controls.title"] = "Controls", ["controls.tag"] = "current bindings · F1 in a raid", ["controls.close"] = "Close",

        ["s1.title"] = "Your hangar and your ship",
        ["s1.body"] = "The 3D ship in the middle is your current selection. Drag to orbit, wheel to zoom, click a module to inspect it. The card on the right shows its state: BLUEPRINT, BUILT or READY FOR DEPLOYMENT.",
        ["s2.title"] = "Shipbuilder basics",
        ["s2.body"] = "Pick a module in the palette, click a face of the ship to attach it, rotate with R / T / Y. Engineering overlays (F1–F7) show thrust, power, heat and crew paths on the ship. Fix every red issue chip to make the design valid.",
        ["s3.title"] = "Build a ship from a blueprint",
        ["s3.body"] = "A valid blueprint becomes a real ship when you own all its parts. The bill of materials shows what is missing; craft it, buy it from traders or the market, then press BUILD SHIP.",
        ["s4.title"] = "Party and deploy",
        ["s4.body"] = "Deploy solo or with friends: create a party, share the code, and each player either flies an own ship or takes a crew seat (gunner, engineer, sensor) on a party ship. Everyone readies up, then the leader queues for a raid.",
        ["s5.title"] = "Flying: ship mode",
        ["s5.body"] = "You command your ship like a warship. The MOUSE STEERS: point where you want to go (the small ring) and the flight computer brings the nose round with the ship's real thrusters, so heavy ships turn slowly. " +
            "hold {key:thrust_forward} / {key:thrust_back} to accelerate / slow down (the throttle stays where you let go; back past zero = astern), " +
            "{key:strafe_left} / {key:strafe_right} move sideways, {key:roll_left} / {key:roll_right} roll, {key:strafe_up} / {key:strafe_down} rise / sink, {key:boost} boost; released, the ship levels itself. " +
            "Hold {key:free_look} to look around without turning, hold {key:gun_zoom} to zoom. Experts: {key:toggle_ship_mode} switches to full 6DOF ({key:toggle_flight_mode} coupled / decoupled).",
        ["s6.title"] = "Combat and loot",
        ["s6.body"] = "As pilot you fire straight ahead: {key:fire_primary} fires the guns along the nose (the reticle). " +
            "Mark a target with {key:target_next} or a {key:free_look} tap; the red ring shows where to put the nose so the shots meet it. " +
            "Your starter carries a missile pod (2 missiles on the Dart, 4 on the Bastion; DEPLOY reloads it from your stash): keep the target in the ring around the nose until LOCKED, then {key:fire_secondary} launches a missile. " +
            "Gunners at a gun station aim their turrets freely. " +
            "Drop flares with {key:countermeasures} against incoming missiles, ping sensors with {key:sensor_ping}. " +
            "Pull containers in with the tractor beam {key:tractor} and open loot with {key:loot}; cargo space is limited by your cargo modules.",
        ["s7.title"] = "Extraction",
        ["s7.body"] = "Loot only counts when you get out. Fly to an extraction gate and charge the jump drive with {key:extract}; small hits delay the charge by a few seconds, heavy damage (3 % of your hull) or leaving the zone resets it. The raid map {key:map} shows the gates.",
        ["s8.title"] = "Risk: what you can lose",
        ["s8.body"] = "If your ship is destroyed or you fail to extract, the ship and its cargo are lost. Your hangar inventory, blueprints and credits stay safe. A crew member can go EVA ({key:leave_seat}) and still extract; adrift in EVA, hold [Backspace] to give up, or leave the raid via the menu {key:pause_menu}.",
        ["s9.title"] = "Progression",
        ["s9.body"] = "Refine loot into parts in Crafting, trade with faction traders, sell to other pilots on the Market, and push your faction's influence in the Galactic War with every raid.",

        ["act.thrust_forward"] = "Accelerate / thrust fwd", ["act.thrust_back"] = "Slow down / thrust back",
        ["act.strafe_left"] = "Strafe left (sidestep)", ["act.strafe_right"] = "Strafe right (sidestep)",
        ["act.strafe_up"] = "Rise / strafe up / jump", ["act.strafe_down"] = "Sink / strafe down / crouch",
        ["act.roll_left"] = "Roll left (expert 6DOF)", ["act.roll_right"] = "Roll right (expert 6DOF)",
        ["act.toggle_ship_mode"] = "Ship mode / expert 6DOF", ["act.boost"] = "Boost / afterburner / sprint",
        ["act.fire_primary"] = "Fire guns (straight ahead)", ["act.fire_secondary"] = "Fire missiles (on lock)",
        ["act.toggle_flight_mode"] = "Coupled / decoupled", ["act.toggle_rotation_assist"] = "Rotation assist",
        ["act.brake"] = "Brake (expert 6DOF)", ["act.gun_zoom"] = "Zoom (hold)",
        ["act.toggle_contacts"] = "Contacts list",
        ["act.interact"] = "Interact / use", ["act.leave_seat"] = "Leave seat / EVA",
        ["act.tractor"] = "Tractor beam", ["act.extract"] = "Jump drive (extract)", ["act.loot"] = "Loot / inventory",
        ["act.free_look"] = "Free look (hold) / tap: mark", ["act.target_next"] = "Target nearest / next (Shift: previous)",
        ["act.sensor_ping"] = "Sensor ping", ["act.countermeasures"] = "Countermeasures (flares)",
        ["act.fine_aim"] = "Fine aim (hold, expert 6DOF)",
        ["act.weapon_group_1"] = "Weapon group: all guns", ["act.weapon_group_2"] = "Weapon group: fixed guns", ["act.weapon_group_3"] = "Weapon group: turrets",
        ["act.fire_mode"] = "Salvo / sequential", ["act.camera_view"] = "Third person / cockpit",
        ["act.countermeasure_noise"] = "Noise (ECM burst)", ["act.map"] = "Raid map", ["act.pause_menu"] = "Menu",
        ["grp.flight"] = "FLIGHT", ["grp.combat"] = "COMBAT & SENSORS", ["grp.crew"] = "CREW & LOOT", ["grp.ui"] = "INTERFACE", ["grp.drones"] = "DRONES (drone station)", ["grp.systems"] = "SYSTEMS",
        ["act.toggle_hologram"] = "Ship hologram (collapse)",
        ["act.drone_launch"] = "Launch drones", ["act.drone_attack"] = "Drones: attack locked target",
        ["act.drone_defend"] = "Drones: defend ship", ["act.drone_salvage"] = "Drones: salvage nearest wreck",
        ["act.drone_repair"] = "Drones: repair own ship", ["act.drone_scout"] = "Drones: scout ahead",
        ["act.drone_recall"] = "Drones: recall",
        ["act.mine"] = "Mining laser on / off", ["act.tow"] = "Tow link (again: release)",
        ["act.emergency_repair"] = "Emergency repair", ["act.emergency_jump"] = "Emergency jump (double fuel)",
        ["act.jammer"] = "Jammer on / off",
    };

    /// <summary>
    /// German table, consulted only when Lang is exactly "de". Any key absent here silently shows
    /// the English text instead. Its keys and {key:...} placeholders mirror the English table, so a
    /// new entry needs adding in both places to be translated.
    /// </summary>
    private static readonly Dictionary<string, string> De = new()
    {
        ["menu.howto"] = "SPIELANLEITUNG", ["menu.controls"] = "STEUERUNG",
        ["prompt.title"] = "Willkommen bei Starfall Dominion", ["prompt.body"] = "Kurzes Tutorial anzeigen? Es dauert etwa zwei Minuten und ist jederzeit über SPIELANLEITUNG erreichbar.",
        ["prompt.yes"] = "Tutorial zeigen", ["prompt.later"] = "Später",
        ["nav.next"] = "Weiter  >", ["nav.back"] = "<  Zurück", ["nav.skip"] = "Tutorial überspringen", ["nav.done"] = "Fertig", ["nav.step"] = "SCHRITT {0} / {1}",
        ["controls.title"] = "Steuerung", ["controls.tag"] = "aktuelle Belegung · F1 im Raid", ["controls.close"] = "Schließen",

        ["s1.title"] = "Dein Hangar und dein Schiff",
        ["s1.body"] = "Das 3D-Schiff in der Mitte ist deine aktuelle Auswahl. Ziehen zum Drehen, Mausrad zum Zoomen, Klick auf ein Modul zum Untersuchen. Die Karte rechts zeigt den Zustand: BLAUPAUSE, GEBAUT oder EINSATZBEREIT.",
        ["s2.title"] = "Schiffbau-Grundlagen",
        ["s2.body"] = "Wähle ein Modul in der Palette, klicke auf eine Fläche des Schiffs zum Anbauen, drehe mit R / T / Y. Technik-Overlays (F1–F7) zeigen Schub, Energie, Hitze und Crew-Wege direkt am Schiff. Behebe alle roten Hinweise, damit der Entwurf gültig wird.",
        ["s3.title"] = "Ein Schiff aus einer Blaupause bauen",
        ["s3.body"] = "Eine gültige Blaupause wird zum echten Schiff, wenn du alle Teile besitzt. Die Stückliste zeigt, was fehlt: herstellen, bei Händlern oder auf dem Markt kaufen, dann SCHIFF BAUEN drücken.",
        ["s4.title"] = "Gruppe und Einsatz",
        ["s4.body"] = "Allein oder mit Freunden: Gruppe erstellen, Code teilen, und jeder fliegt ein eigenes Schiff oder übernimmt einen Crew-Platz (Schütze, Ingenieur, Sensorik) auf einem Gruppenschiff. Alle melden sich bereit, dann startet der Anführer die Suche.",
        ["s5.title"] = "Fliegen: Schiffsmodus",
        ["s5.body"] = "Du führst dein Schiff wie ein Kriegsschiff. DIE MAUS LENKT: zeig, wohin du willst (der kleine Ring), und der Bordrechner dreht den Bug mit den echten Triebwerken dorthin, schwere Schiffe drehen also langsam. " +
            "{key:thrust_forward} / {key:thrust_back} gedrückt halten beschleunigt / bremst (der Schub bleibt, wo du loslässt; unter null = rückwärts), " +
            "{key:strafe_left} / {key:strafe_right} seitlich bewegen, {key:roll_left} / {key:roll_right} rollen, {key:strafe_up} / {key:strafe_down} steigen / sinken, {key:boost} Boost; losgelassen richtet sich das Schiff selbst waagerecht aus. " +
            "{key:free_look} halten zum Umsehen ohne zu drehen, {key:gun_zoom} halten zum Zoomen. Für Profis: {key:toggle_ship_mode} schaltet auf volle 6 Freiheitsgrade ({key:toggle_flight_mode} gekoppelt / entkoppelt).",
        ["s6.title"] = "Kampf und Beute",
        ["s6.body"] = "Als Pilot schießt du geradeaus: {key:fire_primary} feuert die Bordwaffen entlang des Bugs (das Fadenkreuz). " +
            "Ziel mit {key:target_next} oder kurz {key:free_look} markieren; der rote Ring zeigt, wohin der Bug muss, damit die Schüsse treffen. " +
            "Dein Starterschiff hat eine Raketenkapsel (2 Raketen auf der Dart, 4 auf der Bastion; DEPLOY lädt aus deinem Lager nach): halte das Ziel im Ring um den Bug, bis ERFASST erscheint, dann startet {key:fire_secondary} eine Rakete. " +
            "Schützen an einer Geschützstation richten ihre Türme frei aus. " +
            "Mit {key:countermeasures} Täuschkörper gegen anfliegende Raketen werfen, Sensor-Ping mit {key:sensor_ping}. " +
            "Container mit dem Traktorstrahl {key:tractor} heranziehen und mit {key:loot} plündern; der Laderaum hängt von deinen Frachtmodulen ab.",
        ["s7.title"] = "Extraktion",
        ["s7.body"] = "Beute zählt erst, wenn du entkommst. Fliege zu einem Extraktionstor und lade den Sprungantrieb mit {key:extract}; kleine Treffer verzögern die Ladung um ein paar Sekunden, schwerer Schaden (3 % der Hülle) oder das Verlassen der Zone setzt sie zurück. Die Karte {key:map} zeigt die Tore.",
        ["s8.title"] = "Risiko: was du verlieren kannst",
        ["s8.body"] = "Wird dein Schiff zerstört oder schaffst du die Extraktion nicht, sind Schiff und Ladung verloren. Hangar-Inventar, Blaupausen und Credits bleiben sicher. Crew kann per EVA ({key:leave_seat}) aussteigen und trotzdem extrahieren; treibend im EVA [Rücktaste] halten zum Aufgeben, oder den Raid über das Menü {key:pause_menu} verlassen.",
        ["s9.title"] = "Fortschritt",
        ["s9.body"] = "Verarbeite Beute in der Fertigung zu Teilen, handle mit Fraktionshändlern, verkaufe auf dem Markt an andere Piloten und stärke mit jedem Raid den Einfluss deiner Fraktion im Galaktischen Krieg.",

        ["act.thrust_forward"] = "Beschleunigen / Schub vor", ["act.thrust_back"] = "Bremsen / Schub zurück",
        ["act.strafe_left"] = "Seitlich links", ["act.strafe_right"] = "Seitlich rechts",
        ["act.strafe_up"] = "Steigen / hoch / springen", ["act.strafe_down"] = "Sinken / runter / ducken",
        ["act.roll_left"] = "Rollen links (Profi-6DOF)", ["act.roll_right"] = "Rollen rechts (Profi-6DOF)",
        ["act.toggle_ship_mode"] = "Schiffsmodus / Profi-6DOF", ["act.boost"] = "Boost / Nachbrenner / sprinten",
        ["act.fire_primary"] = "Bordwaffen (geradeaus)", ["act.fire_secondary"] = "Raketen (bei Erfassung)",
        ["act.toggle_flight_mode"] = "Gekoppelt / entkoppelt", ["act.toggle_rotation_assist"] = "Rotationshilfe",
        ["act.brake"] = "Bremsen (Profi-6DOF)", ["act.gun_zoom"] = "Zoom (halten)",
        ["act.toggle_contacts"] = "Kontaktliste",
        ["act.interact"] = "Benutzen", ["act.leave_seat"] = "Platz verlassen / EVA",
        ["act.tractor"] = "Traktorstrahl", ["act.extract"] = "Sprungantrieb (Extraktion)", ["act.loot"] = "Beute / Inventar",
        ["act.free_look"] = "Freier Blick (halten) / kurz: markieren", ["act.target_next"] = "Nächstes Ziel (Shift: vorheriges)",
        ["act.sensor_ping"] = "Sensor-Ping", ["act.countermeasures"] = "Gegenmaßnahmen (Täuschkörper)",
        ["act.fine_aim"] = "Feinzielen (halten, Profi-6DOF)",
        ["act.weapon_group_1"] = "Waffengruppe: alle Geschütze", ["act.weapon_group_2"] = "Waffengruppe: feste Geschütze", ["act.weapon_group_3"] = "Waffengruppe: Türme",
        ["act.fire_mode"] = "Salve / Einzelfeuer", ["act.camera_view"] = "Außenansicht / Cockpit",
        ["act.countermeasure_noise"] = "Störsender (ECM-Stoß)", ["act.map"] = "Raid-Karte", ["act.pause_menu"] = "Menü",
        ["grp.flight"] = "FLUG", ["grp.combat"] = "KAMPF & SENSOREN", ["grp.crew"] = "CREW & BEUTE", ["grp.ui"] = "OBERFLÄCHE", ["grp.drones"] = "DROHNEN (Drohnenstation)", ["grp.systems"] = "SYSTEME",
        ["act.toggle_hologram"] = "Schiffshologramm (einklappen)",
        ["act.drone_launch"] = "Drohnen starten", ["act.drone_attack"] = "Drohnen: aufgeschaltetes Ziel angreifen",
        ["act.drone_defend"] = "Drohnen: Schiff verteidigen", ["act.drone_salvage"] = "Drohnen: nächstes Wrack bergen",
        ["act.drone_repair"] = "Drohnen: eigenes Schiff reparieren", ["act.drone_scout"] = "Drohnen: vorausaufklären",
        ["act.drone_recall"] = "Drohnen: zurückrufen",
        ["act.mine"] = "Bergbaulaser an / aus", ["act.tow"] = "Schleppverbindung (erneut: lösen)",
        ["act.emergency_repair"] = "Notreparatur", ["act.emergency_jump"] = "Notsprung (doppelter Treibstoff)",
        ["act.jammer"] = "Störsender an / aus",
    };
}
