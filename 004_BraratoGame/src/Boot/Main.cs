using Godot;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Tests;

namespace Brarato.Game.Boot;

/// <summary>
/// Boot dispatcher:
///   (default)            client
///   --server             authoritative raid server
///   --test <flow>        autotest
///   --testclient         headless scripted client (multiplayer smoke tests)
/// </summary>
public partial class Main : Node
{
    public override void _Ready()
    {
        // Detached test windows must not steal focus or mouse capture from the
        // player's foreground game. Headless has no window flags.
        if (Args.NoFocus && DisplayServer.GetName() != "headless")
        {
            GetWindow().SetFlag(Window.Flags.NoFocus, true);
            GetWindow().Unfocusable = true;
        }
        if (Args.NoMouseCapture)
            Input.MouseMode = Input.MouseModeEnum.Visible;   // never grab the cursor

        // Exactly one root node is added, and the checks run in precedence order: --test wins over
        // --server, which wins over --testclient. The client is the default.
        var test = Args.Get("--test");
        if (test != null)
        {
            AddChild(new TestRunner { Name = "Tests", Which = test });
            return;
        }
        if (Args.IsServer)
        {
            AddChild(new RaidServerRoot { Name = "RaidServer" });
            return;
        }
        if (Args.Has("--testclient"))
        {
            AddChild(new HeadlessClient { Name = "TestClient" });
            return;
        }
        AddChild(new ClientApp { Name = "Client" });
    }
}
