/*
 * Builds the login screen entirely in code during _Ready. When not in preview, a world root exists
 * and the game isn't headless, a 3D hangar stage slowly turns a starter ship behind the UI;
 * otherwise a flat colour and 2D backdrop are used. On top sit a left-to-right shade and a left
 * column with the brand, a scrolling credentials card, a collapsible server URL section and a
 * footer. Validate gates both buttons and the status line on the busy flag and field lengths.
 * Submit applies any URL change, calls Login or Register, and on success saves the callsign and
 * switches to the hangar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Space;
using Brarato.Game.Client.Tutorial;
using static Brarato.Game.Client.UI.Widgets;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// The login page: the hangar ship turns behind a left-hand column holding
/// the brand, a framed credentials panel and a footer with settings, help
/// and quit.
/// <para>
/// `--autologin user:pass` logs in (registering if needed); `--login-settings`
/// opens the settings menu shortly after start for the capture pipeline.
/// </para>
/// </summary>
public partial class LoginScreen : Control
{
    /// <summary>
    /// When set, _Ready skips UI scaling, the 3D stage, focus and command-line handling, though
    /// validation still runs.
    /// </summary>
    public bool Preview { get; init; }

    LineEdit _user = null!, _pass = null!, _api = null!;
    Button _login = null!, _register = null!, _advToggle = null!;
    VBoxContainer _advBody = null!;
    Label _status = null!;
    /// <summary>
    /// True only while a login or register request is awaited; Validate reads it to keep both
    /// buttons disabled and to leave the in-progress status text alone.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Stays null in preview or headless runs. It is parented under the world root rather than this
    /// control, so this screen frees it itself in _ExitTree.
    /// </summary>
    HangarStage? _stage;

    /// <summary>Whether the collapsible ADVANCED section is expanded (tests).</summary>
    public bool AdvancedOpen => _advBody.Visible;

    public override void _Process(double delta)
    {
        // Yaw falls by 0.05 per second of frame time, e.g. about 0.00083 per frame at 60 fps.
        if (_stage != null) { _stage.Yaw -= (float)delta * 0.05f; _stage.UpdateCamera(true); }
    }

    public override void _ExitTree()
    {
        // Freeing this control would not remove the stage, since it lives elsewhere in the tree;
        // the validity check skips a stage that is already gone.
        if (_stage != null && GodotObject.IsInstanceValid(_stage)) _stage.QueueFree();
    }

    public override void _Ready()
    {
        if (!Preview)
        {
            UiScale.Apply(GetTree().Root);
            // Deferred so Fit runs after every child below has been added in this same _Ready.
            Callable.From(() => UiScale.Fit(this)).CallDeferred();
        }

        if (!Preview && ClientApp.Instance?.WorldRoot is { } stageRoot && !GameAssets.Headless)
        {
            _stage = new HangarStage { Name = "LoginStage" };
            stageRoot.AddChild(_stage);
            // Takes the last starter blueprint; with none, the stage shows no ship.
            var starter = GameData.Content.StarterBlueprints.LastOrDefault();
            if (starter != null) _stage.ShowShip(starter.Blueprint);
        }
        else
        {
            var bg = new ColorRect { Color = UiTheme.Bg };
            bg.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(bg);
            AddChild(new Backdrop2D());
        }

        // Left-side shade: the column stays readable while the ship stays visible
        var shade = new TextureRect(); var shadeTex = new GradientTexture2D(); var shadeGrad = new Gradient();
        // Background at 0.94 alpha up to 30% of the width, fading to 0.1 at the right edge; the
        // 256x4 texture is stretched over the full rect, so it only varies horizontally.
        shadeGrad.Colors = [UiTheme.Bg with { A = 0.94f }, UiTheme.Bg with { A = 0.1f }];
        shadeGrad.Offsets = [0.30f, 1.0f]; shadeTex.Gradient = shadeGrad;
        shadeTex.Width = 256; shadeTex.Height = 4;
        // Ignoring the mouse lets clicks pass through the shade to the controls and stage behind
        // it.
        shade.Texture = shadeTex; shade.StretchMode = TextureRect.StretchModeEnum.Scale; shade.MouseFilter = MouseFilterEnum.Ignore;
        shade.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(shade);
        var margin = new MarginContainer { Name = "LoginMargin" };
        margin.MouseFilter = MouseFilterEnum.Ignore;
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); margin.AddThemeConstantOverride("margin_left", 48);
        margin.AddThemeConstantOverride("margin_right", 24);
        margin.AddThemeConstantOverride("margin_top", 22);
        margin.AddThemeConstantOverride("margin_bottom", 18);
        AddChild(margin);
        // Menu column sits directly on the backdrop, without a backing box.
        var col = UiTheme.VBox(14); col.Name = "LoginColumn";
        col.MouseFilter = MouseFilterEnum.Ignore;
        col.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        margin.AddChild(col);
        var brand = UiTheme.VBox(2);
        brand.Name = "LoginBrand";
        col.AddChild(brand);
        brand.AddChild(Brand.Logo(150f, this));
        brand.AddChild(UiTheme.Data("BUILD · CREW · RAID · EXTRACT", 13, UiTheme.TextDim));

        // The fields panel scrolls inside its allotted space so nothing runs
        // off the bottom when the advanced section is open.
        var scroll = new ScrollContainer { Name = "LoginScroll" };
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        scroll.MouseFilter = MouseFilterEnum.Pass;
        col.AddChild(scroll);
        var inner = UiTheme.VBox(8);
        inner.CustomMinimumSize = new Vector2(400, 0);
        var card = (FramePanel)UiTheme.PanelBox(inner);
        card.Name = "LoginCard";
        card.Header = "pilot authentication";
        card.Tag = "secure link";
        card.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        scroll.AddChild(card);
        // Prefilled with the last callsign, which Submit stores only after a successful login or
        // registration.
        _user = new LineEdit { PlaceholderText = "Callsign", Text = GameSettings.LastUser, MaxLength = 32, CustomMinimumSize = new Vector2(0, 34) };
        _pass = new LineEdit { PlaceholderText = "Password", Secret = true, MaxLength = 128, CustomMinimumSize = new Vector2(0, 34) };
        _api = new LineEdit { Text = GameSettings.ApiUrl, TooltipText = "API base URL", Name = "ApiUrl" };
        inner.AddChild(UiTheme.Data("CALLSIGN", 12, UiTheme.TextDim));
        inner.AddChild(_user);
        inner.AddChild(UiTheme.Data("PASSWORD", 12, UiTheme.TextDim));
        inner.AddChild(_pass);
        inner.AddChild(new Control { CustomMinimumSize = new Vector2(0, 2) });
        var buttons = UiTheme.HBox(8);
        _login = UiTheme.ActionButton("LOG IN", UiTheme.Accent, () => Submit(false));
        _login.Name = "Login";
        _register = UiTheme.ActionButton("REGISTER", UiTheme.Steel, () => Submit(true), "Create a new pilot account");
        _register.Name = "Register";
        _login.SizeFlagsHorizontal = _register.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _login.CustomMinimumSize = _register.CustomMinimumSize = new Vector2(0, 42);
        // With a 1.4 : 1 stretch ratio, LOG IN takes about 58% of the row's free width.
        _login.SizeFlagsStretchRatio = 1.4f;  // LOG IN leads; REGISTER is secondary
        buttons.AddChild(_login); buttons.AddChild(_register);
        inner.AddChild(buttons);
        _status = UiTheme.Label(string.Empty, 13, UiTheme.Amber);
        _status.Name = "LoginStatus";
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        inner.AddChild(_status);
        // Advanced (server URL) is collapsed by default — click the toggle to open
        _advToggle = UiTheme.SmallButton("▸ ADVANCED", () => SetAdvanced(!_advBody.Visible), "Server connection");
        _advToggle.Name = "AdvancedToggle";
        _advToggle.Flat = true;
        _advToggle.Alignment = HorizontalAlignment.Left;
        inner.AddChild(_advToggle);
        _advBody = UiTheme.VBox(4);
        _advBody.Name = "AdvancedBody";
        _advBody.AddChild(UiTheme.Data("SERVER URL", 12, UiTheme.TextDim));
        _advBody.AddChild(_api);
        inner.AddChild(_advBody);
        // Starts collapsed; Submit reopens it when the server couldn't be reached.
        SetAdvanced(false);
        // Footer: settings, how-to, controls card and quit.
        var footer = UiTheme.HBox(6);
        footer.Name = "LoginFooter";
        var settings = UiTheme.SmallButton("⚙ SETTINGS", OpenSettings,
            "Graphics, audio, controls, language");
        settings.Name = "LoginSettings";
        footer.AddChild(settings);
        footer.AddChild(UiTheme.SmallButton(TutorialText.T("menu.howto"),
            () => TutorialOverlay.Start(this, 0)));
        // The pilot's live keymap.
        footer.AddChild(UiTheme.SmallButton(TutorialText.T("menu.controls"),
            () => ControlsCard.Toggle(this)));
        footer.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var quit = UiTheme.SmallButton("Quit", () => GetTree().Quit());
        quit.Name = "LoginQuit";
        footer.AddChild(quit);
        // Only Buttons get the 30 px height, so the expanding spacer is left alone.
        foreach (var n in footer.GetChildren(false))
            if (n is Button b) b.CustomMinimumSize = new Vector2(0, 30);
        inner.AddChild(new ColorRect { Color = UiTheme.Border, CustomMinimumSize = new Vector2(0, 1), MouseFilter = MouseFilterEnum.Ignore });
        inner.AddChild(footer);

        // Enter in the password field always tries a login; Submit returns at once while the login
        // button is disabled.
        _pass.TextSubmitted += _ => Submit(false);
        _user.TextChanged += _ => Validate();
        _pass.TextChanged += _ => Validate();
        Validate();
        if (Preview) return;

        (string.IsNullOrEmpty(_user.Text) ? (Control)_user : _pass).CallDeferred(Control.MethodName.GrabFocus);
        if (Args.Get("--autologin") is { } cred)
        {
            // A limit of 2 lets the password contain colons: "ace:pa:ss" gives "ace" and "pa:ss".
            // Without any colon the flag is ignored.
            var parts = cred.Split(':', 2);
            if (parts.Length == 2) { _user.Text = parts[0]; _pass.Text = parts[1]; Validate(); _ = AutoLogin(); }
        }
        if (Args.Has("--login-settings"))
            GetTree().CreateTimer(1.5).Timeout += OpenSettings;
    }

    public void SetAdvanced(bool open)
    {
        _advBody.Visible = open;
        _advToggle.Text = open ? "▾ ADVANCED" : "▸ ADVANCED";
    }

    public void OpenSettings() => GameMenu.Open(this, new GameMenu.Options { OpenSettings = true });

    async Task AutoLogin()
    {
        await Submit(false);
        // If the login attempt didn't leave the API logged in, the same credentials are tried as a
        // registration.
        if (!ClientApp.Instance.Api.LoggedIn) await Submit(true);
    }

    void Validate()
    {
        // Checked in order: busy, then the trimmed callsign under 3 characters, then the untrimmed
        // password under 8. For example, " ab " trims to "ab" and gets the callsign message. An
        // empty reason enables both buttons.
        var reason = _busy ? "Request in progress"
            : _user.Text.Trim().Length < 3 ? "Callsign needs at least 3 characters"
            : _pass.Text.Length < 8 ? "Password needs at least 8 characters" : string.Empty;
        UiTheme.SetEnabled(_login, reason.Length == 0, reason);
        UiTheme.SetEnabled(_register, reason.Length == 0, reason);
        // While busy, the blue progress text set by Submit stays in place.
        if (!_busy)
        {
            _status.Text = reason;
            _status.AddThemeColorOverride("font_color", UiTheme.Amber);
        }
    }

    async Task Submit(bool register)
    {
        // Both buttons share the same reason, so this one check also covers registration.
        if (_login.Disabled) return;
        var app = ClientApp.Instance;
        // A changed, trimmed URL is saved and the API rebuilt before the request, so the request
        // goes to the new server.
        if (_api.Text.Trim() != app.Api.BaseUrl)
        {
            GameSettings.ApiUrl = _api.Text.Trim();
            GameSettings.Save();
            app.ResetApi(GameSettings.ApiUrl);
        }
        _busy = true;
        _status.Text = register ? "Registering…" : "Authenticating…";
        _status.AddThemeColorOverride("font_color", UiTheme.Blue);
        // Runs after _busy is set, so both buttons turn disabled and a second click can't start a
        // parallel request.
        Validate();
        var r = register ? await app.Api.Register(_user.Text.Trim(), _pass.Text)
                         : await app.Api.Login(_user.Text.Trim(), _pass.Text);
        _busy = false;
        // The screen may have left the tree while the request was awaited, so it must not touch
        // its controls afterwards.
        if (!IsInsideTree()) return;
        if (!r.Ok)
        {
            // Re-enables the buttons now that _busy is false; the reason it writes is replaced by
            // the error text just below.
            Validate();
            _status.Text = "✕ " + r.Error;
            _status.AddThemeColorOverride("font_color", UiTheme.Red);
            if (r.Status == 0) SetAdvanced(true); // can't reach the server → fix the URL
            return;
        }
        // Only a successful request updates and saves the remembered callsign.
        GameSettings.LastUser = _user.Text.Trim();
        GameSettings.Save();
        app.Toast($"Welcome, {app.Api.PlayerName}.", UiTheme.Green);
        app.ShowHangar();
    }
}
