/*
 * Checks the Godot UI and networking behaviour that the game depends on: full-rect anchoring,
 * vertical box layout, button presses from signals and clicks, option button selection, and
 * reliable packets between two ENet hosts on loopback. Each UI test builds a fresh SceneTree and
 * adds its controls under the root before asserting, so layout and input run against a live tree.
 * The ENet test first finds a free UDP port and services both hosts until each reports Connect.
 * Only then does it send, and it destroys both hosts at the end.
 */
using System.Diagnostics;
using Godot;
using Xunit;

namespace Brarato.Tests;

public class GodotUiTests
{
    [Fact]
    public void FullRectControlTakesItsParentsRect()
    {
        var tree = new SceneTree();
        var parent = new Control { Position = new Vector2(10, 20), Size = new Vector2(200, 100) };
        var child = new Control();
        parent.AddChild(child);
        tree.Root.AddChild(parent);

        // Full-rect anchoring gives the child the parent's 200x100 size. Its local rect starts at
        // 0,0, and its global rect adds the parent's position of (10,20).
        child.SetAnchorsPreset(Control.LayoutPreset.FullRect, true);
        Assert.Equal(new Rect2(0, 0, 200, 100), child.GetRect());
        Assert.Equal(new Rect2(10, 20, 200, 100), child.GetGlobalRect());

        // Resizing the parent after anchoring must carry through to the child, so the anchors
        // follow later size changes and not only the one at the call.
        parent.Size = new Vector2(300, 50);
        Assert.Equal(new Vector2(300, 50), child.Size);
    }

    [Fact]
    public void BoxContainerStacksChildrenAndGivesTheRestToTheExpandingOne()
    {
        var tree = new SceneTree();
        var box = new VBoxContainer { Size = new Vector2(100, 200) };
        // With a separation of 4, the top child's 30 px plus the gap put the expanding child at y
        // 34. That child gets what remains: 200 - 34 = 166.
        box.AddThemeConstantOverride("separation", 4);
        var top = new Control { CustomMinimumSize = new Vector2(0, 30) };
        var rest = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // The hidden child has a 50 px minimum but takes no space and adds no gap. That is why the
        // expected offsets and the combined minimum of 30 + 4 = 34 leave it out.
        var hidden = new Control { Visible = false, CustomMinimumSize = new Vector2(0, 50) };
        box.AddChild(top);
        box.AddChild(hidden);
        box.AddChild(rest);
        tree.Root.AddChild(box);

        Assert.Equal(new Rect2(0, 0, 100, 30), top.GetRect());
        Assert.Equal(new Rect2(0, 34, 100, 166), rest.GetRect());
        Assert.Equal(new Vector2(0, 34), box.GetCombinedMinimumSize());
    }

