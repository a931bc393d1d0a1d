using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Client;

/// <summary>What a piece of kit shows on a body part.</summary>
internal static class PlayerArmour
{
    /// <summary>
    /// Source names the body part's mesh, and Covers gets a bone name and a rest position. A piece
    /// with an Edge takes the clipped path in Shell, where Covers is not consulted.
    /// </summary>
    private sealed record Piece(
        string Source,
        float Thickness,
        Func<string, Vector3, bool> Covers,
        Func<Vector3, float>? Edge = null,
        string? Rigid = null);

    /// <summary>Each slot's source part, how far the shell stands off it and what it covers. The head
    /// is also clipped at the rim and carried by the head bone alone.</summary>
    private static readonly Dictionary<string, Piece> Pieces = new()
    {
        ["head"] = new("Body", 0.022f,
            (bone, at) => bone == "head" && at.Y >= RimHeight(at), at => at.Y - RimHeight(at), "head"),
        ["body"] = new("Shirt", 0.016f, Breastplate),
        ["legs"] = new("Trousers", 0.012f,
            (bone, at) => at.Y <= 0.82f && (bone.StartsWith("thigh_", StringComparison.Ordinal)
                || bone.StartsWith("calf_", StringComparison.Ordinal))),
        ["feet"] = new("Boots", 0.005f, (_, _) => true),
        ["hands"] = new("Body", 0.004f,
            (bone, _) => bone.StartsWith("hand_", StringComparison.Ordinal) || IsFinger(bone)),
    };

    /// <summary>One shell per slot, shared by every body that wears it.</summary>
    private static readonly Dictionary<string, ArrayMesh> Shells = new();

    /// <summary>Shared by every part built on one material, so the cache does not grow with bodies.</summary>
    private static readonly Dictionary<(Color Colour, bool Metal), Material> Looks = new();

    /// <summary>Where the head's armour rests, against the angle from "forward" in degrees. Nobody is
    /// spherical: a helmet meets the cheek lower than it meets the brow.</summary>
    private static readonly (float Angle, float Height)[] Rim =
    {
        (0f, 1.692f), (25f, 1.690f), (45f, 1.683f), (60f, 1.677f),
        (100f, 1.673f), (115f, 1.640f), (135f, 1.612f), (180f, 1.600f),
    };

    /// <summary>
    /// The Z of the head's middle, around which the rim angle is measured.
    /// </summary>
    private const float HeadMiddleZ = -0.029f;

    /// <summary>How far above the rim trimmed hair is still kept.</summary>
    private const float HairUnderRim = 0.006f;

    /// <summary>The rim's height at a point, measured by how far round the head it is.</summary>
    public static float RimHeight(Vector3 at)
    {
        // Angle 0 lies along -Z from the head's middle and 180 along +Z. The absolute value folds
        // left and right onto one side, so the result stays within 0..180.
        float angle = Mathf.RadToDeg(MathF.Abs(MathF.Atan2(at.X, -(at.Z - HeadMiddleZ))));
        // Rim must stay sorted by angle and start at 0, since each span is found as the first
        // entry not below the angle.
        for (int i = 1; i < Rim.Length; i++)
        {
            if (angle > Rim[i].Angle)
            {
                continue;
            }

            // SmoothStep eases each span so the rim has no kink at the table's entries. At 35
            // degrees t is 0.5, which SmoothStep leaves at 0.5, giving 1.690 + (1.683 - 1.690) *
            // 0.5 = 1.6865.
            float t = (angle - Rim[i - 1].Angle) / (Rim[i].Angle - Rim[i - 1].Angle);
            return Mathf.Lerp(Rim[i - 1].Height, Rim[i].Height, Mathf.SmoothStep(0f, 1f, t));
        }

        return Rim[^1].Height;
    }

    /// <summary>
    /// Null for a slot with no piece.
    /// </summary>
    public static string? SourceOf(string slot) => Pieces.TryGetValue(slot, out var piece) ? piece.Source : null;

    /// <summary>The parts a slot's kit hides when it is worn.</summary>
    public static IEnumerable<string> Hides(string slot)
    {
        // Slots not listed hide nothing.
        switch (slot)
        {
            case "body":
                yield return "Braces";
                break;
            case "feet":
                yield return "Boots";
                break;
        }
    }

