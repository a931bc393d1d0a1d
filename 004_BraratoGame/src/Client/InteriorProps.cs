using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Sim;

namespace Brarato.Game.Client;

/// <summary>
/// Decorative props declared by a blueprint.  Each <c>Blueprint.Props</c> entry
/// becomes one dressing piece whose mesh is welded from primitive shapes
/// (box, cylinder, ball, capsule) in a FIXED order, so every client builds the
/// same geometry.  Also checks a prop against the baked collision of the
/// modules it stands in.
/// </summary>
public static class InteriorProps
{
    public const string Prefix = "prop_";

    // Props stand this far above the cell's base.
    public const float DeckTop = 0.15f;

    /// <summary>
    /// An ordinal comparison keeps the test independent of the current culture.
    /// </summary>
    public static bool Is(string pieceName) => pieceName.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Adds one piece per blueprint prop that <c>RoomDecor.CheckAll</c> does not
    /// hide and whose cell holds a module (one of <paramref name="alive"/>, when
    /// given).  Returns how many were added.
    /// </summary>
    public static int AddTo(InteriorDressing.Plan plan, Blueprint bp, ShipGrid grid, IReadOnlyCollection<int> alive, float c)
    {
        var props = bp.Props;
        if (props == null || props.Count == 0) return 0;
        var issues = RoomDecor.CheckAll(bp, grid);
        int added = 0;
        for (int i = 0; i < props.Count; i++)
        {
            var p = props[i];
            // issues is read by the prop's index, so CheckAll's result is taken to line up one to
            // one with Props.
            if (RoomDecor.Hidden(issues[i]) || !grid.TryGetSlotAt(p.Cell, out var slot)) continue;
            // A null alive list lets every module count.
            if (alive != null && !alive.Contains(slot)) continue;
            // The piece name is Prefix + Id; Build strips the prefix back off to choose the
            // geometry.
            plan.Pieces.Add(new InteriorDressing.Piece(Prefix + p.Id, Xform(p, c), p.Cell));
            added++;
        }
        return added;
    }

    /// <summary>The prop's placement: yaw about +Y, lifted by <see cref="DeckTop"/>.</summary>
    public static Transform3D Xform(RoomProp p, float c = 2.5f)
    {
        var (x, y, z) = p.Position(c);
        // p.Yaw is in degrees. Only the height is raised by DeckTop.
        return new Transform3D(new Godot.Basis(Godot.Vector3.Up, Mathf.DegToRad((float)p.Yaw)), new Godot.Vector3(x, y + DeckTop, z));
    }

    /// <summary>
    /// Collision boxes of a module's baked scene, cached per module id.  Only
    /// CollisionShape3D nodes under a <c>_col</c>-suffixed node count.
    /// </summary>
    private static readonly Dictionary<string, Godot.Aabb[]> Furniture = new();
    /// <summary>
    /// The pattern is unanchored, so "_col" plus digits anywhere in a name matches, not only at its
    /// end.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ColName = new("_col\\d+", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>What blocks inside a module: one box per declared collision
    /// shape of <c>res://assets/modules/{id}.glb</c>, in module-local space.
    /// A module without a scene has none.</summary>
    public static Godot.Aabb[] FurnitureOf(string moduleId)
    {
        // The scene is loaded outside the lock, so two callers may both build the same module; the
        // later store replaces the earlier one.
        lock (Furniture) if (Furniture.TryGetValue(moduleId, out var cached)) return cached;
        var parts = new List<Godot.Aabb>();
        var path = $"res://assets/modules/{moduleId}.glb";

        if (ResourceLoader.Exists(path))
        {
            var packed = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (packed?.Instantiate() is Godot.Node3D scene)
            {
                // Searches the whole instance by type, including nodes without an owner.
                foreach (var cs in scene.FindChildren("*", nameof(Godot.CollisionShape3D), true, false).OfType<Godot.CollisionShape3D>())
                {
                    bool declared = false;
                    var xf = Godot.Transform3D.Identity;
                    for (Godot.Node n = cs; n != null && n != scene; n = n.GetParent())
                    {
                        // A shape counts if the shape itself or any ancestor below the scene root
                        // matches the pattern.
                        declared |= ColName.IsMatch(n.Name.ToString());
                        // Walking upward, each parent's transform is multiplied on the left, so xf
                        // ends up mapping shape-local points into scene-root space. The root's own
                        // transform is never applied, because the loop stops at the scene.
                        if (n is Godot.Node3D n3) xf = n3.Transform * xf;   // child-local → parent-local
                    }

                    // Convex shapes give their points, boxes their eight corners;
                    // any other shape adds nothing.
                    var verts = cs.Shape switch
                    {
                        ConvexPolygonShape3D c => c.Points,
                        BoxShape3D b => Enumerable.Range(0, 8).Select(k => new Godot.Aabb(-b.Size / 2f, b.Size).GetEndpoint(k)).ToArray(),
                        _ => Array.Empty<Godot.Vector3>(),
                    };
                    // Shapes off the declared path, or of other kinds, add no box.
                    if (declared && verts.Length > 0)
                    {
                        // Start at the first point with zero size and grow to
                        // every transformed point.
                        var box = new Godot.Aabb(xf * verts[0], Godot.Vector3.Zero);
                        foreach (var v in verts) box = box.Expand(xf * v);
                        parts.Add(box);
                    }
                }
                // The instance never enters the tree and is only measured, so it is freed here.
                scene.Free();
            }
        }
        // An empty result is cached as well, so a module without a scene or without declared
        // shapes is not probed again.
        var value = parts.ToArray();
        lock (Furniture) Furniture[moduleId] = value;
        return value;
    }

