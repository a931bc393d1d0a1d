/*
 * Checks the core ship rules against the shipped content: blueprint validation, computed stats,
 * the flight model and steering, armored strikes, and join tokens. Content loads once, lazily, and
 * every test works on a Clone of the starter_skiff blueprint instead of the loaded one.
 */
using System.Numerics;
using System.Text;
using Brarato.Core.Content;
using Brarato.Core.Flight;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Xunit;

namespace Brarato.Tests;

public class ShipRulesTests
{
    /// <summary>
    /// Lazy, so the content directory is read on first use by whichever test runs first.
    /// </summary>
    static readonly Lazy<GameContent> Content = new(() => GameContent.Load(Brarato.GameApi.GameApiHost.ContentDir()));

    static Blueprint Starter() => Content.Value.Blueprints["starter_skiff"].Blueprint.Clone();

    [Fact]
    public void StarterBlueprintValidatesAndOneWithoutACockpitIsRefused()
    {
        var ok = ShipValidator.Validate(Starter(), Content.Value.Modules);
        // The failure message lists every error as "code: message".
        Assert.True(ok.IsValid, string.Join("; ", ok.Errors.Select(e => e.Code + ": " + e.Message)));

        var headless = Starter();
        // Removing every cockpit module must raise no_pilot_station.
        headless.Modules.RemoveAll(m => m.ModuleId == "cockpit");
        var refused = ShipValidator.Validate(headless, Content.Value.Modules);
        Assert.False(refused.IsValid);
        Assert.True(refused.Has("no_pilot_station"));

        var stacked = Starter();
        // A cargo pod at (0, 0, 1) must be refused with overlap.
        stacked.Add("cargo_pod", new(0, 0, 1));
        var overlap = ShipValidator.Validate(stacked, Content.Value.Modules);
        Assert.False(overlap.IsValid);
        Assert.True(overlap.Has("overlap"));
    }

    [Fact]
    public void StatsComeOutOfTheStarterDesign()
    {
        var s = ShipStatsCalculator.Compute(Starter(), Content.Value.Modules);
        // Mass is written as a sum of five parts, and the bounds span is (0, 1, 3).
        Assert.Equal(800 + 500 + 1500 + 400 + 1200, s.Mass, 3);
        Assert.Equal(20f, s.PowerGen, 3);
        Assert.Equal(2 + 2 + 2 + 5, s.PowerUse, 3);
        // Thrust toward NegZ, the direction the flight tests below treat as forward, is 135000;
        // toward PosZ it is 15000.
        Assert.Equal(120000f + 15000f, s.Thrust(Direction.NegZ), 1);
        Assert.Equal(15000f, s.Thrust(Direction.PosZ), 1);
        Assert.Equal(1, s.BillOfMaterials["module_engine"]);
        Assert.Equal(new Brarato.Core.Int3(0, 1, 3), s.BoundsMax - s.BoundsMin);
    }

    [Fact]
    public void FlightStepUnderThrustMovesAheadAndTurnsAsAsked()
    {
        var stats = ShipStatsCalculator.Compute(Starter(), Content.Value.Modules);
        var state = FlightState.AtRest(Vector3.Zero);
        var input = new FlightInput { Translate = new(0, 0, -1), Rotate = new(0, 1, 0) };
        // 60 steps of 1/60 s: one second of full forward thrust with positive yaw under Cruise.
        for (var i = 0; i < 60; i++)
            FlightModel.Step(ref state, in input, stats, FlightAssist.Cruise, 1f / 60f, FlightTuning.Default, 1f, out _);
        Assert.True(-state.LocalVelocity.Z > 5f, $"forward speed {-state.LocalVelocity.Z}");
        // In this mode, positive yaw swings the nose toward -X.
        Assert.True(state.Forward.X < -0.1f, $"forward {state.Forward}");
        Assert.True(state.AngularVelocity.Y > 0.1f);

        var ship = FlightState.AtRest(Vector3.Zero);
        var orders = Telegraphs.Orders(1f, -1f, 0f, 0f, 0f, 0f);
        // Two seconds under ShipMode with Orders(1, -1, ...) must end moving forward, with the
        // nose toward +X and roll under 0.05.
        for (var i = 0; i < 120; i++)
            FlightModel.Step(ref ship, in orders, stats, FlightAssist.ShipMode, 1f / 60f, FlightTuning.Default, 1f, out _);
        Assert.True(-ship.LocalVelocity.Z > 5f);
        Assert.True(ship.Forward.X > 0.1f, $"forward {ship.Forward}");
        Assert.True(MathF.Abs(ShipComputer.Attitude(ref ship, Vector3.UnitY).Roll) < 0.05f);
    }