    [Fact]
    public void ButtonRaisesPressedFromEmitSignalAndFromAClick()
    {
        var tree = new SceneTree();
        var button = new Button { Text = "Go", Position = new Vector2(50, 50), Size = new Vector2(80, 30) };
        tree.Root.AddChild(button);
        int pressed = 0;
        button.Pressed += () => pressed++;

        // EmitSignal reaches the Pressed handler directly, with no input involved.
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(1, pressed);

        // A left press and then a release at (60,60) fall inside the 80x30 button placed at
        // (50,50). Together they make one click and raise Pressed once more.
        foreach (bool down in new[] { true, false })
            tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = new Vector2(60, 60) });
        Assert.Equal(2, pressed);

        // Once the button is disabled, the same press and release must leave the count at 2.
        button.Disabled = true;
        foreach (bool down in new[] { true, false })
            tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = new Vector2(60, 60) });
        Assert.Equal(2, pressed);
    }

    [Fact]
    public void OptionButtonGivesBackTheSelectedItem()
    {
        // Built without a scene tree. Adding the first item selects index 0, and the second item
        // gets the explicit id 7, with metadata attached by its index.
        var options = new OptionButton();
        options.AddItem("Low");
        options.AddItem("High", 7);
        options.SetItemMetadata(1, "hi");
        Assert.Equal(0, options.Selected);

        // Select(1) moves Text, the selected id and the metadata lookup to the second item. Clear
        // below empties the list and drops the selection to -1.
        options.Select(1);
        Assert.Equal(1, options.Selected);
        Assert.Equal("High", options.GetItemText(options.Selected));
        Assert.Equal("High", options.Text);
        Assert.Equal(7, options.GetSelectedId());
        Assert.Equal("hi", options.GetItemMetadata(options.Selected).AsString());

        options.Clear();
        Assert.Equal(-1, options.Selected);
    }

    [Fact]
    public void TwoENetHostsExchangeAReliablePacket()
    {
        int port;
        // Binding a UDP socket to port 0 lets the OS pick a free port. The socket is closed again
        // before the server binds that port.
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;

        var server = new ENetConnection();
        var client = new ENetConnection();
        try
        {
            // The server allows 4 peers and 3 channels, and the client asks for 3 channels as
            // well, so the channel 2 used below exists on both sides.
            Assert.Equal(Error.Ok, server.CreateHostBound("127.0.0.1", port, 4, 3));
            Assert.Equal(Error.Ok, client.CreateHost(1, 3));
            var toServer = client.ConnectToHost("127.0.0.1", port, 3);
            Assert.NotNull(toServer);

            ENetPacketPeer? toClient = null;
            bool clientUp = false;
            var clock = Stopwatch.StartNew();
            // Both hosts are serviced on each pass, because each side sees its own Connect event
            // only from its own Service call. After 5 s the loop gives up, and the asserts that
            // follow report the failure.
            while ((toClient == null || !clientUp) && clock.Elapsed.TotalSeconds < 5)
            {
                var s = server.Service(5);
                // Service returns an array holding the event type first and the peer second. The
                // server's peer for this client is kept so received packets can be matched against
                // it.
                if ((ENetConnection.EventType)s[0].AsInt32() == ENetConnection.EventType.Connect) toClient = s[1].As<ENetPacketPeer>();
                if ((ENetConnection.EventType)client.Service(5)[0].AsInt32() == ENetConnection.EventType.Connect) clientUp = true;
            }
            Assert.NotNull(toClient);
            Assert.Equal(ENetPacketPeer.PeerState.Connected, toServer.GetState());

            Assert.Equal(Error.Ok, toServer.Send(2, new byte[] { 1, 2, 3 }, (int)ENetPacketPeer.FlagReliable));
            Assert.Equal(Error.Ok, toServer.Send(2, new byte[] { 4 }, (int)ENetPacketPeer.FlagReliable));
            // Flush sends the queued reliable packets at once instead of waiting for the client's
            // next Service.
            client.Flush();

            var got = new List<(byte[] data, int channel)>();
            // This loop shares the same stopwatch, so its limit is about 10 s from the start in
            // total. The client is still serviced with a zero wait so it can handle
            // acknowledgements.
            while (got.Count < 2 && clock.Elapsed.TotalSeconds < 10)
            {
                client.Service(0);
                var ev = server.Service(5);
                if ((ENetConnection.EventType)ev[0].AsInt32() != ENetConnection.EventType.Receive) continue;
                Assert.Same(toClient, ev[1].As<ENetPacketPeer>());
                // The fourth entry of the event array is the channel, and the payload is taken
                // from the peer. The order asserted below expects the two reliable packets on one
                // channel to arrive in the order they were sent.
                got.Add((toClient!.GetPacket(), ev[3].AsInt32()));
            }
            Assert.Equal(2, got.Count);
            Assert.Equal(new byte[] { 1, 2, 3 }, got[0].data);
            Assert.Equal(new byte[] { 4 }, got[1].data);
            Assert.All(got, g => Assert.Equal(2, g.channel));
        }
        finally
        {
            // These run even when an assert fails, so the bound port is released.
            client.Destroy();
            server.Destroy();
        }
    }
}
