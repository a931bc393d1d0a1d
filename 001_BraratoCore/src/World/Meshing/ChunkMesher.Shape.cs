/*
 * Builds mesh geometry by appending to the shared mesh lists: each shape method notes
 * mesh.Positions.Count before adding vertices through Vertex, so that its later index arithmetic
 * can reach the vertices it just wrote. Tube sweeps a carried frame along ring centres, Leaf lays
 * a bent strip three vertices wide, Ball and Rock place the shared Ico points, Turned revolves a
 * profile, and Prism builds a six-sided crystal with an optional point. Every face passes through
 * Triangle, which chooses the winding from a rough outward hint, so callers only pick the corners.
 * The last vector given to Vertex means different things per shape: sway and flutter, a part code,
 * or a fixed first component.
 */
using System.Numerics;

namespace Brarato.Core.World.Meshing;

public static partial class ChunkMesher
{
    // ---- shapes -----------------------------------------------------------

    private sealed partial class Shape
    {

        /// <summary>
        /// Returns the normal already stored for a vertex index returned by Vertex.
        /// </summary>
        public Vector3 NormalOf(int vertex) => mesh.Normals[vertex];

        public void Triangle(int a, int b, int c, Vector3 outward)
        {
            // Orders the corners so that (b − a) × (c − a) does not point along outward; when the
            // dot product is zero or negative the given order is kept.
            if (Vector3.Dot(Vector3.Cross(mesh.Positions[b] - mesh.Positions[a],
                    mesh.Positions[c] - mesh.Positions[a]), outward) > 0)
            {
                (b, c) = (c, b);
            }
            mesh.Indices.AddRange([a, b, c]);
        }

