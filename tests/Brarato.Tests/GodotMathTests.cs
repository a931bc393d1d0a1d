/*
 * Checks Godot's math types as the game uses them: transform chains and their inverses, Euler and
 * look-at rotations, hex colours, seeded random numbers, and 2D/3D geometry queries. Vectors are
 * compared within 1e-4 through Near. Areas come from a shoelace sum.
 */
using Godot;
using Xunit;

namespace Brarato.Tests;

public class GodotMathTests
{
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected.DistanceTo(actual) < 1e-4f, $"expected {expected}, got {actual}");

    [Fact]
    public void TransformChainPlacesAChildAndAffineInverseBringsItBack()
    {
        // The parent turns a quarter turn about up, doubles the scale, and sits at (10, 0, 0).
        var parent = new Transform3D(new Basis(Vector3.Up, Mathf.Pi / 2).Scaled(new Vector3(2, 2, 2)), new Vector3(10, 0, 0));
        var child = new Transform3D(Basis.Identity, new Vector3(0, 0, -1));
        var global = parent * child;
        // Forward one metre, turned a quarter left and doubled, from (10, 0, 0).
        Near(new Vector3(8, 0, 0), global.Origin);
        Near(new Vector3(8, 0, 0), parent * child.Origin);
        // The affine inverse undoes the scale as well as the rotation, so the child's local point
        // comes back.
        Near(child.Origin, parent.AffineInverse() * global.Origin);
        // The box spans x 0..1 and z −1..0. Turning maps (x, z) to (z, −x), and doubling gives x
        // −2..0 and z −2..0. Shifted by 10 in x, this is position (8, 0, −2) with size (2, 2, 2).
        var box = parent * new Aabb(new Vector3(0, 0, -1), new Vector3(1, 1, 1));
        Near(new Vector3(8, 0, -2), box.Position);
        Near(new Vector3(2, 2, 2), box.Size);
    }

    [Fact]
    public void EulerAndLookingAtRotateAsTheGameExpects()
    {
        // Positive yaw turns forward (−Z) towards −X.
        Near(Vector3.Left, Basis.FromEuler(new Vector3(0, Mathf.Pi / 2, 0)) * Vector3.Forward);
        var euler = new Vector3(0.3f, -1.2f, 0.5f);
        // The round trip holds for this pitch, which is inside ±π/2.
        Near(euler, Basis.FromEuler(euler).GetEuler());
        Near(Basis.FromEuler(euler) * Vector3.Right, Quaternion.FromEuler(euler) * Vector3.Right);

        var look = Basis.LookingAt(new Vector3(3, 0, 0), Vector3.Up);
        Near(Vector3.Right, look * Vector3.Forward);
        Near(Vector3.Up, look * Vector3.Up);
        // Scaling the basis must not change the rotation extracted from it.
        var rotation = look.Scaled(new Vector3(3, 3, 3)).GetRotationQuaternion();
        Near(Vector3.Right, rotation * Vector3.Forward);
    }

    [Fact]
    public void ColorParsesHexInEveryLength()
    {
        // 0x80 is 128, so the green channel is 128/255.
        Assert.True(new Color("#ff8000").IsEqualApprox(new Color(1f, 128 / 255f, 0f)));
        // Four-digit form is RGBA with each digit doubled: f→ff, 8→88, 0→00, c→cc.
        Assert.True(new Color("#f80c").IsEqualApprox(new Color(1f, 0x88 / 255f, 0f, 0xcc / 255f)));
        // ToHtml writes lower-case hex and keeps the alpha byte.
        Assert.Equal("2a3b4c80", new Color("2A3B4C80").ToHtml());
        Assert.False(Color.HtmlIsValid("#12345"));
        // An unparseable string gives the supplied default.
        Assert.Equal(Colors.Black, Color.FromString("#zzz", Colors.Black));
    }

    [Fact]
    public void SeededRandomNumberGeneratorRepeatsItsSequence()
    {
        var a = new RandomNumberGenerator { Seed = 42 };
        var b = new RandomNumberGenerator { Seed = 42 };
        var rolls = Enumerable.Range(0, 50).Select(_ => a.RandfRange(-1.5f, 1.5f)).ToArray();
        Assert.Equal(rolls, Enumerable.Range(0, 50).Select(_ => b.RandfRange(-1.5f, 1.5f)));
        Assert.All(rolls, r => Assert.InRange(r, -1.5f, 1.5f));
        // A different seed changes the very first roll.
        Assert.NotEqual(rolls[0], new RandomNumberGenerator { Seed = 43 }.RandfRange(-1.5f, 1.5f));
    }

    [Fact]
    public void GeometryCallsFindTrianglesClipsAndHits()
    {
        var ell = new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 1), new Vector2(1, 1), new Vector2(1, 4), new Vector2(0, 4) };
        // The six-point L-shape splits into four triangles, which is twelve indices.
        Assert.Equal(12, Geometry2D.TriangulatePolygon(ell).Length);
        // These four points in this order cross themselves, and no triangles come back.
        Assert.Empty(Geometry2D.TriangulatePolygon([new(0, 0), new(1, 1), new(1, 0), new(0, 1)]));

        var square = new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
        var band = new[] { new Vector2(-3, 0), new Vector2(3, 0), new Vector2(3, 3), new Vector2(-3, 3) };
        // The overlap is x −1..1 and y 0..1, one piece of area 2.
        var piece = Assert.Single(Geometry2D.IntersectPolygons(square, band));
        Assert.Equal(2f, Area(piece), 3);

        Vector3 a = new(0, 0, 0), b = new(1, 0, 0), c = new(0, 0, 1);
        Near(new Vector3(0.2f, 0, 0.2f), Geometry3D.SegmentIntersectsTriangle(new(0.2f, 5, 0.2f), new(0.2f, -5, 0.2f), a, b, c).AsVector3());
        // This segment stops at y = 1 above the triangle's plane, so the result is Nil.
        Assert.Equal(Variant.Type.Nil, Geometry3D.SegmentIntersectsTriangle(new(0.2f, 5, 0.2f), new(0.2f, 1, 0.2f), a, b, c).VariantType);
    }

    static float Area(Vector2[] p) => Math.Abs(Enumerable.Range(0, p.Length).Sum(i => p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y)) / 2;
}
