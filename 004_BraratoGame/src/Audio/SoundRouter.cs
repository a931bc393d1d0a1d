/*
 * Watches nodes as they enter the scene tree through OnNodeAdded. Stream players still on the
 * Master bus are moved to the UI or SFX bus and may get a contextual or randomly upgraded stream.
 * Buttons and tab containers get hover, press and tab handlers. A press or tab change only queues
 * its sound; Tick plays it two ticks later unless the game routed its own UI sound since the
 * press. Tick also advances the tick counter that Contextual uses to match raid combat and
 * interaction events, re-subscribes to a changed raid session, and reports nearby combat sounds to
 * Observer.
 */
using System.Linq;
using Godot;
using Raid = Brarato.Game.Client.Raid;
using Hangar = Brarato.Game.Client.Hangar;

namespace Brarato.Game.Audio;

/// <summary>Routes every audio player added to the scene tree onto its bus, swaps in
/// contextual or upgraded streams, and gives buttons and tabs their hover and press
/// sounds.</summary>
public sealed partial class SoundRouter : Node
{
    /// <summary>
    /// Supplies the raid session and own position; while null, raid hooking, raid-based context and
    /// combat marking are all skipped.
    /// </summary>
    public GameObserver Observer;

    public bool ButtonSounds = true;
    /// <summary>
    /// 3D players with a combat-named stream gathered since the last Tick, which checks their
    /// distance and then empties the list.
    /// </summary>
    private readonly System.Collections.Generic.List<Node3D> _combatProbe = new();

    /// <summary>When set, a tab change only sounds while some input is held.</summary>
    public bool RequireInput = true;

    /// <summary>
    /// Name of every sound started by PlayUi, in order; nothing here clears it.
    /// </summary>
    public System.Collections.Generic.List<string> Played { get; } = new();
    /// <summary>
    /// Incremented only by Tick; each call is one tick for the press window and for event matching.
    /// </summary>
    private ulong _tick;
    private ulong _pressTick;
    private ulong _gameUiTick;
    private ulong _lastHoverMs;
    private ulong? _lastPressMs;   // null until the first press, so hovers before any press are not held back
    private bool _gameUiThisTick, _gameUiSeen;
    /// <summary>
    /// First press sound awaiting Tick, and whether a tab change is waiting.
    /// </summary>
    private string _pending; private bool _pendingTab;
    private AudioStreamPlayer _hover;
    public bool HoverActive => _hover != null && GodotObject.IsInstanceValid(_hover);
    private Raid.RaidSession _hooked;
    /// <summary>
    /// MaxValue as the stamp keeps a stale event from matching the current tick before any event
    /// has arrived.
    /// </summary>
    private Raid.CombatAudioEvent? _combat; private ulong _combatTick = ulong.MaxValue;
    private Raid.InteractionSound? _interaction; private ulong _interactionTick = ulong.MaxValue;
    /// <summary>
    /// Round-robin counter shared by Pick and the small-explosion alternation, so their sequences
    /// interleave.
    /// </summary>
    private int _rr;
    /// <summary>
    /// Fixed seed, so variant and pitch choices repeat the same way each run.
    /// </summary>
    private readonly System.Random _rng = new(3);

