using Godot;
using Xunit;

namespace Brarato.Tests;

public class GodotMathTests
{
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected.DistanceTo(actual) < 1e-4f, $"expected {expected}, got {actual}");

    [Fact]
    public void TransformChainPlacesAChildAndAffineInverseBringsItBack()
    {
        var parent = new Transform3D(new Basis(Vector3.Up, Mathf.Pi / 2).Scaled(new Vector3(2, 2, 2)), new Vector3(10, 0, 0));
        var child = new Transform3D(Basis.Identity, new Vector3(0, 0, -1));
        var global = parent * child;
        // Forward one metre, turned a quarter left and doubled, from (10, 0, 0).
        Near(new Vector3(8, 0, 0), global.Origin);
        Near(new Vector3(8, 0, 0), parent * child.Origin);
        Near(child.Origin, parent.AffineInverse() * global.Origin);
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
        Near(euler, Basis.FromEuler(euler).GetEuler());
        Near(Basis.FromEuler(euler) * Vector3.Right, Quaternion.FromEuler(euler) * Vector3.Right);

        var look = Basis.LookingAt(new Vector3(3, 0, 0), Vector3.Up);
        Near(Vector3.Right, look * Vector3.Forward);
        Near(Vector3.Up, look * Vector3.Up);
        var rotation = look.Scaled(new Vector3(3, 3, 3)).GetRotationQuaternion();
        Near(Vector3.Right, rotation * Vector3.Forward);
    }

    [Fact]
    public void ColorParsesHexInEveryLength()
    {
        Assert.True(new Color("#ff8000").IsEqualApprox(new Color(1f, 128 / 255f, 0f)));
        Assert.True(new Color("#f80c").IsEqualApprox(new Color(1f, 0x88 / 255f, 0f, 0xcc / 255f)));
        Assert.Equal("2a3b4c80", new Color("2A3B4C80").ToHtml());
        Assert.False(Color.HtmlIsValid("#12345"));
        Assert.Equal(Colors.Black, Color.FromString("#zzz", Colors.Black));
    }
}