    /// <summary>What a slot trims from the meshes beneath it: the head keeps only what lies below the
    /// rim. Null for a slot that trims nothing.</summary>
    public static Func<Vector3, float>? Trim(string slot)
    {
        if (slot != "head")
        {
            return null;
        }

        // Clip keeps where this is not negative, so hair survives up to HairUnderRim above the
        // rim: at angle 0, up to a height of 1.698.
        return at => RimHeight(at) + HairUnderRim - at.Y;
    }

    private static bool IsFinger(string bone)
    {
        return bone.Length > 4 && (bone.StartsWith("index_", StringComparison.Ordinal)
            || bone.StartsWith("middle_", StringComparison.Ordinal)
            || bone.StartsWith("ring_", StringComparison.Ordinal)
            || bone.StartsWith("pinky_", StringComparison.Ordinal)
            || bone.StartsWith("thumb_", StringComparison.Ordinal));
    }

    /// <summary>Keeps the torso between two heights, the upper one lower at the back, and within a
    /// width of the middle.</summary>
    private static bool Breastplate(string bone, Vector3 at)
    {
        bool onTorso = bone is "spine_01" or "spine_02" or "spine_03" or "pelvis" or "clavicle_l" or "clavicle_r";
        if (!onTorso || at.Y < 0.98f)
        {
            return false;
        }

        // Points with negative Z stop at 1.41, all others at 1.46.
        if (at.Y > (at.Z < 0f ? 1.41f : 1.46f))
        {
            return false;
        }

        return Math.Abs(at.X) <= 0.215f;
    }

    /// <summary>The mesh a part wears: the part's own triangles, given volume and moved with the
    /// bones they are weighted to. Null when nothing of the part is covered.</summary>
    private static ArrayMesh? Shell(Piece piece, MeshInstance3D source, Skeleton3D skeleton)
    {
        if (source.Mesh is not { } mesh || source.Skin is not { } skin)
        {
            return null;
        }

        // The Bones array holds bind indices, so Covers is matched against bind names. A bind
        // without a name falls back to the skeleton bone it points at.
        var names = new string[skin.GetBindCount()];
        for (int i = 0; i < names.Length; i++)
        {
            string name = skin.GetBindName(i).ToString();
            names[i] = name.Length == 0 && skin.GetBindBone(i) >= 0
                ? skeleton.GetBoneName(skin.GetBindBone(i)) : name;
        }

        var shell = new ArrayMesh();
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var arrays = mesh.SurfaceGetArrays(s);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
            var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
            var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Surfaces missing positions, matching normals or bone data are skipped, since the
            // shell cannot be offset or skinned without them.
            if (vertices.Length == 0 || normals.Length != vertices.Length || bones.Length == 0)
            {
                continue;
            }

            // Influences per vertex; a count of 8 selects the FlagUse8BoneWeights format below.
            int per = bones.Length / vertices.Length;

            // Average each vertex's triangle normals, so the shell is smooth over the faceting
            // of the source mesh and ends up a constant distance off the skin.
            var accumulated = new System.Collections.Generic.Dictionary<(int, int, int), Vector3>();
            // Vertices split at UV or normal seams share a position key, so their normals are
            // summed together and every copy is pushed out along one direction. Without this, the
            // shell would open along each seam.
            for (int i = 0; i < vertices.Length; i++)
            {
                accumulated[Quantised(vertices[i])] = accumulated.GetValueOrDefault(Quantised(vertices[i])) + normals[i];
            }

            var covered = new bool[vertices.Length];
            var outward = new Vector3[vertices.Length];
            var inflated = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                // The vertex is judged by its heaviest bone; on a tie the earlier slot wins.
                int best = 0;
                for (int k = 1; k < per; k++)
                {
                    if (weights[i * per + k] > weights[i * per + best])
                    {
                        best = k;
                    }
                }

                int bone = bones[i * per + best];
                // A bone index outside the skin's binds leaves the vertex uncovered.
                covered[i] = bone >= 0 && bone < names.Length && piece.Covers(names[bone], vertices[i]);
                outward[i] = accumulated[Quantised(vertices[i])].Normalized();
                inflated[i] = vertices[i] + outward[i] * piece.Thickness;
            }

            // A piece with an edge is clipped along it and bound wholly to its rigid bone.
            if (piece.Edge != null)
            {
                EngineMeshes.AddSurface(shell, Mesh.PrimitiveType.Triangles,
                    Cut(arrays, outward, piece.Edge, piece, names),
                    per == 8 ? Mesh.ArrayFormat.FlagUse8BoneWeights : (Mesh.ArrayFormat)0);
                continue;
            }

