/*
 * Turns a blueprint's hull details into scene nodes under this node. Each detail is sanitized,
 * assigned to the module slot it sits on, dropped when that slot is not in the alive set, and
 * grouped by kind. Number details become one text label each. Every other kind is baked from a
 * per-kind unit mesh, cached once in a static table, into two shared vertex lists: one for painted
 * body geometry and one for emissive lenses. Those lists become at most two surfaces on a single
 * merged mesh instance.
 */
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;

namespace Brarato.Game.Client
{
    /// <summary>
    /// Draws a blueprint's hull details (<see cref="HullDetail"/>) as a Node3D child of
    /// a hull mesh, in mesh-local units. Each detail belongs to the item under it,
    /// otherwise its nearest neighbour; details of destroyed items are skipped.
    /// Two merged draws for all shapes (body and lens), plus the glyph pass.
    /// </summary>
    public partial class HullDetailsView : Node3D
    {
        /// <summary>Detail counts by kind, last <see cref="Build"/> pass (HullDetails test).</summary>
        public readonly Dictionary<HullDetailKind, int> Counts = new();

        /// <summary>How many details belonged to destroyed items in the last pass (tests).</summary>
        public int Hidden { get; private set; }

        /// <summary>How many merged surfaces the last pass drew (merge assertions).</summary>
        public int DrawSurfaces { get; private set; }

        /// <summary>
        /// Per-kind cache filled by Kit under a lock and shared by every instance. It holds the
        /// combined unit mesh plus the unbaked body and lens builders that Build copies from.
        /// </summary>
        private static readonly Dictionary<HullDetailKind, (ArrayMesh mesh, Mb body, Mb glow)> Meshes = new();
        /// <summary>
        /// Kit vertex colours. Build multiplies them by the slot colour, so White parts show the
        /// slot colour itself while the two greys stay dark.
        /// </summary>
        private static readonly Color W = Colors.White, Dk = new(0.22f, 0.23f, 0.25f), Bk = new(0.06f, 0.06f, 0.065f);

        /// <summary>
        /// Rebuilds everything on each call. alive may be null, in which case nothing is hidden.
        /// paint supplies slot and lens colours, while the number text comes from the blueprint's
        /// own paint.
        /// </summary>
        public void Build(Blueprint bp, ModuleCatalog cat, HashSet<int> alive, HullPaint paint)
        {
            // QueueFree defers deletion to the end of the frame, so the previous pass's labels and
            // merged mesh remain children until then.
            foreach (var ch in GetChildren()) ch.QueueFree();
            Counts.Clear();
            Hidden = 0;
            DrawSurfaces = 0;
            var list = bp.HullDetails;
            // A missing or empty list still leaves the old children queued for freeing and every
            // counter at zero.
            if (list == null || list.Count == 0) return;
            var cellSlot = CellSlots(bp, cat);

            var byKind = new Dictionary<HullDetailKind, List<HullDetail>>();
            foreach (var raw in list)
            {
                var d = raw.Sanitized();
                int anchor = AnchorSlot(d, cellSlot);
                // A detail with no owner (anchor -1) is always drawn. Only one owned by a slot
                // missing from alive is hidden and counted.
                if (alive != null && anchor >= 0 && !alive.Contains(anchor)) { Hidden++; continue; }
                if (!byKind.TryGetValue(d.Kind, out var l)) byKind[d.Kind] = l = new List<HullDetail>();
                l.Add(d);
            }
            // Hull number: one label per number detail.
            string num = bp.HullPaint?.HullNumber is { Length: > 0 } n ? n : "00";
            // These accumulators are shared across all kinds, so the whole pass ends up as one
            // body surface and one lens surface however many kinds appear.
            var body = new Mb(); var glow = new Mb();
            foreach (var (kind, details) in byKind)
            {
                Counts[kind] = details.Count;
                // Number details skip the mesh path, and each label counts as one draw surface.
                if (kind == HullDetailKind.Number)
                {
                    foreach (var d in details)
                        AddChild(NumberLabel(d, num, SlotColor(d.Color, paint)));
                    DrawSurfaces += details.Count;
                    continue;
                }
                var (mesh, meshBody, meshGlow) = Kit(kind);
                // paint the shapes per slot: primary, accent, a touch darker, or glow
                Color lens = LensColor(kind, paint);
                foreach (var d in details)
                {
                    Transform3D x = Xform(d);
                    // The inverse transpose is the normal matrix for x. Append renormalizes
                    // afterwards, so the uniform scale from Xform drops out of the normals.
                    Basis nb = x.Basis.Inverse().Transposed();
                    Color slotC = SlotColor(d.Color, paint);
                    // Body vertices multiply their kit colour by the slot colour. Lens vertices
                    // ignore their kit colour and all take the one lens colour for this kind.
                    body.Append(meshBody, x, nb, c => c * slotC);
                    glow.Append(meshGlow, x, nb, _ => lens);
                }
            }
            // Commit skips empty builders, so the merged mesh has zero, one or two surfaces; with
            // zero, no node is added.
            var mi = new ArrayMesh();
            body.Commit(mi, Body);
            glow.Commit(mi, Glow);
            if (mi.GetSurfaceCount() > 0)
            {
                // Beyond 800 units from the camera the merged details are not drawn; labels cut
                // off at 400.
                var node = new MeshInstance3D { Mesh = mi, Name = "details_merged", VisibilityRangeEnd = 800f };
                AddChild(node); DrawSurfaces += mi.GetSurfaceCount();
            }
        }

