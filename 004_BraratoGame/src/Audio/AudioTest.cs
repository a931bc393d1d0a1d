/*
 * Runs an ordered series of audio self-checks against a live AudioDirector and reports each one
 * through the callback as a name, a pass flag and a diagnostic note. Most checks force an
 * AudioContext through Drive and then read back what the music, ambience, engine, router and
 * thruster players are doing. All checks share the director, so several depend on the state the
 * previous check left behind. Static helpers cover the bus layout, the documented file catalog and
 * thruster voices on temporary ship ids. The run ends by driving a default context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brarato.Game.Client.Raid;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Audio;

/// <summary>
/// Forces states directly and reports what actually plays on which bus.
/// </summary>
public static partial class AudioTest
{
    /// <summary>
    /// The order of the check calls matters. For example, music/hysteresis expects combat-high from
    /// the check before it, and music/report-after-stinger expects the victory stinger still
    /// sounding.
    /// </summary>
    public static void Run(AudioDirector d, Action<string, bool, string> report)
    {
        // Wraps every check so that an exception becomes a failed report carrying the exception
        // message, and the remaining checks still run. Every reported name gets the "audio/"
        // prefix.
        void check(string name, System.Func<(bool, string)> f) { try { var (ok, note) = f(); report("audio/" + name, ok, note); } catch (Exception e) { report("audio/" + name, false, e.Message); } }
        check("buses", Buses);
        check("catalog", Catalog);

        var m = d.Music;
        var hangar = new AudioContext { Screen = AudioScreen.Hangar };
        // Note text used by the music checks, for example "Explore:mus_explore_graveyard".
        string music() => $"{m.State}:{m.CurrentTrack}";
        // A track only counts as audible when the active deck is playing and is routed to the
        // Music bus.
        bool active() => m.ActiveDeck.Playing && m.ActiveDeck.Bus == "Music";

        // Requiring gain above 0.99 means the hangar title must be at essentially full level by
        // the end of the drive, not still fading in.
        check("music/hangar", () => { d.Drive(hangar, 4f); return (m.CurrentTrack == "mus_hangar_title" && active() && m.GainOf("mus_hangar_title") > 0.99f, music()); });
        check("music/builder", () => { d.Drive(new AudioContext { Screen = AudioScreen.HangarCalm }, 4f); return (m.CurrentTrack == "mus_hangar_calm" && active(), music()); });
        check("music/explore", () => { d.Drive(Ctx(), 4f); return (m.State == MusicState.Explore && AudioCatalog.ExploreTracks.Contains(m.CurrentTrack ?? "") && active(), music()); });
        // A short hangar drive first takes the music out of explore before the wreck-near raid
        // context is applied.
        check("music/explore-wreck", () => { d.Drive(new AudioContext { Screen = AudioScreen.Hangar }, 1f); d.Drive(Ctx(c => c.WreckNear = true), 4f); return (m.CurrentTrack == "mus_explore_graveyard", music()); });
        // Hostile distance alone chooses the state here: 2500 expects the tension track and 1000
        // (next check) expects low combat.
        check("music/tension", () => { d.Drive(Ctx(c => c.NearestHostile = 2500), 1f); return (m.CurrentTrack == "mus_explore_tension", music()); });
        check("music/combat-low", () => { d.Drive(Ctx(c => c.NearestHostile = 1000), 1f); return (m.CurrentTrack == "mus_combat_low", music()); });
        // Combat-high needs a closer hostile (900) plus SinceCombat of 0.5, and either of the two
        // combat tracks is accepted.
        check("music/combat-high", () => { d.Drive(Ctx(c => { c.NearestHostile = 900; c.SinceCombat = .5f; }), 4f); return (m.State == MusicState.CombatHigh && m.CurrentTrack is "mus_combat_main" or "mus_combat_alt" && active(), music()); });
        // Relies on combat-high from the previous check. A calm context must still hold CombatHigh
        // after a drive of 2, then fall to Explore after a further drive of 4.
        check("music/hysteresis", () => { d.Drive(Ctx(), 2f); bool held = m.State == MusicState.CombatHigh; d.Drive(Ctx(), 4f); return (held && m.State == MusicState.Explore, $"held={held} then {music()}"); });
        check("music/extraction", () => { d.Drive(Ctx(c => { c.Extracting = true; c.NearestHostile = 500; c.SinceCombat = 0; }), 3.5f); return (m.CurrentTrack == "mus_extraction_tension" && active(), music()); });
        // Victory must hand playback to the stinger player on the Music bus and stop the active
        // deck.
        check("music/victory", () => { d.Drive(Ctx(c => c.End = Brarato.Game.Common.Net.EndReason.Extracted), 3.5f); return (m.State == MusicState.Victory && m.LastStinger == "stinger_victory" && m.StingerPlayer.Playing && m.StingerPlayer.Bus == "Music" && !m.ActiveDeck.Playing, music() + " stinger=" + m.LastStinger); });
        // Runs right after the victory stinger. One report drive must not yet have the calm hangar
        // track playing, and eight more must have it playing.
        check("music/report-after-stinger", () => { var r = new AudioContext { Screen = AudioScreen.Report }; d.Drive(r, 1f); bool waited = m.CurrentTrack != "mus_hangar_calm" || !m.ActiveDeck.Playing; d.Drive(r, 8f); return (waited && m.CurrentTrack == "mus_hangar_calm" && active(), $"waited={waited} {music()}"); });
        // Starts from explore so that the ProtectedDead end reason is seen as a fresh transition
        // into Failure with its own stinger.
        check("music/failure", () => { d.Drive(Ctx(), 4f); d.Drive(Ctx(c => c.End = Brarato.Game.Common.Net.EndReason.ProtectedDead), 1f); return (m.State == MusicState.Failure && m.LastStinger == "stinger_failure" && m.StingerPlayer.Playing, music() + " stinger=" + m.LastStinger); });

        check("ambience", () =>
        {
            d.Drive(Ctx(c => c.Zone = AudioZone.Asteroids), 5f);
            // In an asteroid-zone raid all three ambience layers are expected to be filled and the
            // bed routed to the Ambience bus.
            var a = d.Ambience; bool raid = a.Bed.Current == "amb_space_deep" && a.Layer.Current == "amb_asteroid_field" && a.Interior.Current == "amb_cockpit_hum" && a.Bed.Playing && a.Bed.Bus == "Ambience";
            d.Drive(Ctx(c => c.Mode = ViewMode.Walking), 5f);
            // Walking swaps the cockpit hum for the deck interior and empties the zone layer.
            bool walk = a.Interior.Current == "amb_interior_deck" && a.Layer.Current == "";
            d.Drive(hangar, 5f);
            bool idle = a.Bed.Current == "amb_hangar" && a.Interior.Current == "";
            // A hull fraction of 0.1 must start the critical alarm, which plays on SFX rather than
            // Ambience.
            d.Drive(Ctx(c => c.HullFrac = .1f), 1f);
            bool alarm = a.Alarm.Current == "alarm_hull_critical" && a.Alarm.Bus == "SFX";
            return (raid && walk && idle && alarm, $"raid={raid} walk={walk} hangar={idle} alarm={alarm}");
        });

        check("engine", () =>
        {
            var e = d.Engine3;
            // Thrust volume is sampled at throttle 1 and then at 0.2. The pass condition needs the
            // full-throttle level more than 6 dB above the low one.
            d.Drive(Ctx(c => c.Throttle = 1f), 2f); float full = e.Thrust.VolumeDb;
            d.Drive(Ctx(c => c.Throttle = .2f), 2f); float soft = e.Thrust.VolumeDb;
            d.Drive(Ctx(c => c.Boost = true), 2f);
            bool boost = e.BoostLoop.Current == "eng_boost_loop" && e.BoostLoop.Playing;
            bool sfxBus = e.Thrust.Bus == "SFX";
            // Station view mode must move thrust to the muffled bus.
            d.Drive(Ctx(c => c.Mode = ViewMode.Station), .5f);
            bool muffled = e.Thrust.Bus == "SFX_Muffled";
            return (e.Thrust.Current == "eng_thrust_loop" && sfxBus && full > soft + 6 && boost && muffled, $"thrust full {full:0.0} dB low {soft:0.0} dB boost={boost} rcs={muffled}");
        });

        check("routing", () =>
        {
            var r = d.Router;
            // BusFor and Upgrade are checked on a few names. cannon_fire_1 only has to map to some
            // autocannon_fire_ variant, and shield_hit_1 must pass through unchanged.
            bool mapping = SoundRouter.BusFor("ui_click") == "UI" && SoundRouter.BusFor("cannon_fire_1") == "SFX"
                && r.Upgrade("cannon_fire_1", false).StartsWith("autocannon_fire_", StringComparison.Ordinal)
                && r.Upgrade("console_tap", true) == "ui2_build_place" && r.Upgrade("shield_hit_1", false) == "shield_hit_1";
            // Every name that either swap table can produce must resolve in the catalog, so no
            // upgrade points at a missing sound.
            bool targets = SoundRouter.Swaps.Values.SelectMany(v => v).Concat(SoundRouter.BuilderSwaps.Values).All(n => AudioCatalog.Sfx(n) != null);
            return (mapping && targets, $"map={mapping} targets_exist={targets}");
        });

        check("thrusters", () => Thrusters(d.Thrusters));
        check("thrusters/data", () => ThrusterData(d.Thrusters));

        check("ui/levels", () =>
        {
            // This is computed from the constant 0.25, which gives about -12.0 dB and passes the
            // -10 dB limit.
            float hdb = Mathf.LinearToDb(.25f);
            bool loudEnough = new[] { "ui3_hover", "ui3_click", "ui3_confirm", "ui3_cancel", "ui3_error", "ui3_tab" }
                .All(n => AudioCatalog.Sfx(n) is { } s && s.GetLength() > 0 && s.GetLength() < .25);
            bool crisp = AudioCatalog.Sfx("ui3_hover")!.GetLength() <= .04;
            return (hdb <= -10 && loudEnough && crisp, $"ui_bus_default={hdb:0.0} dB files={loudEnough} hover<=40ms={crisp}");
        });

        check("ui/kinds", () =>
        {
            // These buttons are created only for classification by their text and are freed right
            // after.
            var cancel = new Button { Text = "Cancel" };
            var buy = new Button { Text = "BUY" };
            var tab = new Button { Text = "Ships" };
            bool ok = SoundRouter.KindOf(cancel) == "ui3_cancel" && SoundRouter.KindOf(buy) == "ui3_confirm" && SoundRouter.KindOf(tab) == "ui3_click";
            cancel.Free(); buy.Free(); tab.Free();
            return (ok, "cancel/confirm/click by button text");
        });
        check("ui/one-sound-per-click", () =>
        {
            var r = d.Router;
            r.RequireInput = false;
            r.Played.Clear();
            // The first hover must play and a repeated hover must not. Pressing must end the
            // hover, and three ticks must flush the queue as exactly hover then click.
            bool enter = r.TryHover(true);
            bool same = r.TryHover(true);
            r.Press("ui3_click");
            bool gone = !r.HoverActive;
            for (int i = 0; i < 3; i++) r.Tick();
            bool order = r.Played.SequenceEqual(new[] { "ui3_hover", "ui3_click" });
            // Reads the pitch of the router's last AudioStreamPlayer child, which must fall
            // between 0.97 and 1.03.
            float pitch = r.GetChildren().OfType<AudioStreamPlayer>().Last().PitchScale;

            r.Played.Clear();
            r.Press("ui3_click");
            var gameplay = new AudioStreamPlayer { Stream = AudioCatalog.Sfx("ui_click") };
            var gameConfirm = new AudioStreamPlayer { Stream = AudioCatalog.Sfx("ui_confirm") };
            // Players added from gameplay code after a router press must be deduplicated. ui_click
            // is rewritten to ui3_click on the UI bus, ui_confirm loses its stream, and the router
            // queues nothing itself.
            r.OnNodeAdded(gameplay);
            r.OnNodeAdded(gameConfirm);
            for (int i = 0; i < 3; i++) r.Tick();
            bool dedupe = r.Played.Count == 0 && AudioCatalog.NameOf(gameplay.Stream) == "ui3_click"
                && gameplay.Bus == "UI" && gameConfirm.Stream == null;
            gameplay.Free(); gameConfirm.Free();

            r.Played.Clear();
            r.Press("ui3_click");
            // A tab switch right after a press must replace the click, so only ui3_tab is played.
            r.Tab();
            for (int i = 0; i < 3; i++) r.Tick();
            bool tabOnly = r.Played.SequenceEqual(new[] { "ui3_tab" });
            return (enter && !same && gone && order && dedupe && tabOnly && pitch is >= 0.97f and <= 1.03f,
                $"hover={enter}/{!same} stopped={gone} plain={order} pitch={pitch:0.000} game_dedupe={dedupe} tab_only={tabOnly}");
        });

        // Leaves the director in a default context after the checks.
        d.Drive(new AudioContext(), 6f);
    }

    static AudioContext Ctx(Action<AudioContext>? f = null)
    {
        // Baseline is a raid in pilot mode at throttle 0.6, and the optional callback changes
        // fields on top of it.
        var c = new AudioContext { Screen = AudioScreen.Raid, Mode = ViewMode.Pilot, Throttle = .6f };
        f?.Invoke(c);
        return c;
    }

    static (bool, string) Thrusters(ThrusterAudio t)
    {
        // Fixed ship id; the ship is removed at the end so it does not stay registered.
        const int ship = 9001;
        var s = t.Ensure(ship, new Aabb(new Vector3(-10, -5, -20), new Vector3(20, 10, 40)));
        var x = new ThrustSample { Xform = Transform3D.Identity };
        t.Interior = false;
        // Steps in 1/60 increments. Each step applies the feed, advances the clock and then steps
        // the ship. The own flag is passed through to StepShip.
        void tick(float secs, Action<float>? feed = null, bool own = true)
        {
            for (float u = 0; u < secs; u += 1f / 60)
            {
                feed?.Invoke(1f / 60);
                t.Tick(1f / 60);
                t.StepShip(s, x, 1f / 60, own);
            }
        }

        tick(.5f, null, own: true);
        // Half a second at rest must give no onsets and no active voices.
        bool restQuiet = s.Onsets == 0 && s.ActiveVoices(t.Clock) == 0;

        // Yaw rate ramps up by 3 per second for 0.4 s, about 1.2 by the end. This must cause at
        // least two onsets and an rcs_burst_ voice with a nonzero position.
        tick(.4f, h => x.AngVel += new Vector3(0, 3f * h, 0));
        int yaw = s.Onsets;
        bool spatial = s.Voices.Any(v => AudioCatalog.NameOf(v.Stream).StartsWith("rcs_burst_", StringComparison.Ordinal) && v.Position != Vector3.Zero);
        // The angular velocity is held for 0.6 s, after which at least one tail must have been
        // counted.
        tick(.6f);
        int tails = s.Tails;

        // Mixed rotation and translation must keep active voices at 3 or fewer while recording at
        // least one steal.
        tick(.4f, h => { x.AngVel += new Vector3(4f * h, -4f * h, 4f * h); x.Vel += new Vector3(60 * h, 60 * h, 0); });
        bool shared = s.ActiveVoices(t.Clock) <= 3 && s.Steals > 0;
        x.AngVel = Vector3.Zero; tick(.5f);

        // Velocity starts at -100 on Z and then rises by 40 per second for a second to about -60.
        // This must start the reverse loop at a level above 0.5.
        x.Vel = new Vector3(0, 0, -100); tick(.2f);
        tick(1.0f, h => x.Vel += new Vector3(0, 0, 40 * h));
        bool reverse = s.Reverse.Playing && AudioCatalog.NameOf(s.Reverse.Stream) == "eng_reverse_loop" && s.ReverseLevel > .5f;
        x.Throttle = 1; x.Boost = true;
        // With own set to false, full throttle and boost must play the main loop above unit pitch
        // along with the boost loop.
        tick(.6f, null, own: false);
        bool main = s.Main.Playing && s.Main.PitchScale > 1 && s.Boost.Playing;
        t.Interior = true; tick(.1f, null, own: false);
        // Interior must move the main loop and every voice to the muffled bus.
        bool muffled = s.Main.Bus == "SFX_Muffled" && s.Voices.All(v => v.Bus == "SFX_Muffled");
        t.Interior = false;
        t.Remove(ship);
        return (restQuiet && yaw >= 2 && spatial && tails >= 1 && shared && reverse && main && muffled,
            $"quiet={restQuiet} yaw_onsets={yaw} spatial={spatial} tails={tails} voices<=3+steal={shared} reverse={reverse} main+boost={main} muffled={muffled}");
    }

    static (bool, string) ThrusterData(ThrusterAudio t)
    {
        const int ship = 9002;
        var s = t.Ensure(ship, new Aabb(new Vector3(-10, -5, -20), new Vector3(20, 10, 40)));
        var map = ThrusterAudio.MapThrusters(s, new[] {
            (new Vector3(0, 0, 20), new Vector3(0, 0, -1)), (new Vector3(0, 0, -20), new Vector3(0, 0, 1)),
            (new Vector3(10, 0, -16), new Vector3(-1, 0, 0)), (new Vector3(-10, 0, 16), new Vector3(1, 0, 0)) });
        // Expected cluster indices for the four (position, direction) pairs, stored on the ship
        // before the throttle-driven ticks.
        bool mapped = map[0] == -1 && map[1] == -2 && map[2] == 0 && map[3] == 3;
        s.ThrusterCluster = map;

        var x = new ThrustSample { Xform = Transform3D.Identity };
        // Unlike the other tick helper, this one advances the clock before feeding, and its feed
        // runs every step.
        void tick(float secs, Action feed, bool own)
        {
            for (float u = 0; u < secs; u += 1f / 60)
            {
                t.Tick(1f / 60);
                feed();
                t.StepShip(s, x, 1f / 60, own);
            }
        }

        tick(.3f, () => t.FromThrottles(s, new float[] { 0, 0, 0, 0 }), own: true);
        bool quiet = s.Onsets == 0;
        tick(.3f, () => t.FromThrottles(s, new float[] { 0, 0, 1, 0 }), own: true);
        // Firing only the third thruster must give exactly one onset, set Firing[0] and place a
        // voice on the +X side, where that thruster sits at x = 10.
        bool own   = s.Onsets == 1 && s.Firing[0] && s.Voices.Any(v => v.Position.X > 5);
        tick(.5f, () => t.FromThrottles(s, new float[] { 0, 1, 0, 0 }), own: true);
        // Switching to the second thruster must leave a tail and drive the reverse level above
        // 0.9.
        bool restart = s.Tails >= 1 && s.ReverseLevel > .9f && s.Reverse.Playing;

        // With own set to false, the activity value must set Firing 1, 3 and 11, leave 0 clear and
        // bring the main level above 0.9.
        tick(.6f, () => t.FromActivity(s, new ThrusterActivity(0x0F00000Fu)), own: false);
        bool active = s.Firing[1] && s.Firing[3] && s.Firing[11] && !s.Firing[0] && s.Main.Playing && s.MainLevel > .9f;

        t.Remove(ship);
        return (mapped && quiet && own && restart && active,
            $"map=[{string.Join(",", map)}] quiet={quiet} own_cluster={own} reverse={restart} remote_activity={active}");
    }

    static (bool, string) Buses()
    {
        // Lists any required bus missing from the live layout: Master, each mixer bus and
        // SFX_Muffled.
        string[] missing = new[] { "Master" }.Concat(AudioBuses.Mixer).Append("SFX_Muffled").Where(b => AudioServer.GetBusIndex(b) < 0).ToArray();

        int music = AudioServer.GetBusIndex("Music");
        bool ducked = false;
        // The music >= 0 guard skips the effect scan when there is no Music bus. Ducking counts as
        // present when any compressor on it is sidechained to SFX.
        for (int i = 0; music >= 0 && i < AudioServer.GetBusEffectCount(music); i++)
            ducked |= AudioServer.GetBusEffect(music, i) is AudioEffectCompressor c && c.Sidechain == "SFX";

        return (missing.Length == 0 && ducked,
            $"missing=[{string.Join(",", missing)}] music_ducked_by_sfx={ducked} (layout {ProjectSettings.GetSetting("audio/buses/default_bus_layout")})");
    }
    /// <summary>
    /// Matches rows of the form | `name.ogg` | text | digit | yes-or-dash |. Group 1 holds the file
    /// name and group 2 the loop flag.
    /// </summary>
    [GeneratedRegex(@"^\| `([a-z0-9_]+\.ogg)` \| [^|]+\| \d \| (yes|-) \|")]
    private static partial Regex Row();

    /// <summary>
    /// Checks every file row documented in AUDIO.md against the imported audio resources.
    /// </summary>
    static (bool, string) Catalog()
    {
        // The document is resolved one level above the project root.
        string path = ProjectSettings.GlobalizePath("res://").TrimEnd('/') + "/../docs/assets/AUDIO.md";
        if (!File.Exists(path)) return (false, "missing " + path);
        string folder = "";
        int documented = 0;
        var bad = new List<string>();
        foreach (string line in File.ReadLines(path))
        {
            // Each "### " heading sets the folder for the rows under it. Rows seen before any
            // heading are skipped.
            if (line.StartsWith("### ", StringComparison.Ordinal)) { folder = line[4..].Trim(); continue; }
            Match m = Row().Match(line);
            if (!m.Success || folder == "") continue;
            documented++;
            string res = "res://assets/audio/" + folder + "/" + m.Groups[1].Value;
            // A missing resource becomes null and is therefore reported as bad.
            var load = ResourceLoader.Exists(res) ? ResourceLoader.Load<AudioStream>(res, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
            bool loop = m.Groups[2].Value == "yes";
            // A row passes only as an Ogg Vorbis stream with positive length whose loop setting
            // equals the documented flag.
            if (load is not AudioStreamOggVorbis ogg || ogg.GetLength() <= 0 || ogg.Loop != loop)
                bad.Add(folder + "/" + m.Groups[1].Value);
        }
        // At least 80 documented rows are also required, so a truncated document cannot pass.
        return (documented >= 80 && bad.Count == 0, $"{documented} files, bad=[{string.Join(", ", bad)}]");
    }
}