    [Fact]
    public void SteeringOrdersBringTheNoseOntoTheOrderedHeading()
    {
        var stats = ShipStatsCalculator.Compute(Starter(), Content.Value.Modules);
        var tuning = FlightTuning.Default;
        var ship = FlightState.AtRest(Vector3.Zero);
        var want = Vector3.Normalize(new Vector3(1f, 0f, -0.2f));
        // Ten seconds of closed-loop steering at half telegraph toward a heading about 79° from -Z
        // toward +X. A dot above 0.995 means within about 5.7°.
        for (var i = 0; i < 600; i++)
        {
            var (yaw, pitch) = ShipComputer.SteerOrders(ref ship, want, stats, tuning);
            var orders = Telegraphs.Orders(Telegraphs.Fraction(Telegraph.Half), yaw, 0f, pitch, 0f, 0f);
            FlightModel.Step(ref ship, in orders, stats, FlightAssist.ShipMode, 1f / 60f, tuning, 1f, out _);
        }
        Assert.True(Vector3.Dot(ship.Forward, want) > 0.995f, $"forward {ship.Forward}");
        Assert.True(MathF.Abs(ship.AngularVelocity.Y) < 0.05f);
    }

    [Fact]
    public void AnArmoredShotThatDestroysAModuleTalliesItAsDestroyed()
    {
        var rt = new ShipRuntime(Starter(), Content.Value.Modules);
        var dir = ArmorDuel.IncomingDir(0f, 0f);
        // The shot starts 80 units back along IncomingDir(0, 0) from the centre of mass and
        // travels toward it. Seeding DeterministicRng with 1 makes the result repeatable.
        var kinds = ArmorDuel.Strike(rt, rt.Stats.CenterOfMass - dir * 80f, dir, 1e6f, DamageType.Kinetic, 1e4f, new Brarato.Core.Loot.DeterministicRng(1));
        Assert.Contains(ImpactKind.ModuleDestroyed, kinds);
    }

    [Fact]
    public void JoinTokenIsAcceptedOnceAndRefusedWhenTamperedOrExpired()
    {
        var secret = Encoding.UTF8.GetBytes("a-test-secret-of-32-bytes-length");
        var raid = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        var claims = new JoinClaims(raid, Guid.NewGuid(), Exp: now.AddMinutes(10).ToUnixTimeSeconds(), Nonce: JoinToken.NewNonce());
        var token = JoinToken.Create(claims, secret);
        var nonces = new NonceCache();

        // The first check passes and returns the same claims. Its nonce then stays in the cache,
        // so a second use is refused as NonceReused.
        Assert.Equal(JoinTokenError.None, JoinToken.Validate(token, secret, now, raid, nonces, out var read));
        Assert.Equal(claims, read);
        Assert.Equal(JoinTokenError.NonceReused, JoinToken.Validate(token, secret, now, raid, nonces, out _));

        // Replaces the part before the first dot with another payload but keeps the original rest,
        // so the signature no longer matches.
        var forged = JoinToken.Base64Url(Encoding.UTF8.GetBytes("{\"raidId\":\"" + raid + "\"}")) + token[token.IndexOf('.')..];
        Assert.Equal(JoinTokenError.BadSignature, JoinToken.Validate(forged, secret, now, raid, new NonceCache(), out _));
        // Each later check gets a new NonceCache, so only the intended fault can trigger: a
        // different raid id, or 11 minutes against a 10-minute expiry.
        Assert.Equal(JoinTokenError.WrongRaid, JoinToken.Validate(token, secret, now, Guid.NewGuid(), new NonceCache(), out _));
        Assert.Equal(JoinTokenError.Expired, JoinToken.Validate(token, secret, now.AddMinutes(11), raid, new NonceCache(), out _));
    }
}