        private static ShaderMaterial _body, _glow;
        /// <summary>
        /// Created lazily once and shared by every merged and kit mesh. The fragment takes its
        /// albedo straight from the baked vertex colour.
        /// </summary>
        private static ShaderMaterial Body => _body ??= new ShaderMaterial { Shader = new Shader
        {
            Code = "shader_type spatial;\nrender_mode cull_back;\nvoid fragment() {\n    ALBEDO = COLOR.rgb;\n    METALLIC = 0.55;\n    ROUGHNESS = 0.55;\n}"
        }};
        /// <summary>
        /// The vertex colour reaches the fragment through a varying and drives emission at five
        /// times its value over a dim albedo, so LensColor decides the glow.
        /// </summary>
        private static ShaderMaterial Glow => _glow ??= new ShaderMaterial { Shader = new Shader
        {
            Code = "shader_type spatial;\nrender_mode cull_back;\nvarying vec3 lens;\nvoid vertex() { lens = COLOR.rgb; }\nvoid fragment() {\n    ALBEDO = lens * 0.25;\n    EMISSION = lens * 5.0;\n    ROUGHNESS = 0.3;\n}"
        }};

        /// <summary>Local transform: local +Y = surface normal, then scale and spin.</summary>
        public static Transform3D Xform(HullDetail d)
        {
            // Builds a frame with Y along the normal, using world Back projected onto the surface
            // plane as "up". For n = (0,1,0), up = (0,0,1) and right = n × up = (1,0,0), giving
            // the identity basis.
            Vector3 n = new Vector3(d.NX, d.NY, d.NZ).Normalized();
            Vector3 up = Vector3.Back - n * n.Dot(Vector3.Back);
            // When the normal is nearly parallel to Back, the projection almost vanishes (squared
            // length under 1e-4), so Right is projected instead. For example, n = (0,0,1) gives up
            // = (1,0,0) and right = (0,1,0).
            if (up.LengthSquared() < 1e-4f) up = Vector3.Right - n * n.Dot(Vector3.Right);
            up = up.Normalized();
            Vector3 right = n.Cross(up).Normalized();
            // The columns are X = right, Y = normal, Z = up, so kit shapes built upward along
            // local +Y stand out from the surface.
            Basis b = new Basis(right, n, up);
            // Spin is in degrees and turns the frame about the normal itself, so it never tips the
            // detail off the surface.
            if (d.Spin != 0) b = new Basis(n, Mathf.DegToRad(d.Spin)) * b;
            return new Transform3D(b.Scaled(Vector3.One * d.Scale), new Vector3(d.X, d.Y, d.Z));
        }

        /// <summary>Palette slot → actual colour, taken from the hull's own paint.</summary>
        public static Color SlotColor(HullDetailColor slot, HullPaint paint) => slot switch
        {
            HullDetailColor.Accent => paint.Accent,
            HullDetailColor.Dark => new Color(0.16f, 0.17f, 0.18f),
            HullDetailColor.Secondary => (paint.Secondary ?? paint.Base) * 1.6f,
            HullDetailColor.Glow => paint.Glow,
            _ => paint.Base * 1.6f,
        } with { A = 1 };

