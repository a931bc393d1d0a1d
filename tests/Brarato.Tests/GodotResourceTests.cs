/*
 * Checks Godot resource behaviour the game depends on. A camera projects points to pixels, and an
 * image keeps its pixels through a PNG file. Mipmap sizes and offsets are checked, and a mesh
 * built from surface arrays is checked along with its copy moved by a SurfaceTool.
 */
using Godot;
using Xunit;

namespace Brarato.Tests;

public class GodotResourceTests
{
    [Fact]
    public void CameraProjectsAPointToItsPixelAndKnowsWhatIsBehind()
    {
        var tree = new SceneTree();
        var camera = new Camera3D { Fov = 90 };
        tree.Root.AddChild(camera);
        camera.LookAtFromPosition(Vector3.Zero, new Vector3(10, 0, 0), Vector3.Up);

        // The centre pixel (640, 360) assumes the root viewport is 1280×720.
        var centre = camera.UnprojectPosition(new Vector3(10, 0, 0));
        Assert.Equal(640f, centre.X, 3);
        Assert.Equal(360f, centre.Y, 3);
        // Half the way up the view at that distance (tan 45° = 1) is a quarter of the height from the top.
        var above = camera.UnprojectPosition(new Vector3(10, 5, 0));
        Assert.Equal(640f, above.X, 3);
        // 360 − 360 × (5/10) = 180 from the top.
        Assert.Equal(180f, above.Y, 3);

        Assert.False(camera.IsPositionBehind(new Vector3(10, 0, 0)));
        Assert.True(camera.IsPositionBehind(new Vector3(-10, 0, 0)));
        var ray = camera.ProjectRayNormal(above);
        // The ray through that pixel points back along the direction to the projected point.
        Assert.True(ray.IsEqualApprox(new Vector3(10, 5, 0).Normalized()));
    }

    [Fact]
    public void ImageKeepsItsPixelsThroughAPngFile()
    {
        var image = Image.CreateEmpty(3, 2, false, Image.Format.Rgba8);
        // 0.5 stored in 8 bits becomes 128, so the reloaded pixel is compared with 128/255.
        image.SetPixel(2, 1, new Color(1, 0.5f, 0, 1));
        var path = Path.Combine(Path.GetTempPath(), $"godot-image-{Guid.NewGuid():N}.png");
        try
        {
            Assert.Equal(Error.Ok, image.SavePng(path));
            var back = Image.LoadFromFile(path);
            Assert.Equal(new Vector2I(3, 2), back.GetSize());
            Assert.True(back.GetPixel(2, 1).IsEqualApprox(new Color(1, 128 / 255f, 0, 1)));
            // Pixels that were never set read back as transparent black.
            Assert.Equal(new Color(0, 0, 0, 0), back.GetPixel(0, 0));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MipmapsFollowTheBaseLevelAtTheirOffsets()
    {
        var image = Image.CreateEmpty(4, 4, false, Image.Format.L8);
        image.SetPixel(0, 0, new Color(1, 1, 1));
        image.GenerateMipmaps();

        // 4×4 reduces to 2×2 and then 1×1, giving two levels beyond the base.
        Assert.Equal(2, image.GetMipmapCount());
        // One byte per L8 pixel: the base is 16 bytes, the first mip 4 more, and the last mip 1,
        // for a total of 21.
        Assert.Equal(16, image.GetMipmapOffset(1));
        Assert.Equal(20, image.GetMipmapOffset(2));
        Assert.Equal(21, image.GetData().Length);
        // The first mip's top-left texel averages the 2x2 block holding the one white pixel.
        Assert.Equal(64, image.GetData()[16]);
    }

    [Fact]
    public void ArrayMeshKeepsItsSurfaceArrays()
    {
        var arrays = new Godot.Collections.Array();
        // Sized to the full enum so that every array slot index exists, even the unused ones.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 2, 0), new Vector3(1, 2, 3) };
        arrays[(int)Mesh.ArrayType.Index] = new[] { 0, 1, 2, 2, 1, 3 };
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);

        Assert.Equal(1, mesh.GetSurfaceCount());
        Assert.Equal(4, mesh.SurfaceGetArrayLen(0));
        Assert.Equal(6, mesh.SurfaceGetArrayIndexLen(0));
        Assert.Equal(new Vector3(1, 2, 3), mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex].AsVector3Array()[3]);
        Assert.Equal(new Aabb(Vector3.Zero, new Vector3(1, 2, 3)), mesh.GetAabb());
        // Two indexed triangles give six face vertices.
        Assert.Equal(6, mesh.GetFaces().Length);

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Appending with a transform moves the copy 10 along x while keeping its size.
        tool.AppendFrom(mesh, 0, new Transform3D(Basis.Identity, new Vector3(10, 0, 0)));
        var moved = tool.Commit();
        Assert.Equal(new Aabb(new Vector3(10, 0, 0), new Vector3(1, 2, 3)), moved.GetAabb());
    }
}