    /// <summary>
    /// \x60true\x60 when this prop's footprint overlaps, within its height band,
    /// furniture of a module it stands in.
    /// </summary>
    public static bool ClashesFurniture(ShipGrid grid, RoomProp p, PropDef d, float c = 2.5f)
    {
        var fp = RoomDecor.Footprint(p, d);
        // The modules the footprint crosses, found by sampling it.
        float top = p.Y * c + DeckTop;
        // A set keeps each module checked once however many samples fall inside it.
        var touched = new HashSet<int>();
        foreach (var (fx, fy) in fp.Samples(5))
            if (grid.TryGetSlotAt(new Int3(Mathf.FloorToInt(fx / c), p.Y, Mathf.FloorToInt(fy / c)), out var s))
                touched.Add(s);
        foreach (var slot in touched)
        {
            var m = grid.Modules[slot];
            var basis = new Godot.Basis(ShipGeometry.Q(GridRotation.ToQuaternion((int)m.Rotation)));
            var cen = m.CenterMeters(c);
            var at = new Godot.Vector3(cen.X, cen.Y, cen.Z);
            foreach (var part in FurnitureOf(m.Definition.Id))
            {
                // Piece-local AABB → room-local via the box's 8 CORNERS —
                // \x60part.Size / 2\x60 survives only a rotation that keeps
                // its axes square.
                var box = new Godot.Aabb(at + basis * part.Position, Godot.Vector3.Zero);
                for (int k = 0; k < 8; k++) box = box.Expand(at + basis * part.GetEndpoint(k));
                float a = box.Position.Y - top, b = box.End.Y - top;
                // a and b are the furniture's bottom and top measured from the prop's deck.
                // Furniture is skipped when it ends below Elev + 3 cm, starts above Elev + H - 3
                // cm, or rises less than 8 cm off the deck. With Elev 0 and H 0.8, a shelf
                // spanning 0.9 to 1.2 m gives a = 0.9 > 0.77 and is ignored.
                if (b < d.Elev + 0.03f || a > d.Elev + d.H - 0.03f || b < 0.08f) continue;   // outside the prop's height band
                // The rotated furniture box is reduced to its X/Z centre and half extents, and
                // overlap uses a margin of -0.03.
                var rect = new RoomDecor.Rect(box.GetCenter().X, box.GetCenter().Z, box.Size.X / 2, box.Size.Z / 2, 0);
                // The first overlapping box ends the search.
                if (rect.Overlaps(fp, -0.03f)) return true;
            }
        }
        return false;
    }

    // ======== the materials ========

    private static readonly Dictionary<string, Material> Mats = new();

