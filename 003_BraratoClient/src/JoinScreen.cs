/*
 * Builds a full-screen join form on a canvas layer: a tiled backdrop holding a centred panel with
 * server, name and password fields, a status line and Join/Quit buttons. Open shows the form and
 * displays any pending Message. Join checks the name and address, saves them to preferences,
 * disables the button and raises Joining so the caller can connect. The button stays disabled
 * until ShowStatus reports a problem or Open runs again, so the caller must report a failed
 * connection through one of them. _Ready must run before Open, Close, IsOpen or ShowStatus,
 * because those use controls created there.
 */
using System.Globalization;
using System.Linq;
using Brarato.Core;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>The server address and player name form. Joining passes the password along; it may
/// be empty.</summary>
public partial class JoinScreen : ThemedLayer
{
    private Control? _backdrop;
    private PanelContainer? _panel;
    private LineEdit? _server;
    private LineEdit? _name;
    private LineEdit? _password;
    private Button? _join;
    private Label? _status;

    /// <summary>Set before opening, for a reason the player should see (a connection that failed,
    /// a name that's taken).</summary>
    public static string? Message { get; set; }

    /// <summary>The address, port, name and password to connect with. The password may be empty.</summary>
    public event System.Action<string, int, string, string>? Joining;

    /// <summary>
    /// The panel is a child of the backdrop, so the backdrop's visibility stands for the whole
    /// form.
    /// </summary>
    public bool IsOpen => _backdrop!.Visible;

    public void Open(string? status = null)
    {
        _backdrop!.Visible = true;
        _join!.Disabled = false;
        // An explicit status, or failing that a pending Message, is shown as a problem. With
        // neither, the status text is empty and the label is hidden. Message is then cleared so it
        // shows only once.
        ShowStatus(status ?? Message ?? "", status != null || Message != null);
        Message = null;
        (_name!.Text.Length == 0 ? _name : _password!).GrabFocus();
    }

    public void Close() => _backdrop!.Visible = false;

    public void ShowStatus(string text, bool problem)
    {
        _status!.Text = text;
        _status.Visible = text.Length > 0;
        _status.ThemeTypeVariation = problem ? "Warning" : "Muted";
        // A problem re-enables Join so the player can retry. A non-problem status such as
        // "Connecting..." leaves the button disabled.
        if (problem) _join!.Disabled = false;
    }

    public override void _Ready()
    {
        Layer = 20;

        // MouseFilter Stop keeps clicks from reaching anything drawn behind the form while it is
        // open.
        _backdrop = new TextureRect
        {
            Texture = Surfaces.WoodGrain,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Tile,
            SelfModulate = new Color(1, 1, 1, 0.96f),
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false,
        };
        _backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_backdrop);

        var vignette = new TextureRect
        {
            Texture = Surfaces.Vignette(new Color(0, 0, 0, 0.25f), new Color(0, 0, 0, 0.75f)),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        vignette.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _backdrop.AddChild(vignette);

        (PanelContainer panel, VBoxContainer column) = Ui.Window();
        _panel = panel;
        panel.CustomMinimumSize = new Vector2(460, 0);
        column.AddChild(new TitleRibbon("BRARATO", Look.Px(34)));

        var welcome = Ui.Label(15, "Join a server");
        welcome.ThemeTypeVariation = "Muted";
        welcome.AddThemeFontOverride("font", Look.Italic);
        welcome.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(welcome);

        var settings = Preferences.Current;
        _server = Field(column, "Server address", settings.LastServer.Length > 0
            ? settings.LastServer : $"127.0.0.1:{7777}");
        _name = Field(column, "Name", settings.LastName.Length > 0 ? settings.LastName : Identity.DefaultName());
        _name.MaxLength = 24;
        _password = Field(column, "Password (optional)", "");
        _password.Secret = true;
        _password.PlaceholderText = "Leave empty to play from this PC only";

        var help = Ui.Label(13, "A name belongs to whoever first uses it on a server. Give it a password "
            + "to play as it from any PC; without one, only this PC can use it. To join a friend, ask for "
            + "the address their server shows when it starts.");
        help.ThemeTypeVariation = "Faint";
        help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        help.CustomMinimumSize = new Vector2(430, 0);
        column.AddChild(help);

        // Connecting can take a few seconds, and this screen may be where a refused connection
        // brings us back to: say what happened.
        _status = Ui.Label(14, "");
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.CustomMinimumSize = new Vector2(430, 0);
        _status.Visible = false;
        column.AddChild(_status);

        column.AddChild(new EngravedRule());

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 10);
        _join = Ui.Button("Join", Join, 18);
        _join.ThemeTypeVariation = "Primary";
        _join.CustomMinimumSize = new Vector2(140, 0);
        bar.AddChild(_join);
        bar.AddChild(Ui.Button("Quit", () => GetTree().Quit(), 16));
        column.AddChild(bar);

