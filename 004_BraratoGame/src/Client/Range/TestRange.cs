using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Godot;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Client.Raid;
using Brarato.Game.Server;

namespace Brarato.Game.Client.Range;

/// <summary>Gunnery practice on a real yard: pick up a design you just drew in the builder, shoot at
/// still dummies with its actual armour plate, read off exactly what happens on impact (pen, overpen,
/// ricochet, shatter) and how far it gets, then put it back on the stand and change one thing.
///
/// It is NOT a second game. A TestRange runs a <see cref="RaidSim"/> on a practice manifest behind a
/// local server transport, and the ordinary raid view joins it like any other raid.</summary>
public partial class TestRange : Node
{
    public const int PortFirst = 8340, PortLast = 8349;   // a fixed local port band
    public const string RaidType = "derelict_salvage";
    public const long Seed = 4242;

    public static TestRange Active { get; private set; }

    public Blueprint Design { get; private set; }
    public Guid ShipId { get; private set; }
    public int Port { get; private set; }
    public RangeStats Stats { get; } = new();

    /// <summary>Which builder tab comes back when this closes (custom module names and the set of plates
    /// you had drawn live in the builder's own state, which would be lost otherwise).</summary>
    public string BackTab { get; private set; } = "builder";

    private ServerTransport _transport;
    public RaidSession Session { get; private set; }
    public RaidSim Sim { get; private set; }
    private RangeHud _hud;

    private double _acc;
    private bool _stopping;
    private long _shotsBase;
    private bool _hooked;

    /// <summary>Null when the design is flyable, else the reason it is not.</summary>
    public static string CannotFly(Blueprint bp)
    {
        if (bp == null || bp.Modules.Count == 0) return "Nothing to test: the design is empty.";
        try
        {
            // Building the runtime may throw on an unfinished design. The exception text goes to
            // the player instead of crashing the builder.
            var s = new ShipRuntime(bp, GameData.Modules);
            if (!s.HasPilotStation) return "TEST FLY needs a pilot station (cockpit / bridge).";
            if (s.Stats.Thrusters.Count == 0) return "TEST FLY needs at least one engine or thruster.";
        }
        catch (Exception ex) { return "This design cannot be simulated yet: " + ex.Message; }
        return null;
    }

    public static bool Start(Blueprint design, string backTab = "builder")
    {
        var why = CannotFly(design);
        if (why != null) { ClientApp.Instance.Toast(why, UiTheme.Amber, 5f); return false; }

        // Only one range at a time, so any running one is stopped first, without returning to the
        // hangar.
        Active?.Stop(false);
        var r = new TestRange { Name = "TestRange", BackTab = backTab, Design = design.Clone() };
        // Open runs before the node enters the tree, so a failed open only needs QueueFree.
        if (!r.Open()) { r.QueueFree(); return false; }
        ClientApp.Instance.AddChild(r);
        Active = r;
        return true;
    }

    bool Open()
    {
        _transport = new ServerTransport();
        Port = 0;
        // Ports are tried upward from --range-port (default PortFirst) through PortLast, and the
        // first that starts wins. A start value above PortLast tries nothing and fails with the
        // toast below.
        for (var p = Args.GetInt("--range-port", PortFirst); p <= PortLast; p++)
            if (_transport.Start(p, 1) == Error.Ok) { Port = p; break; }
        if (Port == 0)
        {
            ClientApp.Instance.Toast($"TEST RANGE: no free local port {PortFirst}-{PortLast}.", UiTheme.Red, 5f);
            return false;
        }

        // 24 random bytes give a 48-character hex secret. The same string keys the sim and signs
        // the join token, so the two must stay paired.
        var passBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(24);
        var pass = Convert.ToHexString(passBytes);
        // With no API or an unparsable id, the pilot gets a fresh random id for this session only.
        var player = Guid.TryParse(ClientApp.Instance.Api?.PlayerId, out var u) ? u : Guid.NewGuid();
        var me = ClientApp.Instance.Api?.PlayerName ?? "Pilot";
        ShipId = Guid.NewGuid();

        var manifest = PracticeManifest(Design, player, me, ShipId);
        Sim = new RaidSim(manifest, Encoding.UTF8.GetBytes(pass), _transport);
        // The token expires 12 h after now (43200 s).
        var tok = JoinToken.Create(new JoinClaims(manifest.RaidId, player, null, null,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 12 * 3600L, JoinToken.NewNonce()), pass);

        Log.Info("range", $"test range '{Design.Name}' on 127.0.0.1:{Port} ({Sim.RangeTargets.Count} dummies)");
        ClientApp.Instance.ShowRaid("127.0.0.1", Port, tok);
        return true;
    }