        /// <summary>
        /// The lens colour is chosen per kind, not per detail. Spot lamps are a fixed warm white.
        /// Antennas and nav lamps use the nav colour at full strength when nav lights are on and at
        /// 15% otherwise. Every other kind uses the paint's glow.
        /// </summary>
        private static Color LensColor(HullDetailKind kind, HullPaint paint) => kind switch
        {
            HullDetailKind.SpotLamp => new Color(1, 0.93f, 0.8f),
            HullDetailKind.Antenna or HullDetailKind.NavLamp =>
                paint.NavLights ? paint.Nav : paint.Nav * 0.15f,
            _ => paint.Glow,
        };

        /// <summary>Glyph pass: the hull number on the detail's face, lifted slightly
        /// off the surface along its normal.</summary>
        private static Label3D NumberLabel(HullDetail d, string text, Color c)
        {
            // The label reuses the detail frame reordered: label X is the detail's right, label Y
            // (text up) is its −Z, and label Z, the side the text faces, is the normal. Those
            // columns carry the detail's scale, so the text scales too; at scale 1, 96 px × 0.008
            // gives about 0.77 units of height.
            Transform3D x = Xform(d);
            // upright text: face normal = label-local Z
            Basis b = new Basis(x.Basis.X, -x.Basis.Z, x.Basis.Y);
            // The lift uses the normalized normal, so the label sits 0.03 units off the surface
            // whatever the detail's scale.
            return new Label3D
            {
                Text = text, Font = UiTheme.Title, FontSize = 96, PixelSize = 0.008f,
                Modulate = c, OutlineSize = 0, Shaded = true, DoubleSided = false,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
                Transform = new Transform3D(b, x.Origin + x.Basis.Y.Normalized() * 0.03f),
                Name = "detail_number", VisibilityRangeEnd = 400,
            };
        }

        /// <summary>Which assembly item owns each occupied cell.</summary>
        public static Dictionary<Int3, int> CellSlots(Blueprint bp, ModuleCatalog cat)
        {
            // Maps each grid cell to its owning module slot by laying the blueprint's modules out
            // on a ShipGrid. If two modules list the same cell, the later one enumerated wins.
            var d = new Dictionary<Int3, int>();
            var grid = new ShipGrid(bp.Modules, cat, null, null);
            foreach (var pm in grid.Modules.Values)
                foreach (var c in pm.Cells) d[c] = pm.Slot;
            return d;
        }

        /// <summary>Who a detail belongs to: the item under it (walking inward against the
        /// normal so details on a thin skin still claim), else the nearest item.</summary>
        public static int AnchorSlot(HullDetail d, Dictionary<Int3, int> cellSlot)
        {
            // Cells are 2.5 units on a side, so a point's cell is floor(coord / 2.5) per axis;
            // −0.1 falls in cell −1.
            const float cell = 2.5f;
            Vector3 p = new Vector3(d.X, d.Y, d.Z);
            Vector3 outward = new Vector3(d.NX, d.NY, d.NZ);
            // Samples 18 points inward, from t = 0.05 to 3.45 in steps of 0.2, a little over one
            // cell deep. The normal is not normalized here, so a longer normal probes farther.
            // Example: p.Y = 2.6 with normal (0,1,0) samples 2.55 (cell 1), then 2.35 (cell 0).
            for (float t = 0.05f; t <= 3.5f; t += 0.2f)
            {
                Vector3 q = p - outward * t;
                var c = new Int3(Mathf.FloorToInt(q.X / cell), Mathf.FloorToInt(q.Y / cell),
                    Mathf.FloorToInt(q.Z / cell));
                if (cellSlot.TryGetValue(c, out var slot)) return slot;
            }
            // Fallback: the owner of the cell whose centre is nearest, but only within 3 units
            // (squared distance under 9). Otherwise the result is -1. On ties, the first cell met
            // is kept.
            int best = -1;
            float bestD = 9f;
            foreach (var (c, slot) in cellSlot)
            {
                float dist = ((new Vector3(c.X, c.Y, c.Z) + Vector3.One * 0.5f) * cell).DistanceSquaredTo(p);
                if (dist < bestD) (best, bestD) = (slot, dist);
            }
            return best;
        }

        /// <summary>The unit mesh per kind, in local units with vertex colours. The kit also
        /// keeps the same shape split by material: body and emissive lens. Built once per kind.</summary>
        public static ArrayMesh MeshOf(HullDetailKind kind) => Kit(kind).mesh;

