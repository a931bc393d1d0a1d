/*
 * Draws a small 2D readout into an offscreen viewport and shows it on a glowing quad in front of a
 * crew seat. It then refreshes the readout from the session's client state a few times per second.
 * _Ready picks widgets by the seat's station: a hex module grid and heat ring for engineering, a
 * radar scope for science, and an ammo-or-speed ring plus a heat ring for the rest. _Process
 * switches on the same station and uses only the widgets _Ready created for it, so the two
 * switches must stay in step. Session and Seat are required and are read in both methods.
 */
namespace Brarato.Game.Client.Raid;

using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Brarato.Core.Ships;

/// <summary>
/// A seat's readout, rendered live into a emissive screen facing the player.
/// </summary>
public partial class ConsoleScreen : Node3D
{
    public required RaidSession Session;
    public required InteriorSeat Seat;

    private SubViewport _vp = null!;
    private RingGauge _a = null!, _b = null!;
    private HexGrid? _hex;
    private RadarScope? _radar;
    private WarningBanner _banner = null!;
    private Label _log = null!;
    private double _t;

    public override void _Ready()
    {
        var l = UiLook.Grunge;
        // 512x300 canvas, 2D only, redrawn only while visible.
        _vp = new SubViewport { Size = new Vector2I(512, 300), TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible, Disable3D = true };
        AddChild(_vp);
        var root = new Control { Theme = UiTheme.Theme };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _vp.AddChild(root);
        root.AddChild(new ColorRect { Color = l.Bg, AnchorRight = 1, AnchorBottom = 1 });
        root.AddChild(new GridBackdrop { Look = l, AnchorRight = 1, AnchorBottom = 1 });
        // Header is the station name upper-cased, followed by " // CONSOLE".
        var hdr = UiTheme.Data(Seat.Station.ToString().ToUpperInvariant() + " // CONSOLE", 14, l.Accent);
        hdr.Position = new Vector2(14, 8);
        root.AddChild(hdr);

        switch (Seat.Station)
        {
            case CrewStation.Engineering:
                _hex = new HexGrid { Look = l, Position = new Vector2(10, 34), Size = new Vector2(300, 250) };
                root.AddChild(_hex);
                _a = new RingGauge { Look = l, Label = "heat", Unit = "%", Max = 100, WarnAbove = 85, Segmented = true, Position = new Vector2(330, 40), Size = new Vector2(160, 160) };
                root.AddChild(_a);
                break;
            case CrewStation.Science:
                _radar = new RadarScope { Look = l, Range = 8000, Position = new Vector2(20, 34), Size = new Vector2(250, 250) };
                root.AddChild(_radar);
                break;
            default:
                // Gunner seats show ammo out of 500; every other default station shows speed out
                // of 300.
                _a = new RingGauge { Look = l, Label = Seat.Station == CrewStation.Gunner ? "ammo" : "speed", Max = Seat.Station == CrewStation.Gunner ? 500 : 300, Segmented = true, Ticks = true, Position = new Vector2(20, 40), Size = new Vector2(200, 200) };
                _b = new RingGauge { Look = l, Label = "heat", Unit = "%", Max = 100, WarnAbove = 85, Segmented = true, Position = new Vector2(250, 60), Size = new Vector2(150, 150) };
                root.AddChild(_a); root.AddChild(_b);
                break;
        }

        _log = UiTheme.Data("", 11, l.TextDim);
        // Moves the log beside each layout's widgets: x 290 for science, y 210 for engineering,
        // otherwise (330, 230).
        _log.Position = new Vector2(Seat.Station == CrewStation.Science ? 290 : 330, Seat.Station == CrewStation.Engineering ? 210 : 230);
        root.AddChild(_log);
        _banner = new WarningBanner { Look = l, Position = new Vector2(60, 250), Size = new Vector2(390, 34) };
        root.AddChild(_banner);
        root.AddChild(GrungeOverlay(l));

        // The same viewport texture feeds albedo and emission, so the screen's content itself
        // glows.
        var mat = new StandardMaterial3D { AlbedoTexture = _vp.GetTexture(), EmissionEnabled = true, EmissionTexture = _vp.GetTexture(), EmissionEnergyMultiplier = 1.6f, Roughness = 0.15f, Metallic = 0.2f };
        // 0.8 by 0.47 is about 1.70 to 1, close to the viewport's 512/300, so the canvas is not
        // stretched noticeably.
        var mi = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(0.8f, 0.47f) }, MaterialOverride = mat };
        AddChild(mi);
        // Sits 0.95 up and 1.05 toward negative Z from the seat, tilted 12 degrees.
        Position = Seat.LocalPos + new Vector3(0, 0.95f, -1.05f);
        RotationDegrees = new Vector3(-12, 0, 0);
        AddChild(new OmniLight3D { OmniRange = 2.2f, LightEnergy = 0.6f, LightColor = new Color("ffe2b0"), Position = new Vector3(0, 0, 0.3f) });
    }

    public override void _Process(double delta)
    {
        // Throttles updates to one per 0.16 s; _t starts at 0, so the first frame updates at once.
        _t -= delta;
        if (_t > 0) return;
        _t = 0.16;
        var c = Session.C;
        // Nothing refreshes until the client has a state entry for its own ship.
        if (!c.Ships.TryGetValue(c.MyShip, out var me)) return;
        // Heat as a percentage, for example Heat 40 of HeatCap 80 gives 50. A zero cap gives 0
        // instead of dividing by zero.
        float heat = c.Own.HeatCap > 0 ? 100f * c.Own.Heat / c.Own.HeatCap : 0;
        bool modLost = me.Modules.Values.Any(m => m.Item2 == ModuleStatus.Destroyed);
        _banner.Active = c.Own.Overheated || modLost;
        // Overheat wins the text when both hold; the text is set even while the banner is
        // inactive.
        _banner.Text = c.Own.Overheated ? "warning: overheat" : "caution: module lost";
        switch (Seat.Station)
        {
            case CrewStation.Engineering:
                _hex!.Cells.Clear();
                foreach (var pm in me.Bp.Modules)
                {
                    // A slot missing from Modules yields the default tuple, hp 0 with the status
                    // enum's default value.
                    var (hp, st) = me.Modules.GetValueOrDefault(pm.Slot);
                    // An unknown module id uses max 1, and Mathf.Max keeps the divisor at least 1.
                    // For example, hp 30 of max 60 fills 0.5, and destroyed shows 0. The third
                    // value flags any status other than Ok.
                    float max = Brarato.Game.Common.GameData.Modules.TryGet(pm.ModuleId, out var d) ? d.MaxHp : 1;
                    _hex.Cells.Add((new Vector2(pm.Position.X, pm.Position.Z), st == ModuleStatus.Destroyed ? 0 : hp / Mathf.Max(max, 1), st != ModuleStatus.Ok, pm.ModuleId));
                }
                _a.Set(heat);
                break;
            case CrewStation.Science:
                _radar!.Blips.Clear();
                // Puts other ships into this ship's frame by undoing its rotation. The 2D point
                // takes X, and negated Z so forward (negative Z) becomes positive Y. NPCs use the
                // danger colour, and the locked target is marked.
                var inv = new Basis(me.Latest.Rot).Inverse();
                foreach (var s in c.Ships.Values.Where(o => o.Id != me.Id))
                {
                    var rel = inv * (s.Latest.Pos - me.Latest.Pos);
                    _radar.Blips.Add((new Vector2(rel.X, -rel.Z), s.Npc ? UiLook.Grunge.Danger : UiLook.Grunge.Primary, s.Id == c.Own.Lock));
                }
                break;
            default:
                // Gunner shows total ammo across all entries, 0 when empty; other seats show speed
                // as the velocity's length.
                _a.Set(Seat.Station == CrewStation.Gunner ? c.Ammo.Values.DefaultIfEmpty(0).Sum() : me.Latest.Vel.Length());
                _b.Set(heat);
                break;
        }
        // Last three log lines, each cut to 34 characters, then lower-cased.
        _log.Text = string.Join("\n", Session.Log_.TakeLast(3).Select(l => l.Length > 34 ? l[..34] : l)).ToLowerInvariant();
    }
}
