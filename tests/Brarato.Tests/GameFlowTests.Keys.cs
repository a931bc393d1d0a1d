using Brarato.Game.Client.Raid;
using Brarato.Game.Tests;
using Godot;
using Xunit;

namespace Brarato.Tests;

public partial class RaidClientProgramTests
{
    static void Key(Godot.Key key, bool pressed) => Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });

    [Fact]
    public void EachActionHasAKeyAndJStartsTheJumpChargeInAGateAndHoldingBLeavesTheStation()
    {
        var (sim, transport, port) = FixtureServer();
        var texts = new List<string>();
        int step = 0;
        try
        {
            var exit = Start(["--connect", $"127.0.0.1:{port}", "--token", TestFixture.Token(TestFixture.P1)], new Probe(t =>
            {
                if (RaidSession.Current is not { C.Welcomed: true } s) return false;
                var ship = sim.Ships[s.C.MyShip];
                switch (step)
                {
                    case 0 when s.C.MySeat >= 0:
                        Key(Godot.Key.F1, true); Key(Godot.Key.F1, false); step++;
                        return false;
                    case 1:
                        if (t.Root.FindChild("ControlsCard", true, false) is not { } card) return false;
                        texts.AddRange(card.FindChildren("*", "Label", true, false).OfType<Label>().Select(l => l.Text));
                        texts.Add(s.Prompt());
                        card.QueueFree();
                        var gate = sim.World.Gates[0].Pos;
                        ship.State.Position = new System.Numerics.Vector3(gate.X, gate.Y, gate.Z);
                        Key(Godot.Key.J, true); Key(Godot.Key.J, false); step++;
                        return false;
                    case 2:
                        if (!ship.Extracting) return false;
                        Key(Godot.Key.B, true); step++;
                        return false;
                    case 3:
                        return s.C.MySeat < 0 && s.Mode == ViewMode.Walking;
                }
                return false;
            }, () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.Contains(texts, l => l.StartsWith("[Hold B]"));
            Assert.DoesNotContain(texts, l => l.Contains("(unbound)"));
        }
        finally { Key(Godot.Key.B, false); transport.Close(); }
    }

    [Fact]
    public void EscGoesBackFromTheRaidMenusSettingsAndThenClosesTheMenu()
    {
        var (sim, transport, port) = FixtureServer();
        var seen = new List<string>();
        try
        {
            var exit = Start(["--connect", $"127.0.0.1:{port}", "--token", TestFixture.Token(TestFixture.P1)], new Probe(_ =>
            {
                if (RaidSession.Current is not { C.Welcomed: true }) return false;
                var menu = Brarato.Game.Client.UI.GameMenu.Current;
                var view = !Brarato.Game.Client.UI.GameMenu.IsOpen ? "closed"
                    : ((Control)menu.FindChild("SettingsCard", true, false)!).IsVisibleInTree() ? "settings" : "main";
                if (seen.LastOrDefault() == view) return false;
                seen.Add(view);
                if (view == "main" && seen.Count == 2)
                    ((Button)menu.FindChild("Settings", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
                else if (seen.Count < 5) { Key(Godot.Key.Escape, true); Key(Godot.Key.Escape, false); }
                return seen.Count == 5;
            }, () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.Equal(["closed", "main", "settings", "main", "closed"], seen);
        }
        finally { transport.Close(); }
    }
}