        /// <summary>
        /// Join rings into a tube along their centres, optionally closed at the
        /// last ring by a point.
        /// </summary>
        public void Tube(List<Ring> rings, int sides, Vector4 tint, float around,
            Func<Ring, float, float>? lobed = null, bool closeTop = false,
            Vector2? part = null)
        {
            // A tube needs two rings to form one band of quads, so fewer rings add nothing.
            if (rings.Count < 2)
            {
                return;
            }

            // first[r] is the index of ring r's first vertex, used later to stitch neighbouring
            // rings.
            var first = new List<int>();
            var across = Vector3.Zero;
            float along = 0f;
            for (int r = 0; r < rings.Count; r++)
            {
                var ring = rings[r];
                // The direction is a central difference of the neighbouring centres; at each end
                // the index is clamped, so the end rings use their single neighbour.
                var dir = Vector3.Normalize(rings[Math.Min(r + 1, rings.Count - 1)].Centre - rings[Math.Max(r - 1, 0)].Centre);
                // Carry the width vector along the run rather than re-deriving
                // it at each ring, which would twist the tube at every kink.
                across = r == 0
                    ? Vector3.Normalize(Vector3.Cross(dir, MathF.Abs(dir.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX))
                    : Vector3.Normalize(across - dir * Vector3.Dot(across, dir));
                // across and side form the unit circle that each ring is drawn in.
                var side = Vector3.Cross(dir, across);
                if (r > 0)
                {
                    // along is the distance climbed along the centres, scaled by scale, and it
                    // drives v.
                    along += Vector3.Distance(ring.Centre, rings[r - 1].Centre) * scale;
                }
                first.Add(mesh.Positions.Count);
                // Runs to k == sides inclusive, so each ring holds sides + 1 vertices; the last
                // one repeats the first position with u equal to around, so the texture seam does
                // not wrap back to zero.
                for (int k = 0; k <= sides; k++)
                {
                    float a = 2f * MathF.PI * k / sides;
                    var normal = across * MathF.Cos(a) + side * MathF.Sin(a);
                    // Without lobed every vertex sits at the ring's radius; lobed can scale it per
                    // angle.
                    float stretch = lobed?.Invoke(ring, a) ?? 1f;
                    // When part is given, the tint is kept and extra.Y runs from 0 at the first
                    // ring to 1 at the last; without it, alpha comes from BarkAlpha and extra
                    // holds sway and flutter plus moss.
                    Vertex(ring.Centre + normal * ring.Radius * stretch, normal,
                        part.HasValue ? tint : tint with { W = BarkAlpha(bark, ring.Shade) },
                        new Vector2(around * k / sides, along / 0.9f),
                        part.HasValue
                            ? part.Value with { Y = r / (float)(rings.Count - 1) }
                            : new Vector2(ring.Sway, ring.Flutter + MossAt(ring)));
                }
            }
            // Example: with 3 rings and 8 sides this adds 2 × 8 quads, which is 32 triangles, over
            // 27 vertices.
            for (int i = 0; i + 1 < rings.Count; i++)
            {
                for (int k = 0; k < sides; k++)
                {
                    // a and b lie on ring i, and c and d lie directly above them on ring i + 1, in
                    // reversed order so that a, b, c, d goes round the quad.
                    int a = first[i] + k, b = first[i] + k + 1, c = first[i + 1] + k + 1, d = first[i + 1] + k;
                    // The hint adds the two lower corners' offsets from ring i's centre times
                    // scale, and both triangles of the quad share it.
                    var lean = mesh.Positions[a] - rings[i].Centre * scale + mesh.Positions[b] - rings[i].Centre * scale;
                    Triangle(a, b, c, lean);
                    Triangle(a, c, d, lean);
                }
            }
            if (closeTop)
            {
                // A cone's top is a point: leave the rim hollow and the leader
                // reads as a hole straight down its middle.
                var ring = rings[^1];
                var dir = Vector3.Normalize(ring.Centre - rings[^2].Centre);
                // The apex sits one radius beyond the last centre, along the final segment's
                // direction.
                var apex = ring.Centre + dir * ring.Radius;
                // The apex is one shared vertex with the same v as the last ring, and with extra.Y
                // of 1 when part is given.
                int centre = Vertex(apex, dir,
                    part.HasValue ? tint : tint with { W = BarkAlpha(bark, ring.Shade) },
                    new Vector2(0f, along / 0.9f),
                    part.HasValue ? part.Value with { Y = 1 } : new Vector2(ring.Sway, ring.Flutter + MossAt(ring)));
                // Fans the last ring's sides to the apex, with the segment direction as the
                // outward hint.
                for (int k = 0; k < sides; k++)
                {
                    Triangle(first[^1] + k, first[^1] + k + 1, centre, dir);
                }
            }
        }

        /// <summary>
        /// One blade: a strip of three vertices per row, pointed along
        /// <paramref name="dir"/> with <paramref name="side"/> across it, bent
        /// down by <paramref name="droop"/>.
        /// </summary>
        public void Leaf(Vector3 stem, Vector3 dir, Vector3 side, float length,
            LeafPicture picture, Vector4 tint, Vector3? crown, float sway, float flutter, float droop,
            int rows = 2)
        {
            // The width follows the picture's width-to-length ratio, so a longer blade is also
            // wider.
            float width = length * picture.Width / picture.Length;
            // Removes from side its part along dir, so side is perpendicular to the blade.
            side = Vector3.Normalize(side - dir * Vector3.Dot(side, dir));
            var facing = Vector3.Cross(dir, side);
            // The face normal is turned to point upward, whichever way side was given.
            if (facing.Y < 0)
            {
                facing = -facing;
            }

            int first = mesh.Positions.Count;
            for (int r = 0; r < rows; r++)
            {
                // f runs from 0 at the stem row to 1 at the tip row.
                float f = r / (float)(rows - 1);
                // The droop grows with f squared: with droop 0.2 and length 1, the middle of three
                // rows (f 0.5) drops 0.05 and the tip drops 0.2 against facing.
                var at = stem + dir * (length * f) - facing * (droop * length * f * f);
                for (int c = -1; c <= 1; c++)
                {
                    // c is −1, 0 or 1 for the left edge, the midrib and the right edge; both edges
                    // sit 0.12 of the width behind the midrib, so the blade is cupped.
                    var edge = at + side * (c * width * 0.5f) - facing * (MathF.Abs(c) * width * 0.12f);
                    // With a crown point, normals lean away from it to shade the whole cluster as
                    // one rounded mass; otherwise the blade is lit flat.
                    var normal = crown.HasValue
                        ? Vector3.Normalize(facing * 0.45f + Vector3.Normalize(edge - crown.Value) * SlopeWideTopTo)
                        : facing;
                    // The extra flutter grows along the blade, so the tip moves more than the
                    // stem.
                    Vertex(edge, normal, tint, picture.At(f, c * 0.5f), new Vector2(sway, flutter + length * f * scale));
                }
            }
            for (int r = 0; r < rows - 1; r++)
            {
                for (int c = 0; c < 2; c++)
                {
                    // Vertex c of row r is first + r*3 + c, so i + 3 and i + 4 are the vertices
                    // above i and i + 1 in the next row.
                    int i = first + r * 3 + c;
                    Triangle(i, i + 1, i + 4, facing);
                    Triangle(i, i + 4, i + 3, facing);
                }
            }
        }

        /// <summary>An icosphere of <paramref name="radius"/>, with <paramref name="extra"/> on every vertex.</summary>
        public void Ball(Vector3 centre, float radius, Vector4 colour, Vector2 extra)
        {
            int first = mesh.Positions.Count;
            foreach (var point in Ico)
            {
                // Each Ico point is used as the normal unchanged, and u, v are its X and Z, so the
                // texture is projected from above.
                Vertex(centre + point * radius, point, colour, new Vector2(point.X, point.Z), extra);
            }
            for (int i = 0; i < IcoFaces.Length; i += 3)
            {
                // The sum of the three corner directions points roughly through the face's middle,
                // which Triangle uses to turn the face outward.
                Triangle(first + IcoFaces[i], first + IcoFaces[i + 1], first + IcoFaces[i + 2],
                    Ico[IcoFaces[i]] + Ico[IcoFaces[i + 1]] + Ico[IcoFaces[i + 2]]);
            }
        }

        /// <summary>An outcrop: an icosahedron with its points pushed along by a hash of its own index.</summary>
        public void Rock(Vector3 centre, Vector3 radii, float lumps, Vector4 colour, int salt)
        {
            // The scale factor for a point depends only on salt and that point's index through
            // Mix, and radii then stretches each axis on its own.
            var points = Ico.Select((c, i) => centre + c * radii * (1f + lumps * (Mix(salt, i, 5, 9) - 0.5f))).ToArray();
            for (int i = 0; i < IcoFaces.Length; i += 3)
            {
                var a = points[IcoFaces[i]];
                var b = points[IcoFaces[i + 1]];
                var c = points[IcoFaces[i + 2]];
                var outward = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                // Flat-shaded faces: turn any face that points back at the centre.
                if (Vector3.Dot(outward, (a + b + c) / 3f - centre) < 0)
                {
                    outward = -outward;
                }
                // Every rock face gets the same extra of (5, 0).
                var open = new Vector2(5f, 0);
                // Each face gets three vertices of its own, so neighbouring faces keep separate
                // normals.
                Triangle(Vertex(a, outward, colour, new Vector2(a.X, a.Z), open),
                         Vertex(b, outward, colour, new Vector2(b.X, b.Z), open),
                         Vertex(c, outward, colour, new Vector2(c.X, c.Z), open),
                         outward);
            }
        }

        /// <summary>
        /// A turned solid: the profile's (radius, height) points swept round the
        /// Y axis through <paramref name="centre"/>, then tilted by
        /// <paramref name="tilt"/> about a horizontal axis at <paramref name="tiltYaw"/>.
        /// </summary>
        public void Turned(Vector3 centre, IReadOnlyList<Vector2> profile, int sides, Vector4 colour,
            NaturalPart part, float tilt = 0f, float tiltYaw = 0f, Func<float, float, float>? wavy = null)
        {
            // Turns the solid by tilt about the horizontal axis (cos tiltYaw, 0, sin tiltYaw) that
            // passes through centre.
            var lean = Quaternion.CreateFromAxisAngle(new Vector3(MathF.Cos(tiltYaw), 0, MathF.Sin(tiltYaw)), tilt);
            int first = mesh.Positions.Count;
            for (int r = 0; r < profile.Count; r++)
            {
                // The profile tangent is a central difference; the first and last points use their
                // single neighbour.
                var out_ = profile[Math.Min(r + 1, profile.Count - 1)] - profile[Math.Max(r - 1, 0)];
                float f = r / (float)(profile.Count - 1);
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * 2f * MathF.PI;
                    var ring = new Vector3(MathF.Cos(a), 0, MathF.Sin(a));
                    var at = ring * profile[r].X * (wavy?.Invoke(k / (float)sides, f) ?? 1f) +
                        new Vector3(0, profile[r].Y, 0);
                    // The tangent is turned a quarter turn in the radius–height plane, so which
                    // side the normal faces depends on the order of the profile points; it is not
                    // normalised here.
                    var normal = ring * -out_.Y + new Vector3(0, out_.X, 0);

                    Vertex(centre + Vector3.Transform(at, lean), Vector3.Transform(normal, lean),
                        colour, new Vector2(k / (float)sides, f), new Vector2((int)part, 0));
                }
            }
            for (int r = 0; r < profile.Count - 1; r++)
            {
                for (int k = 0; k < sides; k++)
                {
                    // Rows hold sides + 1 vertices, so b is the vertex directly above a on the
                    // next profile row.
                    int a = first + r * (sides + 1) + k, b = a + sides + 1;
                    // The hint adds the normals at opposite corners of the quad.
                    var across = mesh.Normals[a] + mesh.Normals[b + 1];
                    Triangle(a, a + 1, b + 1, across);
                    Triangle(a, b + 1, b, across);
                }
            }
        }

