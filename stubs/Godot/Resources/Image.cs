// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.IO;
using System.IO.Compression;

namespace Godot;

/// <summary>
/// A pixel buffer: width, height, format and the bytes, with the mip levels (each half the one
/// before, down to 1x1) following the base level when it has mipmaps. Uncompressed formats are read
/// and written pixel by pixel; block-compressed data is held as bytes and cannot be decoded here.
/// </summary>
public partial class Image : Resource
{
    public enum Format
    {
        L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rgb565 = 7,
        Rf = 8, Rgf = 9, Rgbf = 10, Rgbaf = 11, Rh = 12, Rgh = 13, Rgbh = 14, Rgbah = 15, Rgbe9995 = 16,
        Dxt1 = 17, Dxt3 = 18, Dxt5 = 19, RgtcR = 20, RgtcRg = 21, BptcRgba = 22, BptcRgbf = 23, BptcRgbfu = 24,
        Max = 39,
    }

    public enum Interpolation { Nearest = 0, Bilinear = 1, Cubic = 2, Trilinear = 3, Lanczos = 4 }
    public enum CompressMode { S3Tc = 0, Etc = 1, Etc2 = 2, Bptc = 3, Astc = 4 }
    public enum CompressSource { Generic = 0, Srgb = 1, Normal = 2 }
    public enum AstcFormat { Format4X4 = 0, Format8X8 = 1 }

    private int _width;
    private int _height;
    private bool _mipmaps;
    private Format _format = Format.L8;
    private byte[] _data = System.Array.Empty<byte>();