        // The panel is added last, after its column is filled, and under the backdrop so it hides
        // and shows with it.
        _backdrop.AddChild(_panel);
        // Pressing Enter in any field submits the form just as the Join button does.
        foreach (var field in new[] { _server, _name, _password })
            field.TextSubmitted += _ => Join();
    }

    public override void _Process(double delta)
    {
        if (!IsOpen) return;
        // ResetSize shrinks the panel back to its contents, for example after the status line
        // appears or disappears. The panel is then centred: a 1280x720 view and a 460x500 panel
        // give position (410, 110).
        _panel!.ResetSize();
        _panel.Position = (GetViewport().GetVisibleRect().Size - _panel.Size) / 2;
    }

    /// <summary>Fills in the address and name, then joins as if typed.</summary>
    public void JoinAs(string server, string name)
    {
        _server!.Text = server;
        _name!.Text = name;
        Join();
    }

    private void Join()
    {
        // This guard stops a second join while one is in progress, including one started by Enter
        // in a field or by JoinAs.
        if (_join!.Disabled) return;
        string name = _name!.Text.Trim();
        if (name.Length == 0) { ShowStatus("Type a name to play as.", problem: true); return; }
        if (!TryParseAddress(_server!.Text.Trim(), out string host, out int port))
        { ShowStatus("The server address should look like 192.168.1.20:7777 (the port can be left off).", true); return; }

        var settings = Preferences.Current;
        // The trimmed text is saved as typed, so a port the player left off stays left off next
        // time.
        settings.LastServer = _server.Text.Trim();
        settings.LastName = name;
        settings.Save();
        _join.Disabled = true;
        ShowStatus($"Connecting to {host}:{port}...", problem: false);
        // The password is passed untrimmed and may be empty.
        Joining?.Invoke(host, port, name, _password!.Text);
    }

    /// <summary>host:port, host, [ipv6]:port, or ipv6 - the port defaults to 7777. A single colon
    /// separates host and port. The port must be 1-65535, and the host non-empty with no spaces.</summary>
    public static bool TryParseAddress(string text, out string host, out int port)
    {
        // Host starts as the whole text and port as 7777, so input with no colon, or with several
        // colons like a bare IPv6 address, keeps these defaults.
        host = text; port = 7777;
        if (text.Length == 0) return false;
        int colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon)  // exactly one colon
        {
            host = text[..colon];
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port is < 1 or > 65535) return false;
        }
        else if (text.StartsWith('['))  // [ipv6]:port
        {
            // For "[::1]:9000", "]:" is found at index 4, giving host "::1" and port 9000.
            int close = text.LastIndexOf("]:", System.StringComparison.Ordinal);
            if (close > 0)
            {
                host = text[1..close];
                if (!int.TryParse(text[(close + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    || port is < 1 or > 65535) return false;
            }
        }
        // Whichever branch ran, the address is accepted only if the host is non-empty and contains
        // no whitespace.
        return host.Length > 0 && !host.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Each call appends a caption and then its field to the column, so the order of calls sets the
    /// order of the fields on screen.
    /// </summary>
    private static LineEdit Field(VBoxContainer column, string label, string value)
    {
        var l = Ui.Label(14, label);
        l.ThemeTypeVariation = "Muted";
        column.AddChild(l);
        var field = new LineEdit { Text = value, CustomMinimumSize = new Vector2(430, 0) };
        field.AddThemeFontSizeOverride("font_size", Look.Px(17));
        column.AddChild(field);
        return field;
    }
}