        /// <summary>
        /// A crystal: a hexagonal prism from <paramref name="foot"/> along
        /// <paramref name="axis"/>, turned <paramref name="spin"/>, each girdle
        /// corner at its own radius, optionally capped by a point whose apex
        /// leans a little and whose one split facet shows a second face.
        /// </summary>
        public void Prism(Vector3 foot, Vector3 axis, float radius, float length = 1f, float rotate = 0f,
            Vector4 colour = default, bool blocky = false, int seed = 0, float spireFoot = 0f)
        {
            float spin = rotate;
            bool point = blocky;
            int salt = seed;
            const int Sides = 6;
            axis = Vector3.Normalize(axis);
            // Builds a frame across the axis in the same way as Tube; UnitX is used when the axis
            // is close to vertical.
            var normal = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
            var binormal = Vector3.Cross(axis, normal);
            var tip = foot + axis * length;
            // Mix turns salt into a sideways shift that moves the apex off the axis.
            var toppling = (normal * (Mix(salt, 7, 2, 3) - 0.5f) + binormal * (Mix(salt, 8, 2, 3) - 0.5f))
                * radius * SlopeTopTo;
            // The point rises between 1.1 and 2 radii beyond the tip when Mix returns a value from
            // 0 to 1, and it includes the sideways shift.
            var apex = tip + axis * radius * (1.1f + 0.9f * Mix(salt, 3, 7, 11)) + toppling;
            // gable selects the one facet index whose cap triangle is split.
            int gable = (int)(Mix(salt, 9, 4, 1) * Sides);

            // Corner k lies at angle spin + k × 60°; since RadiusOf uses k % Sides, Girdle(6)
            // returns the same point as Girdle(0), which closes the ring.
            Vector3 Girdle(int k)
            {
                float r = RadiusOf(k);
                return normal * MathF.Cos(spin + k * 2f * MathF.PI / Sides) * r +
                       binormal * MathF.Sin(spin + k * 2f * MathF.PI / Sides) * r;
            }

            float RadiusOf(int k) =>
                radius * (0.85f + SlopeWideTopFrom * Mix(salt, k % Sides, 1, 5));

            // extra.Y is the world-height of a point above foot, plus spireFoot.
            Vector2 Extra(Vector3 at) => new Vector2(4, Vector3.Dot(at - foot, Vector3.UnitY) + spireFoot);

            for (int k = 0; k < Sides; k++)
            {
                var a = Girdle(k);
                var b = Girdle(k + 1);
                // The side normal points through the middle of the edge from a to b, and each side
                // has four vertices of its own.
                var outward = Vector3.Normalize(a + b);
                var corners = new[]
                {
                    Vertex(foot + a, outward, colour, new Vector2(k / (float)Sides, 0), Extra(foot + a)),
                    Vertex(foot + b, outward, colour, new Vector2((k + 1) / (float)Sides, 0), Extra(foot + b)),
                    Vertex(tip + b, outward, colour, new Vector2((k + 1) / (float)Sides, 0.8f), Extra(tip + b)),
                    Vertex(tip + a, outward, colour, new Vector2(k / (float)Sides, 0.8f), Extra(tip + a)),
                };
                Triangle(corners[0], corners[1], corners[2], outward);
                Triangle(corners[0], corners[2], corners[3], outward);

                // Sides use v from 0 to 0.8 and the cap uses 0.8 to 1; without point the prism
                // stays open at the tip.
                if (!point)
                {
                    continue;
                }
                var left = tip + a;
                var right = tip + b;
                // On the gable facet, the cap triangle ends 45% of the way from its edge midpoint
                // towards the apex instead of at the apex.
                var apexKept = k == gable ? Vector3.Lerp(tip + (a + b) * 0.5f, apex, 0.45f) : apex;
                var faceOut = Vector3.Normalize(Vector3.Cross(right - apexKept, left - apexKept));
                // Point each cap facet away from the prism and along the axis.
                if (Vector3.Dot(faceOut, outward + axis) < 0)
                {
                    faceOut = -faceOut;
                }
                Triangle(Vertex(left, faceOut, colour, new Vector2(k / (float)Sides, 0.8f), Extra(left)),
                         Vertex(right, faceOut, colour, new Vector2((k + 1) / (float)Sides, 0.8f), Extra(right)),
                         Vertex(apexKept, faceOut, colour, new Vector2((k + 0.5f) / Sides, 1f), Extra(apexKept)),
                         faceOut);
                if (k != gable)
                {
                    continue;
                }
                // The second face runs from the lowered point through the right corner to the true
                // apex, and it is turned outward like the cap.
                var inward = Vector3.Normalize(Vector3.Cross(apex - apexKept, right - apexKept));
                if (Vector3.Dot(inward, outward + axis) < 0)
                {
                    inward = -inward;
                }
                // The second face is drawn with alpha −1 and keeps the other colour channels.
                var split = new Vector4(colour.X, colour.Y, colour.Z, -1);
                Triangle(Vertex(apexKept, inward, split, new Vector2(k / (float)Sides, 1), Extra(apexKept)),
                         Vertex(right, inward, split, new Vector2((k + 1) / (float)Sides, 0.8f), Extra(right)),
                         Vertex(apex, inward, split, new Vector2((k + 0.5f) / Sides, 1f), Extra(apex)),
                         inward);
            }
        }

        /// <summary>
        /// The moss value is clamped to 0–1 and rounded to one of 16 steps: 0.5 gives 7.5, which
        /// MathF.Round takes to 8, and 0.3 gives 4.5, which rounds to 4.
        /// </summary>
        private float MossAt(Ring ring) =>
            Moss is null ? 0f : MathF.Round(Math.Clamp(Moss(ring.Centre), 0f, 1f) * 15f);
    }
}