    private static readonly System.Collections.Generic.HashSet<string> UiNames = new()
    {
        "ui_click","ui_close","ui_confirm","ui_deny","ui_hover","ui_open","ui_target_lock",
        "console_tap","notification","comm_open","inventory_open","inventory_close","inventory_move","inventory_pickup",
    };
    /// <summary>
    /// Upgrade picks one entry uniformly per play; listing the original name, as explosion_large
    /// does, keeps it in the pool.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string,string[]> Swaps = new()
    {
        ["cannon_fire_1"]   = new[]{"autocannon_fire_1","autocannon_fire_2"},
        ["cannon_fire_2"]   = new[]{"autocannon_fire_3","autocannon_fire_4"},
        ["cannon_fire_3"]   = new[]{"autocannon_fire_2","autocannon_fire_4"},
        ["missile_fire"]    = new[]{"missile_launch_1","missile_launch_2"},
        ["explosion_large"] = new[]{"explosion_large","explosion_large_2"},
        ["debris_1"]        = new[]{"debris_1","debris_3","debris_5"},
        ["debris_2"]        = new[]{"debris_2","debris_4"},
        ["ui_click"]        = new[]{"ui3_click"},
        ["ui_hover"]        = new[]{"ui3_hover"},
        ["ui_open"]         = new[]{"ui3_click"},
        ["ui_close"]        = new[]{"ui3_cancel"},
        ["ui_confirm"]      = new[]{"ui3_confirm"},
        ["ui_deny"]         = new[]{"ui3_error"},
        ["notification"]    = new[]{"ui2_notify"},
        ["inventory_pickup"]= new[]{"loot_pickup"},
    };
    /// <summary>
    /// Used only for players whose parent is a BuilderTab, and checked before Swaps.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string,string> BuilderSwaps = new()
    {
        ["console_tap"]    = "ui2_build_place",
        ["ui_deny"]        = "ui3_error",
        ["inventory_move"] = "ui2_build_remove",
    };
    private static readonly string[] CombatPrefixes =
        { "cannon_fire", "autocannon_fire", "laser_fire", "missile", "shield_hit", "explosion", "hull_damage" };
    private static readonly string[] ConfirmWords =
        { "confirm", "ok", "accept", "buy", "sell", "build", "deploy", "launch", "save", "apply", "craft", "yes", "start", "ready", "repair", "load", "list" };
    private static readonly string[] CancelWords =
        { "cancel", "back", "close", "abandon", "exit", "quit", "delete", "scrap", "remove", "no", "✕", "×" };

    /// <summary>
    /// Cancel words are tested first, so text matching both lists sounds as cancel. Buttons that
    /// are not Button have no text and fall back to a click.
    /// </summary>
    public static string KindOf(BaseButton b)
    {
        string t = (b is Button bb ? bb.Text : "").Trim().ToLowerInvariant();
        if (t == "") return "ui3_click";
        // A word matches exactly, as a prefix followed by a space, anywhere if longer than three
        // characters, or anywhere if one character such as ✕. "unload" contains "load" and
        // confirms; "nothing" neither equals nor starts with "no " and stays a click.
        bool Any(string[] words) => words.Any(w => t == w || t.StartsWith(w + " ", System.StringComparison.Ordinal) || (w.Length > 3 && t.Contains(w, System.StringComparison.Ordinal)) || (w.Length == 1 && t.Contains(w, System.StringComparison.Ordinal)));
        if (Any(CancelWords))  return "ui3_cancel";
        if (Any(ConfirmWords)) return "ui3_confirm";
        return "ui3_click";
    }

    /// <summary>
    /// "loot_pickup" and "ui3_click" go to UI and "cannon_fire_1" to SFX; names like console_tap or
    /// notification need the set because they lack both prefixes.
    /// </summary>
    public static string BusFor(string name) => UiNames.Contains(name) || name.StartsWith("ui", System.StringComparison.Ordinal) || name.StartsWith("loot_", System.StringComparison.Ordinal) ? "UI" : "SFX";

    public string Upgrade(string name, bool inBuilder)
    {
        if (inBuilder && BuilderSwaps.TryGetValue(name, out string b)) return b;
        // Names without a swap come back unchanged.
        return Swaps.TryGetValue(name, out var s) ? s[_rng.Next(s.Length)] : name;  // picked per play
    }

    public void OnNodeAdded(Node n)
    {
        // Only players still on Master are routed, so a bus set elsewhere is left alone.
        switch (n)
        {
            case AudioStreamPlayer p when p.Bus == "Master":
                Route(p, p.Stream, s => p.Stream = s, b => p.Bus = b);
                break;
            case AudioStreamPlayer3D p when p.Bus == "Master":
                Route(p, p.Stream, s => p.Stream = s, b => p.Bus = b);
                // Checked after Route, so it sees the stream that may have just been swapped in.
                if (IsCombat(AudioCatalog.NameOf(p.Stream)))
                    _combatProbe.Add(p);
                break;
            // Buttons under the router itself get no sounds.
            case BaseButton b when ButtonSounds && !IsAncestorOf(b):
                b.MouseEntered += () => Hover(b);
                b.Pressed      += () => Press(KindOf(b));
                break;
            case TabContainer t when ButtonSounds:
                t.TabChanged += _ => Tab();
                break;
        }
    }

    private static bool IsCombat(string name) => CombatPrefixes.Any(p => name.StartsWith(p, System.StringComparison.Ordinal));