        private static (ArrayMesh mesh, Mb body, Mb glow) Kit(HullDetailKind kind)
        {
            // The lock guards the static cache; every caller for a kind gets the same tuple,
            // builders included.
            lock (Meshes)
            {
                if (Meshes.TryGetValue(kind, out var hit)) return hit;
                var mb = new Mb(); var lens = new Mb();
                switch (kind)
                {
                    // Each case builds a unit shape rising from about y = −0.05 along +Y: painted
                    // parts go into mb, emissive parts into lens.
                    case HullDetailKind.Antenna:
                        mb.Cyl(new(0, -0.05f, 0), new(0, 0.1f, 0), 0.16f, 0.12f, 8, Dk);
                        mb.Cyl(new(0, 0.1f, 0), new(0, 1.7f, 0), 0.035f, 0.02f, 6, W, false);
                        mb.Box(new(-0.22f, 0.9f, -0.015f), new(0.44f, 0.03f, 0.03f), W);
                        lens.Ball(new(0, 1.74f, 0), 0.055f, W);
                        break;
                    case HullDetailKind.Vent:
                        mb.Box(new(-0.5f, -0.04f, -0.35f), new(1, 0.10f, 0.7f), W);
                        // Six dark slats, 0.10 apart across the plate's depth.
                        for (int k = 0; k < 6; k++)
                            mb.Box(new(-0.42f, 0.06f, -0.29f + k * 0.10f), new(0.84f, 0.05f, 0.045f), Dk);
                        break;
                    case HullDetailKind.Fin:
                        {
                            // The fin is a thin slab: two side faces 0.07 apart, listed in
                            // opposite order so each faces outward, plus front, rear and top
                            // edges.
                            var b0 = new Vector3(0, -0.05f, -0.7f); var b1 = new Vector3(0, -0.05f, 0.7f);
                            var t0 = new Vector3(0, 0.85f, 0.05f); var t1 = new Vector3(0, 0.85f, 0.6f);
                            Vector3 e = new(0.035f, 0, 0);
                            mb.Quad(t0 + e, t1 + e, b1 + e, b0 + e, W);
                            mb.Quad(b1 - e, t1 - e, t0 - e, b0 - e, W);
                            mb.Quad(t0 - e, t0 + e, b0 + e, b0 - e, Dk);
                            mb.Quad(t1 + e, t1 - e, b1 - e, b1 + e, W);
                            mb.Quad(t1 - e, t1 + e, t0 + e, t0 - e, W);
                            lens.Ball(t1 + new Vector3(0, 0.02f, 0), 0.04f, W);
                            break;
                        }
                    case HullDetailKind.NavLamp:
                        mb.Box(new Vector3(-0.13f, -0.04f, -0.13f), new Vector3(0.26f, 0.10f, 0.26f), Dk);
                        lens.Ball(new(0, 0.10f, 0), 0.085f, W);
                        break;
                    case HullDetailKind.SpotLamp:
                        mb.Cyl(new Vector3(0, -0.04f, 0), new Vector3(0, 0.12f, 0), 0.12f, 0.10f, 8, Dk);
                        mb.Cyl(new Vector3(0, 0.12f, 0.05f), new Vector3(0, 0.30f, -0.18f), 0.16f, 0.20f, 10, W, false);
                        lens.Cyl(new Vector3(0, 0.29f, -0.165f), new Vector3(0, 0.30f, -0.18f), 0.17f, 0.17f, 10, W);
                        break;
                    case HullDetailKind.Dish:
                        mb.Cyl(new Vector3(0, -0.05f, 0), new Vector3(0, 0.45f, 0), 0.07f, 0.05f, 6, Dk);
                        // The dish is a paraboloid around ax, which is tilted toward −Z. Bell(a,
                        // z) is the point at angle a and radius z, pushed z²·0.6 along the axis,
                        // so the rim at z = 0.6 sits 0.216 up the axis.
                        Vector3 c = new(0, 0.55f, 0), ax = new Vector3(0, 0.8f, -0.6f).Normalized();
                        Vector3 u = ax.Cross(Vector3.Right).Normalized(), w = ax.Cross(u);
                        Vector3 Bell(float a, float z) => c + (u * Mathf.Cos(a) + w * Mathf.Sin(a)) * z + ax * (z * z * 0.6f);
                        // Built as 14 segments by 3 rings. Each cell gets two quads with opposite
                        // winding, so under back-face culling one side of the bowl shows Dk and
                        // the other W.
                        for (int i = 0; i < 14; i++) for (int k = 0; k < 3; k++)
                            {
                                float a0 = 6.2831855f * i / 14, a1 = 6.2831855f * (i + 1) / 14;
                                float z0 = 0.6f * k / 3, z1 = 0.6f * (k + 1) / 3;
                                mb.Quad(Bell(a0, z0), Bell(a1, z0), Bell(a1, z1), Bell(a0, z1), Dk);
                                mb.Quad(Bell(a0, z0), Bell(a0, z1), Bell(a1, z1), Bell(a1, z0), W);
                            }
                        // Feed arm along the axis, ending just short of the lens ball at 0.46.
                        mb.Cyl(c, c + ax * 0.45f, 0.02f, 0.015f, 5, Dk, false);
                        lens.Ball(c + ax * 0.46f, 0.030f, W);
                        break;
                    case HullDetailKind.Greeble:
                        mb.Box(new Vector3(-0.6f, -0.05f, -0.4f), new Vector3(1.2f, 0.12f, 0.8f), W);
                        mb.Box(new Vector3(-0.5f, 0.07f, -0.3f), new Vector3(0.45f, 0.18f, 0.3f), Dk);
                        mb.Box(new Vector3(0.05f, 0.07f, -0.32f), new Vector3(0.4f, 0.10f, 0.5f), W);
                        mb.Box(new Vector3(-0.45f, 0.07f, 0.1f), new Vector3(0.3f, 0.26f, 0.22f), W);
                        mb.Cyl(new Vector3(0.25f, 0.17f, 0.25f), new Vector3(0.25f, 0.32f, 0.25f), 0.09f, 0.09f, 8, Dk);
                        break;
                    case HullDetailKind.Barrel:
                        mb.Box(new Vector3(-0.28f, -0.05f, -0.2f), new Vector3(0.56f, 0.32f, 0.7f), W);
                        // The barrel runs 2.1 units along −Z from the breech block, with a wider
                        // black muzzle ring overlapping its end.
                        mb.Cyl(new Vector3(0, 0.15f, -0.2f), new Vector3(0, 0.15f, -2.3f), 0.085f, 0.07f, 8, Dk);
                        mb.Cyl(new Vector3(0, 0.15f, -2.1f), new Vector3(0, 0.15f, -2.4f), 0.11f, 0.11f, 8, Bk);
                        break;
                    case HullDetailKind.Hazard:
                        // Eight stripes 0.15 wide, each sheared 0.15 across its depth and
                        // alternating W and Bk, lying flat at y = 0.02 from x = −0.6 to about
                        // 0.75.
                        for (int i = 0; i < 8; i++)
                        {
                            float z = -0.6f + i * 0.15f, s = z + 0.15f;
                            mb.Quad(new Vector3(z, 0.02f, -0.3f), new Vector3(z + 0.15f, 0.02f, 0.3f),
                                    new Vector3(s + 0.15f, 0.02f, 0.3f), new Vector3(s, 0.02f, -0.3f), i % 2 == 0 ? W : Bk);
                        }
                        break;
                    default: mb.Box(new Vector3(-0.2f, -0.05f, -0.2f), new Vector3(0.4f, 0.2f, 0.4f), W); break;
                }
                // Combined mesh for MeshOf: body, then lens, each its own surface when non-empty.
                var meshAll = new ArrayMesh();
                mb.Commit(meshAll, Body); lens.Commit(meshAll, Glow);
                return Meshes[kind] = (meshAll, mb, lens);
            }
        }

