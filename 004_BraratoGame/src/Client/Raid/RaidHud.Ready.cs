/*
 * Builds the raid HUD's layout once, when the node is ready. Each readout is created and kept in a
 * field for the update and draw code to fill, pinned to a screen anchor with an offset, and added
 * as a child. The ship's gauges go into one vertical box wrapped in a panel. The contacts, loot
 * and station panels start hidden.
 */
using Godot;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    /// <summary>Builds the HUD's panels and gauges that the update and draw steps fill.</summary>
    public override void _Ready()
    {
        // With Ignore, the HUD root takes no mouse events itself, so clicks on empty HUD area are
        // not caught by it.
        MouseFilter = MouseFilterEnum.Ignore;

        _timer = UiTheme.Label("--:--", 22, UiTheme.Amber);
        Pin(_timer, LayoutPreset.CenterTop, -32, 12);
        AddChild(_timer);

        var ship = UiTheme.VBox(4);
        _shipInfo = UiTheme.Label("", 13, UiTheme.Text);
        ship.AddChild(_shipInfo);
        // Bar, from Widgets, adds a labelled meter to the ship box. Hull, shield, battery and heat
        // each keep their own field, so each can be updated on its own.
        _hull = Bar(ship, "hull", UiTheme.Green);
        _shield = Bar(ship, "shield", UiTheme.Cyan);
        _battery = Bar(ship, "battery", UiTheme.Amber);
        _heat = Bar(ship, "heat", UiTheme.Red);
        _speed = UiTheme.Label("", 12, UiTheme.TextDim);
        ship.AddChild(_speed);
        _throttle = new SegmentedMeter { Label = "thrust" };
        ship.AddChild(_throttle);
        var rings = UiTheme.HBox(4);
        // The speed ring spans 0 to 300 m/s. The three percentage rings span 0 to 100, and only
        // heat has a warning level, above 85.
        rings.AddChild(_speedRing = new RingGauge { Label = "speed", Unit = "m/s", Max = 300 });
        rings.AddChild(_shieldRing = new RingGauge { Label = "shield", Unit = "%", Max = 100 });
        rings.AddChild(_heatRing = new RingGauge { Label = "heat", Unit = "%", Max = 100, WarnAbove = 85 });
        rings.AddChild(_powerRing = new RingGauge { Label = "power", Unit = "%", Max = 100 });
        ship.AddChild(rings);
        _sysPanel = UiTheme.PanelBox(ship);
        Pin(_sysPanel, LayoutPreset.BottomLeft, 16, -300);
        AddChild(_sysPanel);

        _strip = new StatusStrip();
        Pin(_strip, LayoutPreset.CenterBottom, -130, -40);
        AddChild(_strip);
        _banner = new WarningBanner();
        Pin(_banner, LayoutPreset.CenterTop, -180, 48);
        AddChild(_banner);

        var extract = UiTheme.VBox(2);
        extract.Name = "Extraction";
        _extract = UiTheme.Label("", 14, UiTheme.Violet);
        extract.AddChild(_extract);
        // With MaxValue 1, the extraction bar takes its progress as a fraction, so 0.5 shows it
        // half full.
        _extractBar = new ProgressBar { MaxValue = 1, ShowPercentage = false, CustomMinimumSize = new Vector2(320, 8) };
        extract.AddChild(_extractBar);
        Pin(extract, LayoutPreset.CenterBottom, -160, -110);
        AddChild(extract);

        _contacts = UiTheme.Label("", 12, UiTheme.Text);
        _contactsPanel = UiTheme.PanelBox(_contacts);
        _contactsPanel.Visible = false;
        Pin(_contactsPanel, LayoutPreset.TopRight, -300, 80);
        AddChild(_contactsPanel);

        _radar = new RadarScope();
        var radarBox = UiTheme.PanelBox(_radar);
        Pin(radarBox, LayoutPreset.BottomRight, -210, -230);
        AddChild(radarBox);

        _lootList = UiTheme.VBox(2);
        _loot = UiTheme.PanelBox(_lootList, UiTheme.Amber);
        _loot.Visible = false;
        Pin(_loot, LayoutPreset.CenterRight, -380, -160);
        AddChild(_loot);

        _stationBody = UiTheme.VBox(4);
        _station = UiTheme.PanelBox(_stationBody);
        _station.Visible = false;
        Pin(_station, LayoutPreset.TopRight, -360, 300);
        AddChild(_station);

        _prompt = UiTheme.Label("", 15, UiTheme.Text);
        Pin(_prompt, LayoutPreset.Center, -120, 60);
        AddChild(_prompt);
        _status = UiTheme.Label("", 12, UiTheme.Amber);
        Pin(_status, LayoutPreset.TopLeft, 16, 12);
        AddChild(_status);
        _log = UiTheme.Label("", 11, UiTheme.TextDim);
        Pin(_log, LayoutPreset.TopLeft, 16, 32);
        AddChild(_log);

        // Session is read here only once, so it has to be set before the HUD enters the tree, or
        // the hologram keeps whatever value it held then.
        Hologram = new ShipHologram { Session = Session, Name = "ShipHologram", CustomMinimumSize = new Vector2(220, 220) };
        Pin(Hologram, LayoutPreset.BottomLeft, 16, -540);
        AddChild(Hologram);
        // The target hologram is built last, after the own-ship hologram has been added.
        BuildTargetHologram();
    }
}
