/*
 * Checks life, creature, air and page features end to end. Each test waits on Ready and drives the
 * server through typed console commands such as give, tp and pollute. It then calls the client and
 * loops through Until until the client's mirrored state shows the expected outcome. xUnit builds a
 * new instance for every fact, so each test gets its own server and client and nothing carries
 * between them. Still is passed to Until as the per-poll action wherever the local body must keep
 * simulating, such as falling or landing.
 */
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Net;
using Xunit;

namespace Brarato.Tests;

/// <summary>The client's jobs of life and death, creatures and the inventory's page and mending verbs, against the VoxelServer.</summary>
public sealed partial class VoxelJobsTests
{
    /// <summary>
    /// Sends one tick of all-zero, all-false input, so the local body keeps being stepped while the
    /// player stands still.
    /// </summary>
    private void Still() => _client.Tick(new PlayerInput(0, 0, false, false, 0), 0);

    [Fact]
    public void AFallKillsLeavingRemainsAndTheDeadComeBackAtTheirRespawnMarker()
    {
        Ready();
        _server.Type("give Tester marker_box");
        _server.Type("give Tester gravel 2");
        Until(() => _client.Inventory.Any(e => e.Item == "marker_box") && _client.Inventory.Any(e => e.Item == "gravel"));
        var feet = Feet;
        // Picks the nearest cell at foot height in the 7 by 7 square, excluding the player's own
        // column, that is in reach, open and resting on solid ground, ordered by squared
        // horizontal distance. First throws, failing the test, when no cell qualifies.
        var spot = (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 7)
                    let p = feet.Offset(dx, 0, dz)
                    where (dx != 0 || dz != 0) && InReach(p) && Blocks.IsOpen(_client.World.GetBlock(p)) && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                    orderby dx * dx + dz * dz
                    select p).First();
        var notices = new List<string>();
        _client.NoticeReceived += notices.Add;

        _client.UseItem("marker_box", spot);
        // Both the respawn table entry and the vitals flag must show the marker before its
        // position is compared.
        Until(() => _client.RespawnPoints.ContainsKey("Tester") && _client.Vitals is { HasRespawnPoint: true });
        Assert.Equal(spot, _client.RespawnPoints["Tester"].Position);
        // Picking the marker up again is answered with a cooldown notice, and the later respawn
        // still expects the original spot.
        _client.PickUpRespawnPoint();
        Until(() => notices.Count > 0);
        Assert.StartsWith("Your respawn marker can be moved in 24 h", notices[0]);

        var at = _client.LocalBody.Position;
        // Invariant formatting keeps a '.' decimal point in the coordinates whatever the culture.
        // Positions here are meters, lifting the player 25 m straight up.
        _server.Type(FormattableString.Invariant($"tp Tester {at.X} {at.Y + 25} {at.Z}"));
        Until(() => _client.State == LifeState.Dead, Still);
        Assert.Equal(DeathCause.Fall, _client.Vitals!.Value.Cause);
        Assert.Contains(_client.Remains.Values, r => r.Owner == "Tester" && !r.Dropped);