    /// <summary>Material by name, cached.  <c>PROP_</c> names are procedural
    /// colours; every other name is loaded from
    /// <c>res://assets/materials/{name}.tres</c>, or null when missing.</summary>
    public static Material Mat(string name)
    {
        // A missing .tres is cached as null and is not looked up again.
        if (Mats.TryGetValue(name, out var cached)) return cached;
        if (name.StartsWith("PROP_", StringComparison.Ordinal))
        {
            var (hex, rough) = name switch
            {
                "PROP_Fabric" => ("3A4A5C", 0.95f),    // desk chair + bunk fabric
                "PROP_Blanket" => ("56708C", 0.95f),   // bunk bedding — lighter than the fabric under it
                "PROP_Pillow" => ("D5DCE4", 0.9f),
                "PROP_Leaf" => ("3F7C3B", 0.75f),
                "PROP_LeafDark" => ("2B5A31", 0.8f),
                "PROP_Soil" => ("2B2019", 1.0f),
                "PROP_Rug" => ("1F2833", 0.95f),
                _ => ("808080", 0.8f),
            };
            return Mats[name] = new StandardMaterial3D { ResourceName = name, AlbedoColor = new Color(hex), Roughness = rough };
        }
        var path = "res://assets/materials/" + name + ".tres";
        return Mats[name] = ResourceLoader.Exists(path) ? ResourceLoader.Load<Material>(path, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
    }

    /// <summary>
    /// Weld the piece's parts into ONE mesh with one SURFACE per material,
    /// surfaces in ordinal order of the material name, each given the
    /// material its parts named.
    /// </summary>
    public static ArrayMesh Build(string pieceName)
    {
        // The first Prefix.Length characters are cut without being compared. A name shorter than
        // the prefix throws here.
        var parts = Parts(pieceName[Prefix.Length..]);

        // Sorting by name with an ordinal comparer makes the surface order depend only on the
        // material names, not on part order or culture. The chair, for example, gets FR_Dark,
        // FR_Int_Plate, FR_Int_Trim, PROP_Fabric as surfaces 0 to 3.
        var byMat = new SortedDictionary<string, SurfaceTool>(StringComparer.Ordinal);
        foreach (var (s, c, size, m, b) in parts)
        {
            if (!byMat.TryGetValue(m, out var st))
            {
                // Each material gets one SurfaceTool, begun once on its first part.
                byMat[m] = st = new SurfaceTool();
                st.Begin(Godot.Mesh.PrimitiveType.Triangles);
            }
            PrimitiveMesh pm = s switch
            {
                InteriorProps.Shape.Cyl => new CylinderMesh { TopRadius = size.X / 2, BottomRadius = size.Z / 2, Height = size.Y, RadialSegments = 16, Rings = 1 },
                InteriorProps.Shape.Ball => new SphereMesh { Radius = size.X / 2, Height = size.Y, RadialSegments = 12, Rings = 6 },
                InteriorProps.Shape.Cap => new CapsuleMesh { Radius = size.X / 2, Height = size.Y, RadialSegments = 10, Rings = 3 },
                _ => new BoxMesh { Size = size },
            };
            // Primitive meshes are centred on their origin, so B turns the part about its own
            // centre C. A null B leaves it unturned.
            st.AppendFrom(pm, 0, new Transform3D(b ?? Godot.Basis.Identity, c));
        }

        var mesh = new ArrayMesh { ResourceName = pieceName };
        foreach (var (name, st) in byMat)
        {
            // Tangents are made per surface before it is committed.
            st.GenerateTangents();
            st.Commit(mesh);
            // Commit appends one surface, so the last index is the one just committed. Mat may
            // return null, which leaves that surface without a material.
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, Mat(name));
        }
        return mesh;
    }

    // ======== parts: Size is the BOX dims; C the center; y up from the piece's base ========

    private enum Shape { Box, Cyl, Ball, Cap }
    private readonly record struct Part(Shape S, Godot.Vector3 C, Godot.Vector3 Size, string M, Godot.Basis? B = null);
    private static Godot.Basis Yaw(float deg) => new(Godot.Vector3.Up, Mathf.DegToRad(deg));   // yaw about +Y
    /// <summary>
    /// A positive angle turns +Y toward +Z, so Pitch(12) tips a board's top toward the front.
    /// </summary>
    private static Godot.Basis Pitch(float deg) => new(Godot.Vector3.Right, Mathf.DegToRad(deg));