        /// <summary>Triangle soup, flat normals, vertex colors; committed as one surface.</summary>
        private sealed class Mb
        {
            /// <summary>
            /// Parallel lists: vertex i has position V[i], normal N[i] and colour C[i], and each
            /// three consecutive entries form one triangle.
            /// </summary>
            public readonly List<Vector3> V = new(), N = new();
            public readonly List<Color> C = new();

            public void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
            {
                var n = ((b - a).Cross(c - a)).Normalized();
                // Stored as a, c, b because Godot treats clockwise triangles as front faces. This
                // makes the side that (b−a)×(c−a) points to the side cull_back keeps. All three
                // vertices share that flat normal.
                V.Add(a); V.Add(c); V.Add(b);
                N.Add(n); N.Add(n); N.Add(n);
                C.Add(col); C.Add(col); C.Add(col);
            }
            /// <summary>
            /// The quad is split along the diagonal a–c, so its four points should be coplanar and
            /// in order.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col) { Tri(a, b, c, col); Tri(a, c, d, col); }
            /// <summary>
            /// Axis-aligned box from corner lo with size s. P picks lo or hi per axis from its 0/1
            /// flags, and each face's corner order makes its normal point outward.
            /// </summary>
            public void Box(Vector3 lo, Vector3 s, Color col)
            {
                var hi = lo + s;
                Vector3 P(int x, int y, int z) => new((x == 0) ? lo.X : hi.X, (y == 0) ? lo.Y : hi.Y, (z == 0) ? lo.Z : hi.Z);
                Quad(P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0), col);
                Quad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), col);
                Quad(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1), col);
                Quad(P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0), col);
                Quad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), col);
                Quad(P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0), col);
            }
            /// <summary>
            /// Frustum from a (radius r0) to b (radius r1) in seg slices, with optional fan caps. u
            /// uses Up unless the axis is within about 26° of vertical (|ax.Y| ≥ 0.9), where that
            /// cross product would shrink, so Right is used instead.
            /// </summary>
            public void Cyl(Vector3 a, Vector3 b, float r0, float r1, int seg, Color col, bool caps = true)
            {
                var ax = (b - a).Normalized();
                var u = Mathf.Abs(ax.Y) < 0.9f ? ax.Cross(Vector3.Up).Normalized() : ax.Cross(Vector3.Right).Normalized();
                var w = ax.Cross(u);
                for (int i = 0; i < seg; i++)
                {
                    float a0 = Mathf.Tau * i / seg, a1 = Mathf.Tau * (i + 1) / seg;
                    var d0 = u * Mathf.Cos(a0) + w * Mathf.Sin(a0);
                    var d1 = u * Mathf.Cos(a1) + w * Mathf.Sin(a1);
                    Quad(a + d0 * r0, a + d1 * r0, b + d1 * r1, b + d0 * r1, col);
                    if (caps) { Tri(a, a + d1 * r0, a + d0 * r0, col); Tri(b, b + d0 * r1, b + d1 * r1, col); }
                }
            }
            /// <summary>
            /// UV sphere of 5 stacks by 8 sectors starting at the +Y pole: 40 quads, or 240
            /// vertices, per ball.
            /// </summary>
            public void Ball(Vector3 c, float r, Color col)
            {
                int st = 5, se = 8;
                Vector3 S(float p, float t) => c + new Vector3(Mathf.Sin(p) * Mathf.Cos(t), Mathf.Cos(p), Mathf.Sin(p) * Mathf.Sin(t)) * r;
                for (int i = 0; i < st; i++) for (int k = 0; k < se; k++)
                    {
                        float p = Mathf.Pi * i / st, p2 = Mathf.Pi * (i + 1) / st;
                        float t = Mathf.Tau * k / se, t2 = Mathf.Tau * (k + 1) / se;
                        Quad(S(p, t), S(p, t2), S(p2, t2), S(p2, t), col);
                    }
            }
            /// <summary>Bake every vertex through a transform and recolour it through a map
            /// (body vs lens), so many details commit as one surface.</summary>
            public void Append(Mb src, Transform3D x, Basis nb, Func<Color, Color> col)
            {
                // Copies each src vertex into this builder: positions through the full transform,
                // normals through nb then renormalized, colours through the map with alpha forced
                // to 1. src is only read.
                for (int i = 0; i < src.V.Count; i++)
                {
                    V.Add(x * src.V[i]);
                    N.Add((nb * src.N[i]).Normalized());
                    C.Add(col(src.C[i]) with { A = 1 });
                }
            }
            public void Commit(ArrayMesh mesh, Material mat)
            {
                // Empty builders add nothing, so callers can commit unconditionally without
                // creating empty surfaces.
                if (V.Count == 0) return;
                var arr = new Godot.Collections.Array();
                arr.Resize((int)Mesh.ArrayType.Max);
                arr[(int)Mesh.ArrayType.Vertex] = V.ToArray();
                arr[(int)Mesh.ArrayType.Normal] = N.ToArray();
                arr[(int)Mesh.ArrayType.Color] = C.ToArray();
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
                // The material goes on the surface just added, the last index, leaving earlier
                // surfaces' materials untouched.
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, mat);
            }
        }
    }
}