    public void Press(string sound)
    {
        StopHover();
        _lastPressMs = Time.GetTicksMsec();
        if (_pending == null && !_pendingTab) _pressTick = _tick;   // first press of the tick opens the pair-with-the-game's-reaction judgement window
        _pending ??= sound;            // first press of the frame wins
    }
    public void Tab()
    {
        // With RequireInput, a tab change made while no input is held, as by code, stays silent.
        if (RequireInput && !Input.IsAnythingPressed()) return;
        if (_pending == null && !_pendingTab) _pressTick = _tick;
        _pendingTab = true;
        StopHover();
    }
    private void StopHover()
    {
        if (_hover != null && GodotObject.IsInstanceValid(_hover)) { _hover.Stop(); _hover.QueueFree(); }
        _hover = null;
    }
    private void Route(Node player, AudioStream stream, System.Action<AudioStream> setStream, System.Action<string> setBus)
    {
        string name = AudioCatalog.NameOf(stream);
        // Skips unnamed streams, the router's own players and streams outside /audio/sfx/; a null
        // stream yields null, which is not true, so it returns too.
        if (name == "" || IsAncestorOf(player) || stream?.ResourcePath.Contains("/audio/sfx/") != true) return;
        string bus = BusFor(name); setBus(bus);
        if (bus == "UI")
        {
            StopHover();
            if (_gameUiThisTick) { setStream(null); return; }              // a second UI sound in the same tick is redundant
            // These stamps let Tick drop a pending press sound that the game already answered.
            _gameUiThisTick = _gameUiSeen = true; _gameUiTick = _tick;
        }
        string ctx = Contextual(name) ?? Upgrade(name, player.GetParent() is Hangar.BuilderTab);   // contextual wins where both would fire
        // The stream is only replaced when the catalog has the new name; otherwise the original
        // plays.
        if (ctx != name && AudioCatalog.Sfx(ctx) is AudioStream s) setStream(s);
    }

    /// <summary>
    /// Disabled or hidden buttons count as ineligible.
    /// </summary>
    private void Hover(BaseButton b) => TryHover(!b.Disabled && b.IsVisibleInTree());
    public bool TryHover(bool eligible)
    {
        ulong now = Time.GetTicksMsec();
        // Before any press, _lastPressMs is null, the subtraction is null and the comparison
        // false. Otherwise a hover is refused within 80 ms of the last attempt, within 150 ms of a
        // press, while a press is pending, or when the mouse moves faster than 1500.
        if (!eligible || now - _lastHoverMs < HoverGapMs || now - _lastPressMs < 150 || _pending != null || Input.GetLastMouseVelocity().Length() > HoverMaxMouseSpeed)
        { _lastHoverMs = now; return false; }   // stamp the attempt — a swept cursor crosses many buttons, and only one may sound
        _lastHoverMs = now;
        StopHover();
        // Kept so a later hover, press or game UI sound can cut it off.
        _hover = PlayUi("ui3_hover", 0, 1.0f);
        return true;
    }

    public const ulong HoverGapMs = 80;
    public const float HoverMaxMouseSpeed = 1500;