    /// <summary>One pilot, one ship, and 999 rounds of every ammunition the design's guns use.</summary>
    public static RaidManifest PracticeManifest(Blueprint design, Guid player, string name, Guid shipId)
    {
        // Modules with no definition, no weapon or no ammo item are skipped. Guns sharing an ammo
        // type get a single 999-round stack after Distinct.
        var gunAmmo = design.Modules.Select(pm =>
                GameData.Modules.TryGet(pm.ModuleId, out var d) ? d.WeaponId : null)
            .Where(w => w != null && GameData.Content.Weapons.TryGetValue(w, out var def) && def.AmmoItemId != null)
            .Select(w => GameData.Content.Weapons[w].AmmoItemId)
            .Distinct()
            .Select(a => new ItemStack(a, 999));

        return new RaidManifest(Guid.NewGuid(), RaidType, Seed, "local",
            Players: new List<ManifestPlayer> { new(player, name, null) },
            Ships: new List<ManifestShip>
            {
                new(shipId, player, string.IsNullOrWhiteSpace(design.Name) ? "Test design" : design.Name,
                    design,
                    new Dictionary<int, float>(),
                    new List<ItemStack>(),
                    gunAmmo.ToList(),
                    new List<CrewAssignment> { new(player, CrewStation.Pilot) }),
            },
            CreatedAt: DateTimeOffset.UtcNow, MaxDurationMinutes: 10, Practice: true);
    }

    public override void _Ready()
    {
        _hud = new RangeHud { Name = "RangeHud", Range = this };
        AddChild(_hud);
    }

    public override void _Process(double delta)
    {
        if (_stopping) return;
        // The raid view is found lazily by node name. Once it has been found and later freed, the
        // range stops and goes back.
        Session ??= ClientApp.Instance.FindChild("Raid", true, false) as RaidSession;
        if (Session != null && !GodotObject.IsInstanceValid(Session)) { Stop(true); return; }
        // Hooked once only, so each hit is tallied a single time.
        if (Session != null && !_hooked) { _hooked = true; Session.C.Armor.HitResult += OnHitResult; }

        // Capped at 0.1 s, so one slow frame runs at most 6 sim steps (0.1 × 60) rather than
        // catching up without bound.
        _acc = Math.Min(_acc + delta, 0.10f);
        const double tick = 1f / 60;
        while (_acc >= tick) { _acc -= tick; Sim.Step(); }

        // Counted from the baseline taken at the last reset. With no live own ship it falls back
        // to the baseline and reads zero.
        Stats.Shots = (Own()?.ShotsFired ?? _shotsBase) - _shotsBase;
    }

    void OnHitResult(HitResultNet h)
    {
        if (Session == null || !GodotObject.IsInstanceValid(Session)) return;
        if (h.Shooter != Session.C.MyShip || h.Shooter == 0) return;     // the plate also reports on you
        Stats.Add(h, Sim.RangeTargets.FirstOrDefault(t => t.Id == h.Target)?.Label);
    }

    public SimShip Own() => Sim.Ships.Values.FirstOrDefault(s => s.ShipId == ShipId && !s.IsDebris);

    /// <summary>Put everything back the way it started: targets restored, ship repaired, tally cleared.
    /// One key instead of quitting and flying out again.</summary>
    public void Reset()
    {
        Sim.RangeReset();
        Stats.Clear();
        // The new baseline makes the shot count restart at zero without touching the sim's own
        // counter.
        _shotsBase = Own()?.ShotsFired ?? 0;
        ClientApp.Instance.Toast("TEST RANGE reset: targets restored, ship repaired and back on the line.",
            UiTheme.Cyan, 3f);
    }

    /// <summary>Toggles whether the range turret fires back (weakly) or holds fire.</summary>
    public void ToggleTurret()
    {
        Sim.RangeTurretFire = !Sim.RangeTurretFire;
        ClientApp.Instance.Toast(Sim.RangeTurretFire ? "Range turret: FIRING BACK (weak)." : "Range turret: holding fire.",
            UiTheme.Amber, 2f);
    }

    public void Stop(bool goBack)
    {
        // Stop can arrive from the key, from the raid view vanishing, or from a new Start. Only
        // the first call acts.
        if (_stopping) return;
        _stopping = true;
        if (Active == this) Active = null;
        if (goBack)
        {
            if (BackTab == "builder") BuilderTab.ResumeDraft = Design.Clone();   // draw it again as it was
            ClientApp.Instance.ShowHangar(BackTab);
        }
        // Transport close and free happen 0.3 s later. Meanwhile _Process and _Input ignore
        // everything because _stopping is set.
        GetTree().CreateTimer(0.3).Timeout += () =>
        {
            _transport?.Close();
            QueueFree();
        };
    }

    public override void _Input(InputEvent e)
    {
        // Only fresh presses count. Held-key repeats would toggle the turret back and forth.
        if (_stopping || e is not InputEventKey { Pressed: true, Echo: false } k) return;
        switch (k.Keycode)
        {
            case Key.F6: ToggleTurret(); break;        // off the gameplay letters (F1-F3 station keys)
            case Key.F8: Reset(); break;               // and the camera letters (V/X/C/B)
            case Key.F9: Stop(true); break;
            default: return;
        }
        // Only the three range keys are consumed. Everything else falls through to the raid view.
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        if (Active == this) Active = null;
        _transport?.Close();
    }
}
