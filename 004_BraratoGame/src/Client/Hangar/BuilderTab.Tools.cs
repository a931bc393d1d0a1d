using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
    /// <summary>The twelve edges of a box of the given size, centred on the transform's origin.</summary>
    private static MeshInstance3D OutlineBox(Vector3 size, Transform3D xf, Color col)
    {
        var h = size * 0.5f;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) != 0 ? h.X : -h.X, (i & 2) != 0 ? h.Y : -h.Y, (i & 4) != 0 ? h.Z : -h.Z);
        var verts = new List<Vector3>();
        // Two corners form an edge when their indices differ in exactly one bit.
        for (int a = 0; a < 8; a++)
            foreach (var bit in new[] { 1, 2, 4 })
                if ((a & bit) == 0)
                {
                    verts.Add(corners[a]);
                    verts.Add(corners[a | bit]);
                }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Lines, arrays);
        var mat = new StandardMaterial3D
        {
            AlbedoColor = col,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            NoDepthTest = true,
        };
        if (col.A < 0.999f) mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        return new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = mat,
            Transform = xf,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>A cone on the overlay: its base at <paramref name="pos"/>, its tip
    /// <paramref name="length"/> along <paramref name="dir"/>.</summary>
    private MeshInstance3D Cone(Vector3 pos, Vector3 dir, float length, float radius, Color col)
    {
        var d = dir.Normalized();
        var cone = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = radius, Height = length, RadialSegments = 12, Rings = 1 },
            MaterialOverride = MarkerMat(col),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _overlayRoot.AddChild(cone);
        // The mesh's top (its tip) is turned onto the direction, and its centre sits half way.
        cone.Transform = new Transform3D(new Basis(new Quaternion(Vector3.Up, d)), pos + d * length * 0.5f);
        return cone;
    }

    /// <summary>A thin rod between two points on the overlay.</summary>
    private MeshInstance3D Rod(Vector3 a, Vector3 b, float radius, Material mat)
    {
        var span = b - a;
        var len = span.Length();
        var rod = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = Mathf.Max(len, 0.01f), RadialSegments = 6, Rings = 1 },
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _overlayRoot.AddChild(rod);
        rod.Transform = new Transform3D(len > 0.0001f ? new Basis(new Quaternion(Vector3.Up, span / len)) : Basis.Identity, (a + b) * 0.5f);
        return rod;
    }

    /// <summary>Shaft plus cone head from a point along a direction.</summary>
    private void Arrow(Vector3 from, Vector3 dir, float length, Color col)
    {
        var d = dir.Normalized();
        var head = Mathf.Min(1.2f, length * 0.35f);
        Rod(from, from + d * (length - head), 0.09f, MarkerMat(col));
        Cone(from + d * (length - head), d, head, 0.35f, col);
    }

    private static Vector3 SlotCentre(PlacedModuleInfo info) => ShipGeometry.V(info.CenterMeters(ShipGeometry.Cell));

    /// <summary>Structure overlay: a rod for every attach link, green in the main part and red in the
    /// parts cut off from it; the cut-off modules get a box that <see cref="FlashOverlay"/> pulses.</summary>
    private void StructureLinks(ShipGrid grid, List<List<int>> parts)
    {
        _flash.Clear();
        var partOf = new Dictionary<int, int>();
        for (var i = 0; i < parts.Count; i++)
            foreach (var slot in parts[i])
                partOf[slot] = i;
        var main = GameAssets.Material(new Color(0.3f, 1f, 0.55f), 0f, 1f, 0.6f);
        var cut = GameAssets.Material(new Color(1f, 0.25f, 0.2f), 0f, 1f, 0.6f);
        foreach (var (slot, info) in grid.Modules)
        {
            // Each link is drawn once, from its lower slot.
            foreach (var other in grid.AttachedTo(slot).Where(o => o > slot && grid.Modules.ContainsKey(o)))
                Rod(SlotCentre(info), SlotCentre(grid.Modules[other]), 0.07f,
                    partOf.GetValueOrDefault(slot) == 0 ? main : cut);
            if (partOf.GetValueOrDefault(slot) == 0) continue;
            var mat = MarkerMat(new Color(1f, 0.15f, 0.1f, 0.5f));
            _flash.Add(mat);
            _overlayRoot.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = ShipGeometry.V(info.RotatedSize) * ShipGeometry.Cell + new Vector3(0.2f, 0.2f, 0.2f) },
                MaterialOverride = mat,
                Position = SlotCentre(info),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    /// <summary>Pulses the cut-off parts of the structure overlay, about once a second.</summary>
    private void FlashOverlay(double seconds)
    {
        if (_flash.Count == 0) return;
        if (_overlay != BuildOverlay.Structure)
        {
            _flash.Clear();
            return;
        }
        var a = 0.15f + 0.55f * (0.5f + 0.5f * Mathf.Sin((float)seconds * Mathf.Tau));
        foreach (var mat in _flash)
            mat.AlbedoColor = mat.AlbedoColor with { A = a };
    }

    /// <summary>Power overlay: a feed line from the nearest source to every consumer, green while the
    /// ship makes more than it uses and red in deficit.</summary>
    private void PowerLines(ShipGrid grid, ShipStats stats)
    {
        var sources = grid.Modules.Values.Where(m => m.Definition.PowerGen > 0f || m.Definition.BatteryCapacity > 0f).ToList();
        if (sources.Count == 0) return;
        var mat = MarkerMat(stats.PowerBalance >= 0f ? new Color(0.3f, 1f, 0.4f, 0.8f) : new Color(1f, 0.25f, 0.2f, 0.8f));
        foreach (var user in grid.Modules.Values.Where(m => m.Definition.PowerUse > 0f))
        {
            var at = SlotCentre(user);
            var from = sources.Where(s => s.Placed.Slot != user.Placed.Slot).Select(SlotCentre)
                .OrderBy(p => p.DistanceSquaredTo(at)).Cast<Vector3?>().FirstOrDefault();
            if (from is { } f) Rod(f, at, 0.06f, mat);
        }
    }

    /// <summary>Thrust overlay extras: the net force of every thruster as a yellow arrow from the
    /// centre of mass, the turning moment it leaves as a magenta one, and a dot on the centre.</summary>
    private void NetThrust(ShipGrid grid, ShipStats stats)
    {
        var com = ShipGeometry.V(stats.CenterOfMass);
        AddMarker(com, new Color(1f, 0.85f, 0.2f), 0.45f);
        var force = Vector3.Zero;
        var moment = Vector3.Zero;
        foreach (var t in stats.Thrusters)
        {
            var f = ShipGeometry.V(t.Direction) * t.MaxForce;
            force += f;
            moment += ShipGeometry.V(t.Position).Cross(f);
        }
        var total = Mathf.Max(stats.TotalThrust, 1f);
        if (force.Length() > 0.01f)
            Arrow(com, force, 2f + 6f * force.Length() / total, new Color(1f, 0.85f, 0.2f, 0.9f));
        // The moment is scaled against the whole thrust acting one cell off the centre.
        if (moment.Length() > 0.01f)
            Arrow(com, moment, 1.5f + 4f * Mathf.Min(1f, moment.Length() / (total * ShipGeometry.Cell)), new Color(1f, 0.3f, 1f, 0.9f));
    }

    /// <summary>Per-frame hook of the tools: the side/front cut follows the camera, and a live
    /// assembly stamp owns the cursor tag (true when it did).</summary>
    private bool ToolsTick()
    {
        CutawayTick();
        if (!StampActive || _cursorTag == null) return false;
        var show = IsVisibleInTree() && _hoverCell != null
            && (_simMouse != null || GetViewport().GuiGetHoveredControl() == null);
        _cursorTag.Visible = show;
        if (!show) return true;
        var plan = PlanStampAt(_stampAnchor);
        var fit = plan.Count(p => p.ok);
        var col = fit == plan.Count ? UiTheme.Green : fit > 0 ? UiTheme.Amber : UiTheme.Red;
        _cursorText.Text = Loc.F("▣ {0} · {1}/{2} fit · R/T/Y rotate · Esc done", _stampName, fit, plan.Count);
        _cursorText.AddThemeColorOverride("font_color", col);
        _cursorTag.AddThemeStyleboxOverride("panel",
            UiTheme.Box(UiTheme.Bg with { A = 0.88f }, col with { A = 0.7f }, 1, 0, 6));
        PlaceTag();
        return true;
    }

    /// <summary>Runs sync passes until no further one was asked for (or the server is out of reach).</summary>
    private async Task RunAssemblySync()
    {
        _asmSyncing = true;
        try
        {
            do
            {
                _asmSyncAgain = false;
                if (!await SyncAssembliesOnce()) break;
            }
            while (_asmSyncAgain && IsInstanceValid(this));
        }
        finally
        {
            _asmSyncing = false;
        }
    }
}