        _client.Respawn(true);
        // The body's meter position is turned into a block and compared with the marker cell, so
        // respawn is checked to block precision.
        Until(() => _client.State == LifeState.Alive && BlockPos.FromMeters(_client.LocalBody.Position.X, _client.LocalBody.Position.Y, _client.LocalBody.Position.Z) == spot);
    }

    [Fact]
    public void ACreatureAboutThePlayerIsStruckByTheCombatRulesAndRunsCrying()
    {
        Ready();
        var sounds = new List<SoundMessage>();
        _client.SoundHeard += sounds.Add;
        // Only creatures whose motion has a position can be aimed at, so the wait keeps ticking
        // until one appears.
        Until(() => _client.Creatures.Values.Any(c => c.Motion.HasPosition), Still);
        var creature = _client.Creatures.Values.First(c => c.Motion.HasPosition);
        var kind = _client.CreatureKinds.Kinds[creature.Kind];

        Until(() =>
        {
            var at = creature.Motion.Latest.Position;
            // Stands the player beside the creature at a quarter of width plus length, plus 0.3 m,
            // along x, with the eye at the creature's mid-height. For example, width 1 m and
            // length 1.4 m give 0.6 + 0.3 = 0.9 m off its centre.
            var feet = at + new Vector3((float)(kind.WidthM + kind.LengthM) / 4 + 0.3f, (float)kind.HeightM / 2 - PlayerBody.EyeHeight, 0);
            // Each retry re-teleports to the creature's latest position because it may have moved,
            // polls, then attacks. Success is judged by a hurt sound being heard.
            _server.Type(FormattableString.Invariant($"tp Tester {feet.X} {feet.Y} {feet.Z}"));
            Thread.Sleep(60);
            _client.Poll();
            _client.Attack(creature.Id, MathF.PI / 2, 0);
            Thread.Sleep(60);
            return sounds.Any(s => s.Cue == SoundCue.CreatureHurt);
        });
        // Once struck, the creature is expected to take on the Running flag within the default ten
        // seconds.
        Until(() => creature.Flags.HasFlag(CreatureFlags.Running));
    }

    [Fact]
    public void FumesAroundThePlayerThickenTheAirIntoItsBand()
    {
        Ready();
        Until(() => _client.Air is not null);
        Assert.Equal(0, _client.Air!.Value.Band);

        // The air mirror starts in band 0, and after the pollute command it is expected to reach
        // band 3 with haze at its full value of 1.
        _server.Type("pollute Tester 200");
        Until(() => _client.Air!.Value.Band == 3);
        Assert.Equal(1f, _client.Air!.Value.Haze);
    }

    [Fact]
    public void ANotePageIsCopiedOntoPaperReadAndKeptAndMendingWithoutAToolIsRefused()
    {
        Ready();
        var notices = new List<string>();
        _client.NoticeReceived += notices.Add;
        _client.NotebookAction(NotebookCommand.WriteNote, "Gravel bed", "Washes well below the falls.");
        Until(() => _client.Notebook.Notes.Count == 1);
        var note = _client.Notebook.Notes[0].Id;

        // The first copy is tried with no paper carried. The test waits only for some notice in
        // reply.
        _client.CopyPage($"note:{note}");
        Until(() => notices.Count > 0);
        // Gives 0.02 kg of blank page. A copy uses 0.01 kg, as the mass check below shows.
        _server.Type("give Tester blank_page 0.02");
        Until(() => _client.CarriesPaper);
        _client.CopyPage($"note:{note}");
        // Copies are recognised by their key form through IsCopyKey, not by a fixed item name.
        Until(() => _client.Inventory.Any(e => CopiedPage.IsCopyKey(e.Item)));
        var copy = _client.Inventory.First(e => CopiedPage.IsCopyKey(e.Item)).Item;
        Assert.Equal(ItemKind.Page, _client.Items[copy].Kind);
        Assert.Equal(0.01f, _client.Inventory.Single(e => e.Item == "blank_page").Kg, 3);

        _client.ReadPage(copy);
        Until(() => _client.LastPageRead is not null);
        Assert.Equal("Gravel bed", _client.LastPageRead!.Title);
        // Keeping the read copy adds it to the notebook as a second note.
        _client.KeepPage(copy);
        Until(() => _client.Notebook.Notes.Count == 2);

        // Sharpening the blank page with no tool carried is answered with the Mending.NoTool
        // notice.
        _client.Mend(MendKind.Sharpen, "blank_page");
        Until(() => notices.Contains(Mending.NoTool));
    }

    [Fact]
    public void AnAugerBoresACoreOfTheLayersUnderTheGround()
    {
        Ready();
        SurveyCoreMessage? core = null;
        _client.SurveyCoreReceived += m => core = m;
        _server.Type("give Tester hand_auger");
        Until(() => _client.Inventory.Any(e => e.Item == "hand_auger"));

        // The core is bored into the block under the feet, so its top and first layer must match
        // that block.
        var ground = Feet.Offset(0, -1, 0);
        _client.UseItem("hand_auger", ground);
        Until(() => core is not null);
        Assert.Equal(ground, core!.Top);
        Assert.Equal(_client.World.GetBlock(ground), core.Layers[0].Id);
    }
}
