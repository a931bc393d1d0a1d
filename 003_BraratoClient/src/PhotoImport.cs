using System;
using System.IO;
using System.Linq;
using Godot;
using Brarato.Core.Display.Textures;

namespace Brarato.Client;

/// <summary>The workbench the photographic materials are made at: turns one photograph's
/// JPEG and PNG exports into the colour, normal and surface maps <c>PhotoTextures</c> reads,
/// with the colour normalised and the normal map brought to agree with the heights.</summary>
public static class PhotoImport
{
    private const float MeanOcclusion = 0.06f;
    private const int Res = 1024;

    public static bool Run(string folder, string id, bool directX)
    {
        // A missing folder leaves the list empty, so the run ends below with the "no colour or no
        // normal map" error and returns false.
        var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        // The first file whose name contains any of the tags, in any case, wins. Only .jpg, .jpeg
        // and .png count, so other exports beside them are ignored.
        string? Find(params string[] names) => files.FirstOrDefault(f =>
            names.Any(n => Path.GetFileName(f).Contains(n, StringComparison.OrdinalIgnoreCase))
            && Path.GetExtension(f).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png");
        var diffuse = Find("_diff_", "_diffuse_", "_col_", "_Color");
        var normal = directX ? Find("_nor_dx_", "_NormalDX") : Find("_nor_gl_", "_NormalGL");
        if (diffuse == null || normal == null)
        {
            GD.PrintErr($"Photo import: {folder} has no colour or no normal map for {id}.");
            return false;
        }

        // Every map comes back at Res by Res, and Rgb8 is 3 bytes a texel. The stride-3 loops here
        // and in Spread rely on that.
        var colour = Load(diffuse, Image.Format.Rgb8);
        var tangent = Load(normal, Image.Format.Rgb8, normalMap: true);
        var height = Find("_disp_", "_height_", "_Displacement") is { } d
            ? Load(d, Image.Format.L8) : null;
        var rough = Find("_rough_", "_Roughness") is { } r ? Load(r, Image.Format.L8) : null;
        var occlusion = Find("_ao_", "_AmbientOcclusion") is { } a ? Load(a, Image.Format.L8) : null;

        var colourRgb = colour.GetData();
        // Measured before Normalise, which rewrites colourRgb in place, so the log shows the
        // photograph's own seam error.
        var seamBefore  = PhotoGrading.SeamError(colourRgb, Res, 3);
        var (meanR, meanG, meanB) = PhotoGrading.Normalise(colourRgb, Res);
        var spreadAfter = Spread(colourRgb);
        var normalRgb = tangent.GetData();
        // DirectX exports are flipped to the other green convention before anything measures them.
        // The agreement check below then judges the result in that convention.
        if (directX) PhotoGrading.FlipGreen(normalRgb);
        var heightRaw = height?.GetData();

        // The normal map's green is checked against the direction the heights point in,
        // and turned if it runs against them.
        var agreeBefore = heightRaw != null
            ? PhotoGrading.NormalAgreement(normalRgb, heightRaw, Res) : ((float, float)?)null;
        // Only green is checked. The -0.1 margin leaves weak or noisy agreement alone. After a
        // flip it is measured again, so the log reports the map as saved.
        if (agreeBefore is { Item2: < -0.1f })
        {
            GD.Print("Photo import: the normal map's green runs against the heights: turned.");
            PhotoGrading.FlipGreen(normalRgb);
            agreeBefore = PhotoGrading.NormalAgreement(normalRgb, heightRaw!, Res);
        }
        // Blue is forced to full in every texel, so only red and green carry the normal. This
        // comes after the agreement check and any flip.
        for (var i = 2; i < normalRgb.Length; i += 3) normalRgb[i] = 255;
        var occlusionGray = occlusion?.GetData();
        if (occlusionGray != null) Soften(occlusionGray);
        var surface = PhotoGrading.PackSurface(heightRaw ?? [], rough?.GetData() ?? [], occlusionGray ?? [], Res);

        var directory = ProjectSettings.GlobalizePath($"res://textures/photo/{id}");
        Directory.CreateDirectory(directory);
        // Colour is saved lossy. The normal and surface maps are PNG, so their values are written
        // exactly.
        Image.CreateFromData(Res, Res, false, Image.Format.Rgb8, colourRgb)
             .SaveJpg(Path.Combine(directory, "colour.jpg"), 0.92f);
        Image.CreateFromData(Res, Res, false, Image.Format.Rgb8, normalRgb)
             .SavePng(Path.Combine(directory, "normal.png"));
        Image.CreateFromData(Res, Res, false, Image.Format.Rgb8, surface)
             .SavePng(Path.Combine(directory, "surface.png"));
        WriteImport(Path.Combine(directory, "colour.jpg.import"), normalMap: false);
        WriteImport(Path.Combine(directory, "normal.png.import"), normalMap: true);
        WriteImport(Path.Combine(directory, "surface.png.import"), normalMap: false);
        GD.Print(FormattableString.Invariant($"Photo import: {id} from {Path.GetFileName(diffuse)}: " +
            $"mean colour (linear) {meanR:0.000}, {meanG:0.000}, {meanB:0.000}; ") +
            FormattableString.Invariant($"brightness spreads {spreadAfter:0.000} round the mean; seam error colour {seamBefore:0.00}, " +
            $"normal {PhotoGrading.SeamError(normalRgb, Res, 3):0.00}; ") +
            (agreeBefore is { } g ? FormattableString.Invariant($"normal agrees with the heights {g.Item1:0.00} (red) {g.Item2:0.00} (green); ") : "no height map; ") +
            $"{(rough == null ? "no roughness map; " : "")}{(occlusion == null ? "no occlusion map; " : "")}" +
            $"written to {directory}.");
        return true;
    }

    /// <summary>Reads a map, converts it to <paramref name="format"/> and lifts it to 1024 if it
    /// comes in another size; a resampled normal map gets its vectors put back to unit
    /// length.</summary>
    private static Image Load(string path, Image.Format format, bool normalMap = false)
    {
        var image = Image.LoadFromFile(path);
        if (image.IsCompressed()) image.Decompress();
        image.Convert(format);
        if (image.GetWidth() != Res || image.GetHeight() != Res)
        {
            image.Resize(Res, Res, Image.Interpolation.Lanczos);
            if (normalMap)
            {
                // Resampling averages the vectors, which shortens them and flattens the
                // surface. Put unit length back before saving.
                var bytes = image.GetData();
                for (var i = 0; i < bytes.Length; i += 3)
                {
                    var x = SurfaceMaps.Decode(bytes[i]);
                    var y = SurfaceMaps.Decode(bytes[i + 1]);
                    var z = SurfaceMaps.Decode(bytes[i + 2]);
                    // The floor keeps a zero vector from dividing by zero.
                    var length = Math.Max(MathF.Sqrt(x * x + y * y + z * z), 1e-5f);
                    bytes[i] = SurfaceMaps.Encode(x / length);
                    bytes[i + 1] = SurfaceMaps.Encode(y / length);
                    bytes[i + 2] = SurfaceMaps.Encode(z / length);
                }

                // The edited bytes are a copy, so the image is rebuilt from them.
                image = Image.CreateFromData(Res, Res, false, format, bytes);
            }
        }

        return image;
    }

    /// <summary>How far the texels' decoded brightness spreads round its own mean: the
    /// standard deviation of their luminance.</summary>
    private static float Spread(byte[] rgb)
    {
        double sum = 0, sumSquared = 0;
        var count = rgb.Length / 3;
        for (var i = 0; i < count; i++)
        {
            var luma = 0.2126 * PhotoGrading.Decode(rgb[i * 3]) + 0.7152 * PhotoGrading.Decode(rgb[i * 3 + 1])
                     + 0.0722 * PhotoGrading.Decode(rgb[i * 3 + 2]);
            sum += luma;
            sumSquared += luma * luma;
        }

        var mean = sum / count;
        // The floor at zero keeps rounding from taking the square root of a slightly negative
        // variance.
        return (float)Math.Sqrt(Math.Max(0, sumSquared / count - mean * mean));
    }

    /// <summary>Scales the occlusion map's darkening so that it averages at most
    /// <see cref="MeanOcclusion"/>; the scale only ever falls, and white stays white.</summary>
    private static void Soften(byte[] occlusion)
    {
        // Average 0.8 gives loss 0.2 and pull 0.06 / 0.2 = 0.3, so a texel of 155 becomes 255 -
        // 100 × 0.3 = 225. With loss at or under 0.06, pull is 1 and nothing changes.
        var loss = 1 - occlusion.Average(b => b / 255.0);
        var pull = loss > MeanOcclusion ? MeanOcclusion / loss : 1;
        for (var i = 0; i < occlusion.Length; i++)
            occlusion[i] = (byte)Math.Clamp(Math.Round(255 - (255 - occlusion[i]) * pull), 0, 255);
    }

    private static void WriteImport(string path, bool normalMap)
    {
        // An existing .import file is left as it is, so changes made to it survive re-running the
        // import.
        if (File.Exists(path)) return;
        File.WriteAllText(path, string.Join('\n',
            "[remap]", "", "importer=\"texture\"", "type=\"CompressedTexture2D\"", "",
            "[params]", "", "compress/mode=2", $"compress/high_quality={(normalMap ? "false" : "true")}",
            $"compress/normal_map={(normalMap ? 1 : 2)}", "mipmaps/generate=true", "mipmaps/limit=-1",
            "roughness/mode=0", "process/fix_alpha_border=false", "detect_3d/compress_to=0", ""));
    }
}