    /// <summary>
    /// The cargo crate both crate profiles use: body, base trim, lid, corner
    /// posts, hazard stripes on two faces and a small status glow.
    /// </summary>
    private static void Crate(List<Part> p, Godot.Vector3 at, float w, float h, float yaw = 0)
    {
        var b = Yaw(yaw);
        // Offsets are turned by the yaw before being added to at, so a crate turns about its own
        // base centre.
        Godot.Vector3 P(float x, float y, float z) => at + b * new Godot.Vector3(x, y, z);
        float f = w / 2;
        p.Add(new(Shape.Box, P(0, h / 2, 0), new(w - 0.06f, h - 0.08f, w - 0.06f), "FR_Dark", b));          // body
        p.Add(new(Shape.Box, P(0, 0.025f, 0), new(w, 0.05f, w), "FR_Int_Trim", b));                         // base trim
        p.Add(new(Shape.Box, P(0, h - 0.025f, 0), new(w, 0.05f, w), "FR_Int_Plate", b));                    // lid
        // Posts are 0.06 wide and centred 0.03 in from each edge, so their outer faces lie flush
        // with the crate. With w = 0.7 they stand at ±0.32.
        foreach (var (x, z) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            p.Add(new(Shape.Box, P(x * (f - 0.03f), h / 2, z * (f - 0.03f)), new(0.06f, h - 0.04f, 0.06f), "FR_Int_Trim", b));   // corners
        foreach (var a in new[] { -1f, 1f })
        {
            p.Add(new(Shape.Box, P(0, h * 0.62f, a * (f - 0.025f)), new(w * 0.42f, 0.07f, 0.012f), "FR_Hazard", b));
            p.Add(new(Shape.Box, P(-w * 0.3f, h * 0.38f, a * (f - 0.025f)), new(0.03f, h * 0.36f, 0.02f), "FR_Int_Trim", b));
        }
        p.Add(new(Shape.Box, P(w * 0.3f, h * 0.8f, f - 0.022f), new(0.09f, 0.02f, 0.012f), "FR_Emit_CoveBlue", b));   // tiny status glow
    }

    private static List<Part> Parts(string id)
    {
        var p = new List<Part>();
        switch (id)
        {
            case "crate":          // a single logistics crate, floor to ~0.6 m
                Crate(p, Godot.Vector3.Zero, 0.7f, 0.62f);
                break;
            case "crate_stack":    // two crates, the top one smaller and turned
                Crate(p, Godot.Vector3.Zero, 0.8f, 0.7f);
                // The upper crate sits on the lower lid at 0.7 m, shifted 2 cm and turned 14°.
                Crate(p, new Godot.Vector3(0.02f, 0.7f, -0.02f), 0.6f, 0.55f, 14);
                break;
            case "canister_rack":  // three hazard-banded canisters in a frame
                p.Add(new(Shape.Box, new(0, 0.04f, 0), new(1.0f, 0.08f, 0.5f), "FR_Dark"));
                p.Add(new(Shape.Box, new(0, 0.55f, -0.22f), new(1.0f, 1.0f, 0.05f), "FR_Int_Plate"));     // backing
                foreach (var x in new[] { -0.48f, 0.48f })
                    p.Add(new(Shape.Box, new(x, 0.52f, -0.02f), new(0.04f, 1.04f, 0.44f), "FR_Int_Trim"));  // side uprights
                foreach (var x in new[] { -0.3f, 0f, 0.3f })
                {
                    p.Add(new(Shape.Cyl, new(x, 0.5f, 0), new(0.26f, 0.84f, 0.26f), "FR_Int_Wall"));       // canister body
                    p.Add(new(Shape.Cyl, new(x, 0.95f, 0), new(0.16f, 0.08f, 0.2f), "FR_Int_Trim"));       // cap
                    p.Add(new(Shape.Cyl, new(x, 0.62f, 0), new(0.27f, 0.06f, 0.27f), "FR_Hazard"));        // band
                }
                p.Add(new(Shape.Box, new(0, 0.72f, 0.13f), new(0.98f, 0.04f, 0.03f), "FR_Int_Trim"));     // retaining bars
                p.Add(new(Shape.Box, new(0, 0.3f, 0.13f), new(0.98f, 0.04f, 0.03f), "FR_Int_Trim"));
                break;
            case "locker":         // a ~2 m tall standing kit locker
                p.Add(new(Shape.Box, new(0, 0.05f, 0), new(0.56f, 0.1f, 0.44f), "FR_Dark"));              // plinth
                p.Add(new(Shape.Box, new(0, 1.03f, -0.01f), new(0.6f, 1.86f, 0.46f), "FR_Int_Wall"));     // body
                p.Add(new(Shape.Box, new(0, 1.98f, 0), new(0.62f, 0.04f, 0.5f), "FR_Int_Trim"));          // top shoulder
                p.Add(new(Shape.Box, new(0, 1.03f, 0.225f), new(0.012f, 1.8f, 0.012f), "FR_Dark"));       // center seam
                p.Add(new(Shape.Box, new(-0.29f, 1.03f, 0.22f), new(0.02f, 1.86f, 0.03f), "FR_Int_Trim"));
                p.Add(new(Shape.Box, new(0.29f, 1.03f, 0.22f), new(0.02f, 1.86f, 0.03f), "FR_Int_Trim"));
                foreach (var x in new[] { -0.06f, 0.06f })                                                // twin handles
                    p.Add(new(Shape.Box, new(x, 1.05f, 0.235f), new(0.025f, 0.22f, 0.03f), "FR_Int_Trim"));
                for (int i = 0; i < 4; i++)                                                               // vents
                {
                    p.Add(new(Shape.Box, new(-0.15f, 1.62f + i * 0.045f, 0.226f), new(0.18f, 0.015f, 0.01f), "FR_Dark"));
                    p.Add(new(Shape.Box, new(0.15f, 1.62f + i * 0.045f, 0.226f), new(0.18f, 0.015f, 0.01f), "FR_Dark"));
                }
                p.Add(new(Shape.Box, new(0.15f, 1.4f, 0.227f), new(0.14f, 0.05f, 0.01f), "FR_Emit_Cove"));  // lit label
                break;
            case "shelf":          // wall shelving — two side uprights, four plates
                var bx = new[] { -0.58f, 0.58f };
                foreach (var x in bx)
                    p.Add(new(Shape.Box, new(x, 0.95f, 0), new(0.04f, 1.9f, 0.45f), "FR_Int_Trim"));
                p.Add(new(Shape.Box, new(0, 0.95f, -0.2f), new(1.14f, 1.86f, 0.03f), "FR_Dark"));         // the back panel
                // Stock boxes in five tones, chosen per plate and slot.
                var tones = new[] { "FR_Int_Wall", "FR_Tan", "FR_Int_Plate", "FR_Olive", "FR_Dark" };
                for (int i = 0; i < 4; i++)
                {
                    // Plates stand at 0.08, 0.64, 1.20 and 1.76 m. The top plate carries no stock.
                    float py = 0.08f + i * 0.56f;
                    p.Add(new(Shape.Box, new(0, py, 0), new(1.14f, 0.035f, 0.44f), "FR_Int_Plate"));      // the plate
                    p.Add(new(Shape.Box, new(0, py + 0.02f, 0.21f), new(1.14f, 0.03f, 0.02f), "FR_Int_Trim"));   // lip
                    if (i == 3) continue;
                    float x = -0.5f;
                    for (int j = 0; j < 4; j++)
                    {
                        // Widths step 0.16 to 0.28 m and heights 0.18 to 0.36 m, varied by plate
                        // and slot. On the lowest plate this gives widths 0.16, 0.28 and 0.24. A
                        // fourth box of 0.20 would end at 0.56 and is dropped by the check below,
                        // so that row holds three boxes.
                        float w = 0.16f + (i * 7 + j * 3) % 4 * 0.04f, ht = 0.18f + (i * 5 + j) % 3 * 0.09f;
                        // A box that would pass 0.55 m ends the row, and the loop adds no further
                        // boxes on that plate.
                        if (x + w > 0.55f) break;
                        // Each box is drawn 2 cm narrower than its slot. The tone cycles through
                        // the five by (i * 3 + j) mod 5.
                        p.Add(new(Shape.Box, new(x + w / 2, py + 0.02f + ht / 2, -0.02f), new(w - 0.02f, ht, 0.3f), tones[(i * 3 + j) % tones.Length]));
                        x += w + 0.06f;
                    }
                }
                p.Add(new(Shape.Box, new(0, 1.86f, 0.18f), new(1.1f, 0.02f, 0.02f), "FR_Emit_Cove"));    // top glow strip
                break;
            case "console":        // a helm/ops console
                p.Add(new(Shape.Box, new(0, 0.42f, -0.12f), new(0.7f, 0.84f, 0.32f), "FR_Dark"));        // pedestal
                p.Add(new(Shape.Box, new(0, 0.04f, -0.05f), new(0.9f, 0.08f, 0.5f), "FR_Int_Trim"));     // foot rail
                p.Add(new(Shape.Box, new(0, 0.88f, 0.02f), new(1f, 0.06f, 0.6f), "FR_Int_Plate", Pitch(12)));           // the desk — a tipped board
                p.Add(new(Shape.Box, new(0, 0.91f, 0.04f), new(0.84f, 0.012f, 0.42f), "FR_Screen", Pitch(12)));         // inlaid display
                p.Add(new(Shape.Box, new(0, 0.86f, 0.32f), new(1f, 0.03f, 0.03f), "FR_Int_Trim"));                      // front rim
                p.Add(new(Shape.Box, new(0, 1f, -0.27f), new(0.9f, 0.3f, 0.05f), "FR_Int_Wall", Pitch(-14)));           // upright panel
                p.Add(new(Shape.Box, new(0, 1.01f, -0.24f), new(0.78f, 0.22f, 0.01f), "FR_Screen", Pitch(-14)));        // upright display
                p.Add(new(Shape.Box, new(0, 0.1f, 0.21f), new(0.86f, 0.02f, 0.02f), "FR_Emit_CoveBlue"));  // underside glow
                break;
            case "table":          // a mess table on a single pedestal
                p.Add(new(Shape.Box, new(0, 0.735f, 0), new(1.3f, 0.05f, 0.8f), "FR_Int_Plate"));         // top
                p.Add(new(Shape.Box, new(0, 0.705f, 0), new(1.24f, 0.03f, 0.74f), "FR_Int_Trim"));        // under-rail
                p.Add(new(Shape.Cyl, new(0, 0.36f, 0), new(0.16f, 0.66f, 0.2f), "FR_Dark"));              // pedestal
                p.Add(new(Shape.Cyl, new(0, 0.02f, 0), new(0.56f, 0.04f, 0.6f), "FR_Int_Trim"));          // foot
                p.Add(new(Shape.Box, new(0, 0.68f, 0), new(0.9f, 0.015f, 0.4f), "FR_Emit_Warm"));         // underside glow
                break;
            case "chair":          // a seat — foot ring, stem, seat plate, padded seat, back
                p.Add(new(Shape.Cyl, new(0, 0.02f, 0), new(0.46f, 0.04f, 0.5f), "FR_Int_Trim"));
                p.Add(new(Shape.Cyl, new(0, 0.24f, 0), new(0.07f, 0.42f, 0.09f), "FR_Dark"));
                p.Add(new(Shape.Box, new(0, 0.46f, 0.02f), new(0.5f, 0.06f, 0.48f), "FR_Int_Plate"));
                p.Add(new(Shape.Box, new(0, 0.51f, 0.03f), new(0.46f, 0.06f, 0.44f), "PROP_Fabric"));     // padded seat
                p.Add(new(Shape.Box, new(0, 0.74f, -0.22f), new(0.48f, 0.44f, 0.05f), "FR_Int_Plate", Pitch(-8)));        // back panel
                p.Add(new(Shape.Box, new(0, 0.75f, -0.19f), new(0.42f, 0.36f, 0.04f), "PROP_Fabric", Pitch(-8)));         // padded back
                foreach (var x in new[] { -0.25f, 0.25f })
                    p.Add(new(Shape.Box, new(x, 0.6f, 0), new(0.04f, 0.04f, 0.4f), "FR_Int_Trim"));       // armrests
                break;
            case "bench":          // a padded bench
                p.Add(new(Shape.Box, new(0, 0.2f, -0.02f), new(1.36f, 0.4f, 0.44f), "FR_Int_Wall"));      // base slab
                p.Add(new(Shape.Box, new(0, 0.03f, 0), new(1.3f, 0.06f, 0.4f), "FR_Dark"));               // foot rail
                p.Add(new(Shape.Box, new(0, 0.44f, 0), new(1.4f, 0.08f, 0.5f), "PROP_Fabric"));            // seat
                p.Add(new(Shape.Box, new(0, 0.4f, 0.235f), new(1.4f, 0.03f, 0.03f), "FR_Int_Trim"));      // front edge trim
                p.Add(new(Shape.Box, new(0, 0.08f, 0.205f), new(1.2f, 0.015f, 0.015f), "FR_Emit_CoveBlue")); // underside glow
                break;
            case "bunk":           // a two-tier bunk with a ladder
                foreach (var z in new[] { -0.44f, 0.44f })
                    foreach (var x in new[] { -0.97f, 0.97f })
                        p.Add(new(Shape.Box, new(x, 0.9f, z), new(0.06f, 1.8f, 0.06f), "FR_Int_Trim"));   // corner posts
                foreach (var py in new[] { 0.32f, 1.22f })
                {
                    p.Add(new(Shape.Box, new(0, py, 0), new(2.0f, 0.08f, 0.94f), "FR_Int_Plate"));         // sleep deck
                    p.Add(new(Shape.Box, new(0, py + 0.03f, 0.46f), new(1.9f, 0.1f, 0.03f), "FR_Int_Wall"));   // guard rail
                    p.Add(new(Shape.Box, new(0.05f, py + 0.11f, 0), new(1.84f, 0.14f, 0.84f), "PROP_Fabric"));              // mattress
                    p.Add(new(Shape.Box, new(0.22f, py + 0.19f, 0.02f), new(1.4f, 0.04f, 0.86f), "PROP_Blanket"));           // blanket
                    // The capsule is turned a quarter turn about X so it lies along Z, across the
                    // 0.94 m deck.
                    p.Add(new(Shape.Cap, new(-0.74f, py + 0.23f, -0.04f), new(0.22f, 0.66f, 0.22f), "PROP_Pillow", new(Godot.Vector3.Right, Mathf.Pi / 2))); // pillow
                    p.Add(new(Shape.Box, new(0, py - 0.05f, 0.45f), new(1.6f, 0.012f, 0.012f), "FR_Emit_Warm"));   // edge glow
                }
                p.Add(new(Shape.Box, new(0, 1.42f, 0.46f), new(1.94f, 0.04f, 0.04f), "FR_Int_Trim"));     // top rail
                p.Add(new(Shape.Box, new(0, 0.07f, 0), new(1.96f, 0.14f, 0.9f), "FR_Dark"));              // foot base
                p.Add(new(Shape.Box, new(-0.5f, 0.09f, 0.452f), new(0.3f, 0.025f, 0.01f), "FR_Int_Trim")); // base trims
                p.Add(new(Shape.Box, new(0.5f, 0.09f, 0.452f), new(0.3f, 0.025f, 0.01f), "FR_Int_Trim"));
                for (int i = 0; i < 4; i++)                                                               // ladder rungs
                    p.Add(new(Shape.Box, new(0.97f, 0.45f + i * 0.25f, 0.31f), new(0.03f, 0.03f, 0.24f), "FR_Int_Trim"));
                p.Add(new(Shape.Box, new(0.97f, 0.9f, 0.18f), new(0.05f, 1.2f, 0.04f), "FR_Int_Trim"));   // ladder stile
                break;
            case "plant":          // a potted plant — a ring of leaning leaves over the soil
                p.Add(new(Shape.Cyl, new(0, 0.24f, 0), new(0.5f, 0.48f, 0.42f), "FR_Int_Wall"));          // pot body
                p.Add(new(Shape.Cyl, new(0, 0.47f, 0), new(0.54f, 0.04f, 0.54f), "FR_Int_Trim"));         // rim
                p.Add(new(Shape.Cyl, new(0, 0.03f, 0), new(0.44f, 0.06f, 0.44f), "FR_Dark"));             // foot block
                p.Add(new(Shape.Cyl, new(0, 0.47f, 0), new(0.44f, 0.04f, 0.44f), "PROP_Soil"));           // soil
                const int Leaves = 14;
                for (int i = 0; i < Leaves; i++)
                {
                    // Spacing is 360/14, about 25.7°, and odd leaves are turned a further 11° so
                    // the ring is not regular.
                    float yaw = i * 360f / Leaves + i % 2 * 11;
                    // Droop cycles through 4, 9 and 14°.
                    float droop = 4 + i % 3 * 5;                    // 4–14° from vertical
                    // (i * 7) % 5 runs 0 to 4, giving 0.50 to 0.80 m in steps of 0.075.
                    float ln = 0.5f + i * 7 % 5 * 0.075f;           // 0.50–0.80 m, staggered
                    // The droop about X is applied first and then the yaw, so every leaf tips
                    // outward along its own heading.
                    var lean = Yaw(yaw) * new Godot.Basis(Godot.Vector3.Right, Mathf.DegToRad(droop));
                    var push = Yaw(yaw) * new Godot.Vector3(0, 0, 0.04f + i % 2 * 0.03f);
                    // The leaf's centre sits half its length up the leaned axis from the
                    // pushed-out base point at 0.48 m. Its lower end therefore starts at the soil
                    // line and the leaf tilts outward from there.
                    p.Add(new(Shape.Box, new Godot.Vector3(0, 0.48f, 0) + push + lean * new Godot.Vector3(0, ln / 2, 0), new(0.055f, ln, 0.012f), i % 3 == 0 ? "PROP_LeafDark" : "PROP_Leaf", lean));
                }
                break;
            case "floor_lamp":     // a standing lamp with a warm underglow
                p.Add(new(Shape.Cyl, new(0, 0.02f, 0), new(0.34f, 0.04f, 0.36f), "FR_Dark"));             // foot flange
                p.Add(new(Shape.Cyl, new(0, 0.75f, 0), new(0.035f, 1.42f, 0.035f), "FR_Int_Trim"));       // pole
                p.Add(new(Shape.Cyl, new(0, 1.5f, 0), new(0.22f, 0.2f, 0.34f), "FR_Int_Plate"));          // shade
                p.Add(new(Shape.Cyl, new(0, 1.405f, 0), new(0.3f, 0.012f, 0.3f), "FR_Emit_Warm"));        // warm underglow
                p.Add(new(Shape.Cyl, new(0, 1.6f, 0), new(0.23f, 0.02f, 0.23f), "FR_Int_Trim"));          // rim
                break;
            case "rug":            // a flat rug with an edge binding
                p.Add(new(Shape.Box, new(0, 0.008f, 0), new(1.8f, 0.016f, 1.1f), "PROP_Rug"));
                foreach (var z in new[] { -0.5f, 0.5f })
                    p.Add(new(Shape.Box, new(0, 0.018f, z), new(1.7f, 0.006f, 0.025f), "FR_Int_Trim"));   // edge binding
                foreach (var x in new[] { -0.85f, 0.85f })
                    p.Add(new(Shape.Box, new(x, 0.018f, 0), new(0.025f, 0.006f, 1f), "FR_Int_Trim"));
                break;
            case "screen":         // a wall display — one framed plane
                const float Top = 1.08f;   // bottom of the frame
                p.Add(new(Shape.Box, new(0, Top + 0.37f, -0.015f), new(1.3f, 0.74f, 0.04f), "FR_Dark"));             // bezel
                p.Add(new(Shape.Box, new(0, Top + 0.38f, 0.008f), new(1.2f, 0.64f, 0.01f), "FR_Screen"));            // display
                p.Add(new(Shape.Box, new(0, Top + 0.015f, 0.01f), new(1.3f, 0.03f, 0.05f), "FR_Int_Trim"));          // bottom rail
                p.Add(new(Shape.Box, new(0, Top + 0.735f, 0.01f), new(1.3f, 0.02f, 0.05f), "FR_Int_Trim"));          // top rail
                p.Add(new(Shape.Box, new(0.5f, Top + 0.04f, 0.03f), new(0.12f, 0.012f, 0.01f), "FR_Emit_CoveBlue")); // status glow
                break;
            case "wall_lamp":   // wall sconce
                const float Wl = 1.62f;   // bottom of the sconce
                p.Add(new(Shape.Box, new(0, Wl + 0.08f, -0.04f), new(0.55f, 0.16f, 0.06f), "FR_Int_Trim"));          // wall plate
                p.Add(new(Shape.Box, new(0, Wl + 0.1f, 0.02f), new(0.5f, 0.08f, 0.1f), "FR_Int_Plate"));             // lamp body
                p.Add(new(Shape.Box, new(0, Wl + 0.055f, 0.03f), new(0.44f, 0.01f, 0.08f), "FR_Emit_Warm"));         // glow strips
                p.Add(new(Shape.Box, new(0, Wl + 0.145f, 0.03f), new(0.44f, 0.01f, 0.08f), "FR_Emit_Warm"));
                break;
            case "wall_cabinet":   // wall-hung cabinet
                const float Cy = 1.3f;
                p.Add(new(Shape.Box, new(0, Cy + 0.27f, 0), new(1f, 0.5f, 0.34f), "FR_Int_Wall"));        // body
                p.Add(new(Shape.Box, new(0, Cy + 0.01f, 0), new(1f, 0.02f, 0.34f), "FR_Int_Trim"));       // plinth
                p.Add(new(Shape.Box, new(0, Cy + 0.53f, 0), new(1f, 0.02f, 0.34f), "FR_Int_Trim"));       // top cap
                p.Add(new(Shape.Box, new(0, Cy + 0.27f, 0.171f), new(0.01f, 0.46f, 0.01f), "FR_Dark"));   // center seam
                p.Add(new(Shape.Box, new(-0.06f, Cy + 0.18f, 0.18f), new(0.02f, 0.14f, 0.02f), "FR_Int_Trim"));       // two pulls
                p.Add(new(Shape.Box, new(0.06f, Cy + 0.18f, 0.18f), new(0.02f, 0.14f, 0.02f), "FR_Int_Trim"));
                p.Add(new(Shape.Box, new(0, Cy - 0.005f, 0.1f), new(0.9f, 0.01f, 0.06f), "FR_Emit_Warm"));     // lit line under the base
                break;

            default:
                // An unknown id — blocky, never invisible.
                p.Add(new(Shape.Box, new(0, 0.3f, 0), new(0.6f, 0.6f, 0.6f), "FR_Dark"));
                break;
        }
        return p;
    }
}
