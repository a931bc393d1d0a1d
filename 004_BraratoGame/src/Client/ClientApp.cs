/*
 * On start it registers itself as the static instance, loads settings, builds the API client and
 * preloads module models. It then creates a world node and two canvas layers: screens go on layer
 * 10 and toasts on layer 50, so toasts draw above screens. Command-line arguments pick the first
 * screen, which is a direct raid connection, a sandbox range, a demo report, or the login screen.
 * Every Show method goes through SetScreen, which replaces the previous screen.
 */
using System.Linq;
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Range;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client;

/// <summary>
/// Autoload. Root of the game: owns the API client and toast layer, swaps
/// top-level screens, and starts "raid mode" when a ship flies.
/// </summary>
public partial class ClientApp : Node
{
    /// <summary>
    /// Assigned in _Ready. Until then it holds null despite the initializer, so callers must not
    /// read it before this node is ready.
    /// </summary>
    public static ClientApp Instance { get; private set; } = null!;
    public ApiClient Api { get; private set; } = null!;

    public Control UiRoot { get; private set; } = null!;
    public Node3D WorldRoot { get; private set; } = null!;

    VBoxContainer _toasts = null!;
    Node? _screen;

    public override void _Ready()
    {
        Instance = this;
        GameSettings.Init();
        ResetApi(GameSettings.ApiUrl);
        GameAssets.PreloadModules(GameData.Modules.All.Select(m => m.Id)); // pay module-model disk I/O upfront, not per fit/preview

        WorldRoot = new Node3D { Name = "World" };
        AddChild(WorldRoot);

        var layer = new CanvasLayer { Name = "UI", Layer = 10 };
        AddChild(layer);
        // Ignoring the mouse lets clicks on empty parts of the root reach nodes beneath. The theme
        // set here is inherited by every screen added under it.
        UiRoot = new Control { Name = "Root", Theme = UiTheme.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        layer.AddChild(UiRoot);
        UiRoot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var toastLayer = new CanvasLayer { Name = "Toasts", Layer = 50 };
        AddChild(toastLayer);
        _toasts = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Theme = UiTheme.Theme
        };
        // Because offsets are not kept, the position is measured from the top-right anchor. The
        // 420-wide stack spans from 440 to 20 pixels left of the right edge, 16 pixels down, and
        // grows leftward.
        _toasts.SetAnchorsPreset(Control.LayoutPreset.TopRight, keepOffsets: false);
        _toasts.Position = new Vector2(-440, 16);
        _toasts.Size = new Vector2(420, 10);
        _toasts.GrowHorizontal = Control.GrowDirection.Begin;
        toastLayer.AddChild(_toasts);

        // --render-size WxH — keep a specific *game* resolution regardless of the
        // screenshot window size, so renders are reproducible across machines
        // (and pixel-comparable).
        if (Args.Get("--render-size") is { } rs && rs.Split('x') is [var rw, var rh])
        {
            var win = GetWindow();
            win.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
            win.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
            // For example, "1280x720" renders at 1280 by 720, stretched to the window with its
            // aspect ignored. A value such as "1280x720x2" does not match the two-part pattern and
            // is skipped.
            win.ContentScaleSize = new Vector2I(int.Parse(rw), int.Parse(rh));
        }
        // --screenshot PATH — render a little, save the viewport, exit (UI iteration loop).
        if (Args.Get("--screenshot") is { } shot)
            GetTree().CreateTimer(Args.GetFloat("--screenshot-after", 8)).Timeout += () =>
            {
                GetViewport().GetTexture().GetImage().SavePng(shot);
                Log.Info("client", "screenshot " + shot);
                GetTree().Quit();
            };

        // Direct raid connect (bypasses the hangar / matchmaker) — for testing.
        if (Args.Get("--connect") is { } cn)
        {
            var hp = cn.Split(':');
            var host = hp[0];
            // For example, "localhost:9000" gives port 9000, while a bare "localhost" uses 7777.
            var port = hp.Length > 1 ? int.Parse(hp[1]) : 7777;
            // --token wins over --token-file. With neither, an empty token is passed.
            var token = Args.Get("--token") ?? (Args.Get("--token-file") is { } tf ? System.IO.File.ReadAllText(tf).Trim() : "");
            ShowRaid(host, port, token, null);
        }
        else if (Args.Get("--range") is { } rangeId && GameData.Content.Blueprints.TryGetValue(rangeId, out var bp))
        {
            // Sandbox range, no backend: pick a ship, fly with combat handling.
            TestRange.Start(bp.Blueprint.Clone(), "ships");
        }
        else if (Args.Get("--report-demo") is { } demo)
        {
            var extracted = demo == "extracted";
            // Sample loot is the first six item ids, with quantities 1 through 6.
            var loot = GameData.Content.Items.Keys.Take(6).Select((id, i) => (name: id, qty: i + 1)).ToList();
            ShowReport(new RaidReport(
                extracted ? "EXTRACTED" : "SHIP LOST",
                extracted ? "You reached the extraction zone. Cargo is in your stash."
                    : "Your ship was destroyed by an NPC corsair. Cargo and modules on board are lost.",
                loot, 3, 754,
                extracted ? Brarato.Game.Common.Net.EndReason.Extracted : Brarato.Game.Common.Net.EndReason.Killed, null));
        }
        else ShowLogin();
    }

    public void ResetApi(string url)
    {
        Api = new ApiClient(url);
        // Each new client gets its own failure handler, so errors from the current client surface
        // as red toasts.
        Api.CallFailed += (_, r) => Toast(r.Error, UiTheme.Red);
    }

    public void SetScreen(Node screen)
    {
        // The old screen is only queued, so it survives until the end of the frame.
        _screen?.QueueFree();
        _screen = screen;
        // Control screens fill the UI root; any other node type is attached to this node directly.
        if (screen is Control c)
        {
            UiRoot.AddChild(c);
            c.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        }
        else AddChild(screen);
    }

    public void ShowLogin() => SetScreen(new LoginScreen { Name = "Login" });
    public void ShowHangar(string? tab = null) => SetScreen(new HangarScreen { Name = "Hangar", InitialTab = tab });
    public void ShowRaid(string host, int port, string token, string? raidId) =>
        SetScreen(new RaidSession { Name = "Raid", Host = host, Port = port, JoinToken = token, RaidId = raidId });
    public void ShowRaid(string host, int port, string token) => ShowRaid(host, port, token, null);
    public void ShowReport(RaidReport report) => SetScreen(new PostRaidScreen { Name = "Report", Report = report });

    public void Toast(string text, Color? color = null, float seconds = 5f)
    {
        // Blank messages are dropped, including empty API errors.
        if (string.IsNullOrWhiteSpace(text)) return;
        // The full-screen UiToast sits on top of raid chrome instead of adding to
        // its layout; --legacy-toast restores the old stack for comparison.
        if (Args.Get("--legacy-toast") == null) { UiToast.Show(text, color, seconds); return; }
        var col = color ?? UiTheme.Cyan;
        var label = UiTheme.Label(text, 14, UiTheme.Text);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(400, 0);
        var panel = UiTheme.PanelBox(label, col);
        panel.MouseFilter = Control.MouseFilterEnum.Ignore;
        _toasts.AddChild(panel);
        while (_toasts.GetChildCount() > 6) _toasts.GetChild(0).Free();
        GetTree().CreateTimer(seconds).Timeout += () =>
        {
            // The panel may already have been freed by the six-panel cap, hence the validity
            // check.
            if (GodotObject.IsInstanceValid(panel)) panel.QueueFree();
        };
        Log.Info("toast", text.Replace('\n', ' '));
    }
}