            var faces = new List<int>(indices.Length);
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int count = (covered[indices[i]] ? 1 : 0) + (covered[indices[i + 1]] ? 1 : 0)
                    + (covered[indices[i + 2]] ? 1 : 0);
                // A triangle needs two covered corners, so the border takes triangles that cross
                // it by one corner but not those that only touch it.
                if (count >= 2)
                {
                    faces.AddRange(new[] { indices[i], indices[i + 1], indices[i + 2] });
                }
            }

            if (faces.Count == 0)
            {
                continue;
            }

            var made = new Godot.Collections.Array();
            made.Resize((int)Mesh.ArrayType.Max);
            // All source vertices stay, uncovered ones included, so the original indices in faces
            // still point at the right ones.
            made[(int)Mesh.ArrayType.Vertex] = inflated;
            made[(int)Mesh.ArrayType.Normal] = outward;
            made[(int)Mesh.ArrayType.Tangent] = arrays[(int)Mesh.ArrayType.Tangent];
            made[(int)Mesh.ArrayType.TexUV] = arrays[(int)Mesh.ArrayType.TexUV];
            made[(int)Mesh.ArrayType.Bones] = bones;
            made[(int)Mesh.ArrayType.Weights] = weights;
            made[(int)Mesh.ArrayType.Index] = faces.ToArray();
            EngineMeshes.AddSurface(shell, Mesh.PrimitiveType.Triangles, made,
                per == 8 ? Mesh.ArrayFormat.FlagUse8BoneWeights : (Mesh.ArrayFormat)0);
        }

        // The result is null rather than an empty mesh when no surface kept anything.
        return shell.GetSurfaceCount() > 0 ? shell : null;
    }

    /// <summary>A surface clipped along an edge and thickened, with a band closing the cut, every
    /// vertex bound to the piece's rigid bone.</summary>
    private static Godot.Collections.Array Cut(Godot.Collections.Array arrays, Vector3[] outward,
        Func<Vector3, float> edge, Piece piece, string[] names)
    {
        // Normals are replaced with the smoothed ones before clipping, so cut vertices interpolate
        // them and the offset below follows them.
        var copy = arrays.Duplicate();
        copy[(int)Mesh.ArrayType.Normal] = outward;
        var (made, loop) = Clip(copy, edge);
        var vert = made[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var nrm = made[(int)Mesh.ArrayType.Normal].AsVector3Array();
        var tang = made[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
        var uv = made[(int)Mesh.ArrayType.TexUV].AsVector2Array();
        var pick = made[(int)Mesh.ArrayType.Index].AsInt32Array();

        // Per is taken from the source arrays so the new Bones and Weights match the format flag
        // the caller chose.
        int per = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array().Length
            / Math.Max(1, arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length);
        // A Rigid name that is null or missing from the binds binds the piece to bind 0.
        int rigid = Math.Max(0, Array.IndexOf(names, piece.Rigid));

        int opening = vert.Length;
        var v = new List<Vector3>(opening + loop.Count * 4);
        var n = new List<Vector3>(opening + loop.Count * 4);
        var we = new List<float>((opening + loop.Count * 4) * 4);
        var u = new List<Vector2>(opening + loop.Count * 4);
        var ind = new List<int>(pick.Length + loop.Count * 12);

        for (int i = 0; i < opening; i++)
        {
            v.Add(vert[i] + nrm[i] * piece.Thickness);
            n.Add(nrm[i]);
            u.Add(uv.Length > i ? uv[i] : Vector2.Zero);
            for (int k = 0; k < 4; k++)
            {
                // Tangents are carried across, and a vertex without one gets (1, 0, 0, 1).
                we.Add(tang.Length >= (i + 1) * 4 ? tang[i * 4 + k] : k == 3 || k == 0 ? 1f : 0f);
            }
        }

        // The clipped faces index the first opening vertices directly, which now sit on the outer
        // surface.
        ind.AddRange(pick);

        // A band across the shell's thickness along each cut edge, faced both ways.
        foreach (var (a, b) in loop)
        {
            int top = v.Count;
            // Each band quad runs from a and b on the outer surface down to the same points on the
            // skin. It is indexed in both windings so it shows from either side.
            foreach (var (at, out_) in new[] { (a, true), (b, true), (b, false), (a, false) })
            {
                v.Add(out_ ? vert[at] + nrm[at] * piece.Thickness : vert[at]);
                n.Add(Vector3.Down);
                u.Add(uv.Length > at ? uv[at] : Vector2.Zero);
                we.AddRange(new[] { 1f, 0f, 0f, 1f });
            }

            ind.AddRange(new[] { top, top + 1, top + 2, top, top + 2, top + 3,
                top, top + 2, top + 1, top, top + 3, top + 2 });
        }

        var bones = new int[v.Count * per];
        var weights = new float[v.Count * per];
        // Every vertex, band included, takes the rigid bone alone at full weight and the other
        // slots stay zero, so the piece moves with that bone and never stretches.
        for (int i = 0; i < v.Count; i++)
        {
            bones[i * per] = rigid;
            weights[i * per] = 1f;
        }

        var result = new Godot.Collections.Array();
        result.Resize((int)Mesh.ArrayType.Max);
        result[(int)Mesh.ArrayType.Vertex] = v.ToArray();
        result[(int)Mesh.ArrayType.Normal] = n.ToArray();
        result[(int)Mesh.ArrayType.Tangent] = we.ToArray();
        result[(int)Mesh.ArrayType.TexUV] = u.ToArray();
        result[(int)Mesh.ArrayType.Bones] = bones;
        result[(int)Mesh.ArrayType.Weights] = weights;
        result[(int)Mesh.ArrayType.Index] = ind.ToArray();
        return result;
    }

    /// <summary>A position rounded to a fine grid, so copies of one vertex along a seam share a key.</summary>
    internal static (int X, int Y, int Z) Quantised(Vector3 v) =>
        ((int)MathF.Round(v.X * 2000f), (int)MathF.Round(v.Y * 2000f), (int)MathF.Round(v.Z * 2000f));

    /// <summary>Keeps the part of a surface where the keep is not negative, and reports where the cut
    /// fell: each pair is one triangle's cut edge. Attributes are divided where the line falls, so the
    /// ring has no seam shading where the faces on either side disagree about the surface.</summary>
    public static (Godot.Collections.Array Arrays, List<(int A, int B)> Loop) Clip(Godot.Collections.Array arrays,
        Func<Vector3, float> keep)
    {
        var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
        var tangents = arrays[(int)Mesh.ArrayType.Tangent].AsFloat32Array();
        var colours = arrays[(int)Mesh.ArrayType.Color].AsColorArray();
        var uvs = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
        var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
        var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
        var faces = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        int count = vertices.Length;
        int per = count > 0 ? bones.Length / count : 0;
        // A surface without an index array is read as a plain triangle list over its vertices in
        // order.
        if (faces.Length == 0)
        {
            faces = Enumerable.Range(0, count).ToArray();
        }

        var side = new float[count];
        for (int i = 0; i < count; i++)
        {
            side[i] = keep(vertices[i]);
        }

        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var t = new List<float>();
        var c = new List<Color>();
        var uv = new List<Vector2>();
        var bo = new List<int>();
        var we = new List<float>();
        var mapped = new Dictionary<int, int>();
        var made = new Dictionary<(int, int), int>();
        var ind = new List<int>();
        var loop = new List<(int A, int B)>();

        int Kept(int i)
        {
            if (mapped.TryGetValue(i, out int at))
            {
                return at;
            }

            at = v.Count;
            v.Add(vertices[i]);
            // Each attribute is carried only when it has one entry per vertex (four floats for
            // tangents). Cut applies the same tests, so every output array stays the length of the
            // vertex list.
            if (normals.Length == count)
            {
                n.Add(normals[i]);
            }

            if (tangents.Length == count * 4)
            {
                t.AddRange(tangents.AsSpan(i * 4, 4));
            }

            if (colours.Length == count)
            {
                c.Add(colours[i]);
            }

            if (uvs.Length == count)
            {
                uv.Add(uvs[i]);
            }

            if (per > 0)
            {
                bo.AddRange(bones.AsSpan(i * per, per));
                we.AddRange(weights.AsSpan(i * per, per));
            }

            return mapped[i] = at;
        }

        // Where the surface crosses the line, along the edge between a kept vertex and a dropped one.
        int Cut(int kept, int dropped)
        {
            // Ordering the pair makes both triangles that share an edge reuse one cut vertex, so
            // the clipped surface stays closed along the line instead of splitting into
            // per-triangle copies.
            var edge = (kept, dropped) is var key && key.Item1 < key.Item2 ? key : (dropped, kept);
            if (made.TryGetValue(edge, out int at))
            {
                return at;
            }

            // The kept side is never negative and the dropped side is negative, so the denominator
            // is positive and along falls in [0, 1). For sides 0.003 and -0.001, along is 0.003 /
            // 0.004 = 0.75 of the way to the dropped vertex.
            float along = side[kept] / (side[kept] - side[dropped]);
            at = v.Count;
            v.Add(vertices[kept].Lerp(vertices[dropped], along));
            if (normals.Length == count)
            {
                n.Add(normals[kept].Lerp(normals[dropped], along).Normalized());
            }

            if (tangents.Length == count * 4)
            {
                var a = new Vector3(tangents[kept * 4], tangents[kept * 4 + 1], tangents[kept * 4 + 2])
                    .Lerp(new Vector3(tangents[dropped * 4], tangents[dropped * 4 + 1], tangents[dropped * 4 + 2]),
                        along).Normalized();
                // The fourth tangent component is a sign, so it is taken from the kept vertex and
                // not interpolated.
                t.AddRange(new[] { a.X, a.Y, a.Z, tangents[kept * 4 + 3] });
            }

            if (colours.Length == count)
            {
                c.Add(colours[kept].Lerp(colours[dropped], along));
            }

            if (uvs.Length == count)
            {
                uv.Add(uvs[kept].Lerp(uvs[dropped], along));
            }

            if (per > 0)
            {
                // Bone indices and weights are copied from the kept vertex rather than blended,
                // since two vertices' influence lists need not name the same bones in the same
                // slots.
                bo.AddRange(bones.AsSpan(kept * per, per));
                we.AddRange(weights.AsSpan(kept * per, per));
            }

            return made[edge] = at;
        }

        var corner = new List<int>(4);
        var hit = new List<int>(2);
        for (int i = 0; i + 2 < faces.Length; i += 3)
        {
            (int A, int B, int C) = (faces[i], faces[i + 1], faces[i + 2]);
            // A side of exactly zero counts as kept.
            int inside = (side[A] >= 0 ? 1 : 0) + (side[B] >= 0 ? 1 : 0) + (side[C] >= 0 ? 1 : 0);
            if (inside == 3)
            {
                ind.AddRange(new[] { Kept(A), Kept(B), Kept(C) });
                continue;
            }

            if (inside == 0)
            {
                continue;
            }

            // The polygon kept on the inside, fanned from its first corner.
            corner.Clear();
            hit.Clear();
            // Walking the edges in the triangle's own order keeps its winding. With one corner
            // inside, the kept polygon is a triangle. With two, it is a quad that the fan below
            // splits into two triangles.
            foreach (var (a, b) in new[] { (A, B), (B, C), (C, A) })
            {
                if (side[a] >= 0)
                {
                    corner.Add(Kept(a));
                }

                if ((side[a] >= 0) != (side[b] >= 0))
                {
                    int cut = side[a] >= 0 ? Cut(a, b) : Cut(b, a);
                    corner.Add(cut);
                    hit.Add(cut);
                }
            }

            for (int k = 1; k + 1 < corner.Count; k++)
            {
                ind.AddRange(new[] { corner[0], corner[k], corner[k + 1] });
            }

            // A triangle crossed by the line changes sign on exactly two of its edges, and that
            // pair becomes one segment of the cut.
            if (hit.Count == 2)
            {
                loop.Add((hit[0], hit[1]));
            }
        }

        var made2 = new Godot.Collections.Array();
        made2.Resize((int)Mesh.ArrayType.Max);
        made2[(int)Mesh.ArrayType.Vertex] = v.ToArray();
        if (n.Count > 0)
        {
            made2[(int)Mesh.ArrayType.Normal] = n.ToArray();
        }

        if (t.Count > 0)
        {
            made2[(int)Mesh.ArrayType.Tangent] = t.ToArray();
        }

        if (c.Count > 0)
        {
            made2[(int)Mesh.ArrayType.Color] = c.ToArray();
        }

        if (uv.Count > 0)
        {
            made2[(int)Mesh.ArrayType.TexUV] = uv.ToArray();
        }

        if (bo.Count > 0)
        {
            made2[(int)Mesh.ArrayType.Bones] = bo.ToArray();
            made2[(int)Mesh.ArrayType.Weights] = we.ToArray();
        }

        made2[(int)Mesh.ArrayType.Index] = ind.ToArray();
        return (made2, loop);
    }

    private static readonly Dictionary<(Mesh Mesh, string Slot), ArrayMesh> Trimmed = new();

    /// <summary>The part of a mesh's surfaces that the keep holds, as its own mesh. Cut and cached per
    /// mesh and slot, so every body wearing the mesh shares the geometry. Empty when nothing of the
    /// mesh is kept.</summary>
    public static Mesh? Trimming(Mesh mesh, string slot, Func<Vector3, float> keep)
    {
        // The cache is keyed by mesh and slot only, so a later call with a different keep for the
        // same pair gets the first result.
        if (Trimmed.TryGetValue((mesh, slot), out var cached))
        {
            return cached;
        }

        var trimmed = new ArrayMesh();
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            var arrays = mesh.SurfaceGetArrays(i);
            var made = Clip(arrays, keep).Arrays;
            int[] skinned = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
            var at = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            bool per8 = at.Length != 0 && skinned.Length / at.Length == 8;
            // Surfaces with nothing kept are left out, so the result can have no surfaces at all.
            if (made[(int)Mesh.ArrayType.Index].AsInt32Array().Length == 0)
            {
                continue;
            }

            EngineMeshes.AddSurface(trimmed, Mesh.PrimitiveType.Triangles, made,
                per8 ? Mesh.ArrayFormat.FlagUse8BoneWeights : (Mesh.ArrayFormat)0);
            // The material goes to the surface just added, whose index can be lower than i once
            // earlier surfaces were skipped.
            trimmed.SurfaceSetMaterial(trimmed.GetSurfaceCount() - 1, mesh.SurfaceGetMaterial(i));
        }

        return Trimmed[(mesh, slot)] = trimmed;
    }

    /// <summary>One part of the kit, made to cover a body. Null when the slot is unknown or its shell
    /// covers nothing.</summary>
    public static MeshInstance3D? Wear(string slot, MeshInstance3D source, Skeleton3D skeleton, Color colour,
        bool metal)
    {
        if (!Pieces.TryGetValue(slot, out var piece))
        {
            return null;
        }

        // The shell is built once per slot from the first source and skeleton passed in, and null
        // is cached too. A slot that covered nothing then stays null for every body.
        if (!Shells.TryGetValue(slot, out var shell))
        {
            Shells[slot] = shell = Shell(piece, source, skeleton);
        }

        if (shell == null)
        {
            return null;
        }

        // The shell's bone indices refer to the source skin's binds, and the skeleton path assumes
        // this instance becomes a child of the skeleton.
        return new MeshInstance3D
        {
            Name = "Armor_" + slot,
            Mesh = shell,
            Skin = source.Skin,
            Skeleton = new NodePath(".."),
            MaterialOverride = Look(colour, metal),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
    }

    private static Material Look(Color colour, bool metal)
    {
        // Materials are keyed by exact colour and the metal flag, so each distinct colour adds one
        // entry.
        if (Looks.TryGetValue((colour, metal), out var cached))
        {
            return cached;
        }

        string texture = metal ? "metal_plate_02" : "dark_wood";
        var material = new StandardMaterial3D
        {
            AlbedoColor = metal ? colour : colour.Lightened(0.25f),
            Metallic = metal ? 0.75f : 0f,
            Roughness = metal ? 0.5f : 0.72f,
            Uv1Scale = new Vector3(5f, 5f, 1f),
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
        };
        // Fabric takes the photographed texture under its colour; metal gets only the normal map.
        if (!metal && ResourceLoader.Load<Texture2D>("res://textures/photo/" + texture + "/colour.jpg") is { } albedo)
        {
            material.AlbedoTexture = albedo;
        }

        // Without the normal texture, the material has no normal map.
        if (ResourceLoader.Load<Texture2D>("res://textures/photo/" + texture + "/normal.png") is { } normal)
        {
            material.NormalEnabled = true;
            material.NormalTexture = normal;
            material.NormalScale = metal ? 0.8f : 0.8f;
        }

        return Looks[(colour, metal)] = material;
    }
}