    public Image() { }

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, new byte[DataSize(width, height, useMipmaps, format)]);
        return image;
    }

    public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        var image = new Image();
        image.SetData(width, height, useMipmaps, format, data);
        return image;
    }

    /// <summary>
    /// Only the byte count is checked, so a 0x0 image with zero bytes is accepted without an error,
    /// while Godot also rejects a width or height below 1 or above its maximum size.
    /// </summary>
    public void SetData(int width, int height, bool useMipmaps, Format format, byte[] data)
    {
        int expected = DataSize(width, height, useMipmaps, format);
        if (data.Length != expected)
        {
            GD.PushError($"Image data is {data.Length} bytes, {width}x{height} {format}{(useMipmaps ? " with mipmaps" : "")} needs {expected}.");
            return;
        }
        _width = width;
        _height = height;
        _mipmaps = useMipmaps;
        _format = format;
        _data = (byte[])data.Clone();
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);
    public Format GetFormat() => _format;
    public byte[] GetData() => (byte[])_data.Clone();
    public bool IsEmpty() => _width == 0 || _height == 0;
    public bool HasMipmaps() => _mipmaps;
    public bool IsCompressed() => IsCompressedFormat(_format);

    /// <summary>The number of mip levels after the base level.</summary>
    public int GetMipmapCount() => _mipmaps ? MipLevels(_width, _height) : 0;

    /// <summary>Where mip level <paramref name="mipmap"/> starts in the data.</summary>
    public long GetMipmapOffset(int mipmap)
    {
        // Any index is accepted: the level sizes are summed even past the last level or on an
        // image without mipmaps, while Godot reports an error and returns -1 for a level outside 0
        // to GetMipmapCount().
        long offset = 0;
        for (int i = 0; i < mipmap; i++) offset += LevelSize(Math.Max(1, _width >> i), Math.Max(1, _height >> i), _format);
        return offset;
    }

    public Color GetPixel(int x, int y)
    {
        if (IsCompressed())
        {
            GD.PushError("Cannot use GetPixel on a compressed image.");
            return default;
        }
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Pixel ({x}, {y}) is outside the {_width}x{_height} image.");
            return default;
        }
        return Read(_data, (y * _width + x) * PixelSize(_format), _format);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (IsCompressed())
        {
            GD.PushError("Cannot use SetPixel on a compressed image.");
            return;
        }
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Pixel ({x}, {y}) is outside the {_width}x{_height} image.");
            return;
        }
        Write(_data, (y * _width + x) * PixelSize(_format), _format, color);
    }

    /// <summary>Sets every pixel of every level to <paramref name="color"/>.</summary>
    public void Fill(Color color)
    {
        if (IsCompressed()) { GD.PushError("Cannot fill a compressed image."); return; }
        int size = PixelSize(_format);
        for (int at = 0; at + size <= _data.Length; at += size) Write(_data, at, _format, color);
    }

    public void Convert(Format format)
    {
        if (format == _format) return;
        if (IsCompressed() || IsCompressedFormat(format))
        {
            GD.PushError($"Cannot convert between {_format} and {format}: compressed formats need Compress/Decompress.");
            return;
        }
        int from = PixelSize(_format), to = PixelSize(format);
        var data = new byte[_data.Length / from * to];
        for (int i = 0, n = _data.Length / from; i < n; i++) Write(data, i * to, format, Read(_data, i * from, _format));
        _data = data;
        _format = format;
    }

    /// <summary>Rebuilds the mip levels by averaging each 2x2 block of the level above.</summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        if (IsCompressed()) { GD.PushError("Cannot generate mipmaps of a compressed image."); return Error.Unavailable; }
        var levels = new List<Color[]> { Pixels(0) };
        int w = _width, h = _height;
        while (w > 1 || h > 1)
        {
            int nw = Math.Max(1, w >> 1), nh = Math.Max(1, h >> 1);
            var above = levels[^1];
            var level = new Color[nw * nh];
            for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                var sum = new Color(0, 0, 0, 0);
                int count = 0;
                for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                {
                    int sx = Math.Min(w - 1, x * 2 + dx), sy = Math.Min(h - 1, y * 2 + dy);
                    sum += above[sy * w + sx];
                    count++;
                }
                var c = sum * (1f / count);
                if (renormalize)
                {
                    var n = new Vector3(c.R * 2 - 1, c.G * 2 - 1, c.B * 2 - 1).Normalized();
                    c = new Color(n.X * 0.5f + 0.5f, n.Y * 0.5f + 0.5f, n.Z * 0.5f + 0.5f, c.A);
                }
                level[y * nw + x] = c;
            }
            levels.Add(level);
            w = nw;
            h = nh;
        }
        _mipmaps = true;
        _data = Pack(levels, _format);
        return Error.Ok;
    }

    /// <summary>Resamples the base level to a new size; the mipmaps are dropped.</summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (IsCompressed()) { GD.PushError("Cannot resize a compressed image."); return; }
        if (width <= 0 || height <= 0) { GD.PushError($"Cannot resize an image to {width}x{height}."); return; }
        var src = Pixels(0);
        var dst = new Color[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            float fx = (x + 0.5f) * _width / width - 0.5f, fy = (y + 0.5f) * _height / height - 0.5f;
            // Cubic, Trilinear and Lanczos all go to the bilinear blend below in this stub, while
            // Godot samples each with its own filter; only Nearest is handled on its own.
            if (interpolation == Interpolation.Nearest)
            {
                dst[y * width + x] = src[Math.Clamp((int)MathF.Round(fy), 0, _height - 1) * _width + Math.Clamp((int)MathF.Round(fx), 0, _width - 1)];
                continue;
            }
            int x0 = Math.Clamp((int)MathF.Floor(fx), 0, _width - 1), y0 = Math.Clamp((int)MathF.Floor(fy), 0, _height - 1);
            int x1 = Math.Min(x0 + 1, _width - 1), y1 = Math.Min(y0 + 1, _height - 1);
            float tx = Math.Clamp(fx - x0, 0f, 1f), ty = Math.Clamp(fy - y0, 0f, 1f);
            var top = src[y0 * _width + x0].Lerp(src[y0 * _width + x1], tx);
            var bottom = src[y1 * _width + x0].Lerp(src[y1 * _width + x1], tx);
            dst[y * width + x] = top.Lerp(bottom, ty);
        }
        _width = width;
        _height = height;
        _mipmaps = false;
        _data = Pack(new List<Color[]> { dst }, _format);
    }

    /// <summary>Halves the size: the first mip level becomes the base when there are mipmaps.</summary>
    public void ShrinkX2()
    {
        if (_mipmaps && (_width > 1 || _height > 1))
        {
            int skip = LevelSize(_width, _height, _format);
            _data = _data[skip..];
            _width = Math.Max(1, _width >> 1);
            _height = Math.Max(1, _height >> 1);
            return;
        }
        Resize(Math.Max(1, _width >> 1), Math.Max(1, _height >> 1));
    }

    /// <summary>Copies <paramref name="srcRect"/> of <paramref name="src"/> to <paramref name="dst"/> in this image.</summary>
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        if (IsCompressed() || src.IsCompressed()) { GD.PushError("Cannot blit compressed images."); return; }
        if (src._format != _format) { GD.PushError($"Cannot blit a {src._format} image into a {_format} one."); return; }
        for (int y = 0; y < srcRect.Size.Y; y++)
        for (int x = 0; x < srcRect.Size.X; x++)
        {
            int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, tx = dst.X + x, ty = dst.Y + y;
            if ((uint)sx >= (uint)src._width || (uint)sy >= (uint)src._height || (uint)tx >= (uint)_width || (uint)ty >= (uint)_height) continue;
            Write(_data, (ty * _width + tx) * PixelSize(_format), _format, src.Read(src._data, (sy * src._width + sx) * PixelSize(src._format), src._format));
        }
    }

    /// <summary>
    /// Marks the image block-compressed: the data takes the compressed size. No encoder is written,
    /// so the pixels are kept beside it and come back on Decompress.
    /// </summary>
    public Error Compress(CompressMode mode, CompressSource source = CompressSource.Generic, AstcFormat astcFormat = AstcFormat.Format4X4)
    {
        if (IsCompressed()) return Error.Ok;
        _uncompressed = (_format, _data);
        // There are only two outcomes here: Bptc gives BptcRgba, and every other mode (S3Tc, Etc,
        // Etc2, Astc) gives Dxt5 or Dxt1 depending on alpha, while Godot picks ETC2 or ASTC
        // formats for those modes. For example, an Rgb8 image compressed with Etc2 becomes Dxt1
        // here.
        var format = mode == CompressMode.Bptc ? Format.BptcRgba : HasAlpha(_format) ? Format.Dxt5 : Format.Dxt1;
        _data = new byte[DataSize(_width, _height, _mipmaps, format)];
        _format = format;
        return Error.Ok;
    }

    private (Format Format, byte[] Data)? _uncompressed;

    /// <summary>
    /// Back to uncompressed pixels: those kept by Compress when this image was compressed here;
    /// block data from elsewhere cannot be decoded, so it comes back as clear Rgba8 pixels.
    /// </summary>
    public Error Decompress()
    {
        if (!IsCompressed()) return Error.Ok;
        if (_uncompressed is { } kept)
        {
            (_format, _data) = kept;
            _uncompressed = null;
            return Error.Ok;
        }
        _format = Format.Rgba8;
        _data = new byte[DataSize(_width, _height, _mipmaps, _format)];
        return Error.Ok;
    }

    /// <summary>Writes the base level as an 8-bit RGBA PNG.</summary>
    public Error SavePng(string path)
    {
        if (IsEmpty()) { GD.PushError("Cannot save an empty image."); return Error.InvalidParameter; }
        // A compressed image is refused here, while Godot's PNG writer decompresses a copy and
        // saves that. Godot also writes grey and RGB images with their own PNG colour types, not
        // as RGBA.
        if (IsCompressed()) { GD.PushError("Cannot save a compressed image as PNG."); return Error.Unavailable; }
        try
        {
            var file = ProjectSettings.GlobalizePath(path);
            var dir = Path.GetDirectoryName(file);
            // Missing parent folders are created here, so a save into a new folder succeeds where
            // Godot's file open fails with an error.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, Png.Encode(_width, _height, Pixels(0)));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"Cannot save PNG '{path}': {e.Message}");
            return Error.FileCantWrite;
        }
    }

    /// <summary>No JPEG encoder is written: the call fails as on a platform without one.</summary>
    public Error SaveJpg(string path, float quality = 0.75f)
    {
        // Godot 4 has a JPEG encoder, so there this call writes the file; in this stub it always
        // fails.
        GD.PushError($"Cannot save JPEG '{path}': JPEG encoding is unavailable.");
        return Error.Unavailable;
    }

    /// <summary>Reads a PNG file (8-bit grey, RGB or RGBA, not interlaced); anything else fails as null.</summary>
    public static Image LoadFromFile(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        // Only PNG is decoded here, and only 8-bit grey, grey+alpha, RGB or RGBA without
        // interlacing. Palette and 16-bit PNGs and other file types such as JPEG or WebP, all read
        // by Godot's loaders, give null, and tRNS transparency is ignored. Every result is Rgba8
        // without mipmaps, while Godot keeps a grey PNG as L8 and an RGB one as Rgb8.
        if (!File.Exists(file)) { GD.PushError($"Cannot open file '{path}'."); return null; }
        var decoded = Png.Decode(File.ReadAllBytes(file));
        if (decoded == null) { GD.PushError($"Cannot read image '{path}': only 8-bit PNG files are read."); return null; }
        return CreateFromData(decoded.Value.Width, decoded.Value.Height, false, Format.Rgba8, decoded.Value.Rgba);
    }

    internal void CopyFrom(Image src)
    {
        _width = src._width;
        _height = src._height;
        _mipmaps = src._mipmaps;
        _format = src._format;
        _data = (byte[])src._data.Clone();
    }

    private Color[] Pixels(int level)
    {
        int w = Math.Max(1, _width >> level), h = Math.Max(1, _height >> level);
        int at = (int)GetMipmapOffset(level), size = PixelSize(_format);
        var pixels = new Color[w * h];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Read(_data, at + i * size, _format);
        return pixels;
    }

    private static byte[] Pack(List<Color[]> levels, Format format)
    {
        int size = PixelSize(format);
        var data = new byte[levels.Sum(l => l.Length) * size];
        int at = 0;
        foreach (var level in levels)
            foreach (var c in level)
            {
                Write(data, at, format, c);
                at += size;
            }
        return data;
    }

    internal static bool IsCompressedFormat(Format format) => format >= Format.Dxt1;

    private static bool HasAlpha(Format format) =>
        format is Format.La8 or Format.Rgba8 or Format.Rgba4444 or Format.Rgbaf or Format.Rgbah or Format.Dxt3 or Format.Dxt5 or Format.BptcRgba;

    private static int MipLevels(int width, int height)
    {
        int levels = 0;
        while (width > 1 || height > 1)
        {
            width = Math.Max(1, width >> 1);
            height = Math.Max(1, height >> 1);
            levels++;
        }
        return levels;
    }

    internal static int DataSize(int width, int height, bool mipmaps, Format format)
    {
        int size = 0, levels = mipmaps ? MipLevels(width, height) : 0;
        for (int i = 0; i <= levels; i++) size += LevelSize(Math.Max(1, width >> i), Math.Max(1, height >> i), format);
        return size;
    }

    private static int LevelSize(int width, int height, Format format)
    {
        if (!IsCompressedFormat(format)) return width * height * PixelSize(format);
        int blockBytes = format is Format.Dxt1 or Format.RgtcR ? 8 : 16;
        return ((width + 3) / 4) * ((height + 3) / 4) * blockBytes;
    }

    private static int PixelSize(Format format) => format switch
    {
        Format.L8 or Format.R8 => 1,
        Format.La8 or Format.Rg8 or Format.Rgba4444 or Format.Rgb565 or Format.Rh => 2,
        Format.Rgb8 => 3,
        Format.Rgba8 or Format.Rf or Format.Rgh or Format.Rgbe9995 => 4,
        Format.Rgbh => 6,
        Format.Rgf or Format.Rgbah => 8,
        Format.Rgbf => 12,
        Format.Rgbaf => 16,
        _ => 1,
    };

    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    private Color Read(byte[] d, int at, Format format) => ReadPixel(d, at, format);

    private static Color ReadPixel(byte[] d, int at, Format format)
    {
        switch (format)
        {
            case Format.L8: { float l = d[at] / 255f; return new Color(l, l, l); }
            case Format.La8: { float l = d[at] / 255f; return new Color(l, l, l, d[at + 1] / 255f); }
            case Format.R8: return new Color(d[at] / 255f, 0, 0);
            case Format.Rg8: return new Color(d[at] / 255f, d[at + 1] / 255f, 0);
            case Format.Rgb8: return new Color(d[at] / 255f, d[at + 1] / 255f, d[at + 2] / 255f);
            case Format.Rgba8: return new Color(d[at] / 255f, d[at + 1] / 255f, d[at + 2] / 255f, d[at + 3] / 255f);
            case Format.Rgba4444:
                return new Color((d[at] >> 4) / 15f, (d[at] & 15) / 15f, (d[at + 1] >> 4) / 15f, (d[at + 1] & 15) / 15f);
            case Format.Rgb565:
            {
                int v = d[at] | (d[at + 1] << 8);
                return new Color((v >> 11) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f);
            }
            case Format.Rf: return new Color(F(d, at), 0, 0);
            case Format.Rgf: return new Color(F(d, at), F(d, at + 4), 0);
            case Format.Rgbf: return new Color(F(d, at), F(d, at + 4), F(d, at + 8));
            case Format.Rgbaf: return new Color(F(d, at), F(d, at + 4), F(d, at + 8), F(d, at + 12));
            case Format.Rh: return new Color(H(d, at), 0, 0);
            case Format.Rgh: return new Color(H(d, at), H(d, at + 2), 0);
            case Format.Rgbh: return new Color(H(d, at), H(d, at + 2), H(d, at + 4));
            case Format.Rgbah: return new Color(H(d, at), H(d, at + 2), H(d, at + 4), H(d, at + 6));
            // Rgbe9995 reaches this default and reads as default(Color), and Write leaves its
            // bytes untouched, while Godot decodes and encodes this shared-exponent format.
            default: return default;
        }
    }

    private static float F(byte[] d, int at) => BitConverter.ToSingle(d, at);
    private static float H(byte[] d, int at) => (float)BitConverter.ToHalf(d, at);

    private static void Write(byte[] d, int at, Format format, Color c)
    {
        switch (format)
        {
            case Format.L8: d[at] = ToByte(c.Luminance); break;
            case Format.La8: d[at] = ToByte(c.Luminance); d[at + 1] = ToByte(c.A); break;
            case Format.R8: d[at] = ToByte(c.R); break;
            case Format.Rg8: d[at] = ToByte(c.R); d[at + 1] = ToByte(c.G); break;
            case Format.Rgb8: d[at] = ToByte(c.R); d[at + 1] = ToByte(c.G); d[at + 2] = ToByte(c.B); break;
            case Format.Rgba8: d[at] = ToByte(c.R); d[at + 1] = ToByte(c.G); d[at + 2] = ToByte(c.B); d[at + 3] = ToByte(c.A); break;
            case Format.Rgba4444:
                d[at] = (byte)((Q(c.R, 15) << 4) | Q(c.G, 15));
                d[at + 1] = (byte)((Q(c.B, 15) << 4) | Q(c.A, 15));
                break;
            case Format.Rgb565:
            {
                int v = (Q(c.R, 31) << 11) | (Q(c.G, 63) << 5) | Q(c.B, 31);
                d[at] = (byte)v;
                d[at + 1] = (byte)(v >> 8);
                break;
            }
            case Format.Rf: PutF(d, at, c.R); break;
            case Format.Rgf: PutF(d, at, c.R); PutF(d, at + 4, c.G); break;
            case Format.Rgbf: PutF(d, at, c.R); PutF(d, at + 4, c.G); PutF(d, at + 8, c.B); break;
            case Format.Rgbaf: PutF(d, at, c.R); PutF(d, at + 4, c.G); PutF(d, at + 8, c.B); PutF(d, at + 12, c.A); break;
            case Format.Rh: PutH(d, at, c.R); break;
            case Format.Rgh: PutH(d, at, c.R); PutH(d, at + 2, c.G); break;
            case Format.Rgbh: PutH(d, at, c.R); PutH(d, at + 2, c.G); PutH(d, at + 4, c.B); break;
            case Format.Rgbah: PutH(d, at, c.R); PutH(d, at + 2, c.G); PutH(d, at + 4, c.B); PutH(d, at + 6, c.A); break;
        }
    }

    private static int Q(float v, int max) => Math.Clamp((int)MathF.Round(v * max), 0, max);
    private static void PutF(byte[] d, int at, float v) => BitConverter.TryWriteBytes(d.AsSpan(at, 4), v);
    private static void PutH(byte[] d, int at, float v) => BitConverter.TryWriteBytes(d.AsSpan(at, 2), (Half)v);

    /// <summary>PNG files: 8-bit RGBA written; 8-bit grey, grey+alpha, RGB and RGBA read.</summary>
    private static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            var raw = new byte[height * (width * 4 + 1)];
            for (int y = 0, at = 0; y < height; y++)
            {
                raw[at++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[y * width + x];
                    raw[at++] = ToByte(c.R);
                    raw[at++] = ToByte(c.G);
                    raw[at++] = ToByte(c.B);
                    raw[at++] = ToByte(c.A);
                }
            }
            using var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Fastest, leaveOpen: true)) z.Write(raw);
            using var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", zipped.ToArray());
            Chunk(png, "IEND", System.Array.Empty<byte>());
            return png.ToArray();
        }

        public static (int Width, int Height, byte[] Rgba)? Decode(byte[] file)
        {
            if (file.Length < 8 || !file.AsSpan(0, 8).SequenceEqual(Signature)) return null;
            int width = 0, height = 0, depth = 0, type = 0, interlace = 0;
            using var idat = new MemoryStream();
            for (int at = 8; at + 12 <= file.Length;)
            {
                int length = (int)ReadBigEndian(file, at);
                var name = System.Text.Encoding.ASCII.GetString(file, at + 4, 4);
                if (at + 12 + length > file.Length) return null;
                var body = file.AsSpan(at + 8, length);
                if (name == "IHDR")
                {
                    width = (int)ReadBigEndian(file, at + 8);
                    height = (int)ReadBigEndian(file, at + 12);
                    depth = body[8];
                    type = body[9];
                    interlace = body[12];
                }
                else if (name == "IDAT") idat.Write(body);
                else if (name == "IEND") break;
                at += 12 + length;
            }
            int channels = type switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0) return null;
            int stride = width * channels;
            var raw = new byte[height * (stride + 1)];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.ReadExactly(raw);
            var rows = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[y * (stride + 1) + 1 + i];
                    int a = i >= channels ? rows[y * stride + i - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int c = i >= channels && y > 0 ? rows[(y - 1) * stride + i - channels] : 0;
                    rows[y * stride + i] = (byte)(filter switch
                    {
                        1 => x + a,
                        2 => x + b,
                        3 => x + ((a + b) >> 1),
                        4 => x + Paeth(a, b, c),
                        _ => x,
                    });
                }
            }
            var rgba = new byte[width * height * 4];
            for (int p = 0; p < width * height; p++)
            {
                int s = p * channels, t = p * 4;
                switch (channels)
                {
                    case 1: rgba[t] = rgba[t + 1] = rgba[t + 2] = rows[s]; rgba[t + 3] = 255; break;
                    case 2: rgba[t] = rgba[t + 1] = rgba[t + 2] = rows[s]; rgba[t + 3] = rows[s + 1]; break;
                    case 3: rgba[t] = rows[s]; rgba[t + 1] = rows[s + 1]; rgba[t + 2] = rows[s + 2]; rgba[t + 3] = 255; break;
                    default: System.Array.Copy(rows, s, rgba, t, 4); break;
                }
            }
            return (width, height, rgba);
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream png, string name, byte[] body)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(name, 0, 4, head, 4);
            png.Write(head);
            png.Write(body);
            var crc = new byte[4];
            BigEndian(crc, 0, Crc(head.AsSpan(4, 4), body));
            png.Write(crc);
        }

        private static uint Crc(ReadOnlySpan<byte> name, ReadOnlySpan<byte> body)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var part in new[] { name.ToArray(), body.ToArray() })
                foreach (var b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            return crc ^ 0xFFFFFFFF;
        }

        private static void BigEndian(byte[] d, int at, uint v)
        {
            d[at] = (byte)(v >> 24);
            d[at + 1] = (byte)(v >> 16);
            d[at + 2] = (byte)(v >> 8);
            d[at + 3] = (byte)v;
        }

        private static uint ReadBigEndian(byte[] d, int at) => (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]);
    }
}