    public void Tick()
    {
        HookRaid();
        _tick++;
        _gameUiThisTick = false;
        if (_pending != null || _pendingTab)
        {
            // A press at tick 10 stores 10; the next Tick reaches 11 and waits, the one after
            // reaches 12 and resolves. A game UI sound routed at tick 10 or 11 suppresses it.
            if (_tick >= _pressTick + 2)   // two ticks: the press, then the game's reaction to it
            {
                if (!(_gameUiSeen && _gameUiTick >= _pressTick))   // the game played its own UI sound since the press
                    PlayUi(_pendingTab ? "ui3_tab" : _pending, 0f, pitch: 1.0f + ((float)_rng.NextDouble() * 2f - 1f) * 0.03f);
                _pending = null; _pendingTab = false;
            }
        }
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _combatProbe.Count - 1; i >= 0; i--)
            if (!GodotObject.IsInstanceValid(_combatProbe[i]) || !_combatProbe[i].IsInsideTree()) _combatProbe.RemoveAt(i);
        // MarkCombat is called once per probe within 2000 units, and each probe is judged only in
        // the tick after it appeared.
        if (_combatProbe.Count > 0 && Observer?.OwnPos is Vector3 own)
            foreach (Node3D cp in _combatProbe)
                if (cp.GlobalPosition.DistanceTo(own) < 2000f) Observer.MarkCombat();
        _combatProbe.Clear();
    }

    private void HookRaid()
    {
        // Subscriptions change only when the raid reference changes.
        if (Observer?.Raid == _hooked) return;
        // A freed session is not unsubscribed.
        if (_hooked != null && GodotObject.IsInstanceValid(_hooked))
        { _hooked.CombatAudio -= OnCombat; _hooked.Interaction -= OnInteraction; }
        _hooked = Observer?.Raid is { } r && GodotObject.IsInstanceValid(r) ? r : null;
        if (_hooked != null)
        { _hooked.CombatAudio += OnCombat; _hooked.Interaction += OnInteraction; }
    }
    /// <summary>
    /// Events are stamped with the tick so Contextual uses them only within that same tick.
    /// </summary>
    public void OnCombat(Raid.CombatAudioEvent e) { _combat = e; _combatTick = _tick; }
    public void OnInteraction(Raid.InteractionSound s, Godot.Vector3 at) { _interaction = s; _interactionTick = _tick; }
    /// <summary>
    /// With _rr at 4 and n of 3, Pick("impact_hull", 3) gives impact_hull_2.
    /// </summary>
    private string Pick(string stem, int n) => $"{stem}_{1 + (_rr++ % n)}";

    /// <summary>
    /// Returns null when no context applies, leaving the name to Upgrade.
    /// </summary>
    public string Contextual(string name)
    {
        var e = _combatTick == _tick ? _combat : null;
        // A shield hit on another ship maps to null and falls through to Upgrade.
        if (e is { Kind: Raid.CombatSound.Hit } && (name.StartsWith("impact_", System.StringComparison.Ordinal) || name.StartsWith("shield_hit_", System.StringComparison.Ordinal)))
            return e.Value.Layer switch
            {
                Raid.HitLayer.Armor                      => Pick("impact_armor", 3),
                Raid.HitLayer.Hull                       => Pick("impact_hull", 3),
                Raid.HitLayer.Shield when e.Value.OwnShip => Pick("impact_shield_heavy", 2),
                _ => null,
            };
        if (e is { Kind: Raid.CombatSound.Fire } &&
            ((name.StartsWith("cannon_fire_", System.StringComparison.Ordinal) && e.Value.WeaponClass == "heavy_cannon")
          || (name.StartsWith("laser_fire_",  System.StringComparison.Ordinal) && e.Value.WeaponClass == "heavy_laser")))
            return Pick(e.Value.WeaponClass == "heavy_cannon" ? "heavy_cannon_fire" : "laser_heavy_fire", 2);
        // A medium explosion maps to null, so Upgrade picks explosion_large or explosion_large_2.
        if (e is { Kind: Raid.CombatSound.Explosion } && name == "explosion_large")
            return e.Value.Size switch { Raid.ExplosionSize.Small => ((_rr++ & 1) == 0 ? "explosion_small" : "explosion_small_2"), Raid.ExplosionSize.Capital => "explosion_capital", _ => null };
        // The raid counts only while valid and inside the tree.
        var raid = Observer?.Raid is { } r2 && GodotObject.IsInstanceValid(r2) && r2.IsInsideTree() ? r2 : null;
        // The loot sound plays when the raid shows loot open or a loot-open interaction arrived
        // this tick.
        if (name == "inventory_open" && raid != null && (raid.LootOpen || (_interactionTick == _tick && _interaction == Raid.InteractionSound.LootOpen))) return "loot_container_open";
        // In EVA every metal footstep becomes magboot_step; otherwise footstep_metal_2 becomes
        // footstep_grating_2.
        if (name.StartsWith("footstep_metal_", System.StringComparison.Ordinal) && raid != null) return raid.Mode == Raid.ViewMode.Eva ? "magboot_step" : name.Replace("footstep_metal_", "footstep_grating_", System.StringComparison.Ordinal);
        return null;   // no upgrade — the per-play Upgrade takes it
    }

    /// <summary>Plays a one-shot sound on the UI bus and records its name in <c>Played</c>.</summary>
    public AudioStreamPlayer PlayUi(string name, float db, float pitch = 1.0f)
    {
        // Returns null when the sound is unknown or the router is out of the tree; StopHover
        // accepts a null hover.
        AudioStream stream = AudioCatalog.Sfx(name); if (stream == null || !IsInsideTree()) return null;
        var p = new AudioStreamPlayer { Stream = stream, Bus = "UI", VolumeDb = db, PitchScale = pitch };
        // Each player frees itself when it finishes.
        AddChild(p); p.Finished += p.QueueFree; p.Play();
        Played.Add(name); return p;
    }
}
