// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Any texture. Nothing is uploaded anywhere: textures hold their settings and images.</summary>
public partial class Texture : Resource
{
}

/// <summary>A 2D texture; its image is blank unless a subclass holds or makes one.</summary>
public partial class Texture2D : Texture
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;

    /// <summary>A copy of the texture's pixels, or null when it has none.</summary>
    public virtual Image GetImage() => GetWidth() > 0 && GetHeight() > 0 ? Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8) : null;
}

/// <summary>A texture made from an image; it keeps a copy of the image.</summary>
public partial class ImageTexture : Texture2D
{
    private Image? _image;

    public ImageTexture() { }

    public static ImageTexture CreateFromImage(Image image)
    {
        var texture = new ImageTexture();
        texture.SetImage(image);
        return texture;
    }

    private void SetImage(Image image)
    {
        _image = new Image();
        _image.CopyFrom(image);
    }

    /// <summary>Replaces the pixels with those of an image of the same size and format.</summary>
    public void Update(Image image)
    {
        if (_image != null && (image.GetSize() != _image.GetSize() || image.GetFormat() != _image.GetFormat() || image.HasMipmaps() != _image.HasMipmaps()))
        {
            GD.PushError("ImageTexture.Update needs an image of the same size, format and mipmaps: use SetImage to change them.");
            return;
        }
        SetImage(image);
    }

    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;

    public override Image GetImage()
    {
        if (_image == null) return null;
        var copy = new Image();
        copy.CopyFrom(_image);
        return copy;
    }
}

/// <summary>Textures with several layers of one size and format.</summary>
public partial class TextureLayered : Texture
{
}

public partial class ImageTextureLayered : TextureLayered
{
    private readonly List<Image> _layers = new();

    /// <summary>Keeps copies of the images as the layers; they must share size and format.</summary>
    public Error CreateFromImages(Collections.Array<Image> images)
    {
        if (images.Count == 0) { GD.PushError("CreateFromImages needs at least one image."); return Error.InvalidParameter; }
        foreach (var image in images)
            if (image.GetSize() != images[0].GetSize() || image.GetFormat() != images[0].GetFormat())
            {
                GD.PushError("All layers of a layered texture must share one size and format.");
                return Error.InvalidParameter;
            }
        _layers.Clear();
        foreach (var image in images)
        {
            var copy = new Image();
            copy.CopyFrom(image);
            _layers.Add(copy);
        }
        return Error.Ok;
    }
}

public partial class Texture2DArray : ImageTextureLayered
{
    public Texture2DArray() { }
}

/// <summary>A 3D texture.</summary>
public partial class Texture3D : Texture
{
}

public partial class ImageTexture3D : Texture3D
{
    private readonly List<Image> _slices = new();

    public ImageTexture3D() { }

    /// <summary>Keeps the depth slices (copies), which must match the size and format given.</summary>
    public Error Create(Image.Format format, int width, int height, int depth, bool useMipmaps, Collections.Array<Image> data)
    {
        if (data.Count < depth) { GD.PushError($"ImageTexture3D.Create needs {depth} images, got {data.Count}."); return Error.InvalidParameter; }
        _slices.Clear();
        for (int i = 0; i < depth; i++)
        {
            var image = data[i];
            if (image.GetWidth() != width || image.GetHeight() != height || image.GetFormat() != format)
            {
                GD.PushError("ImageTexture3D.Create: every slice must be the given size and format.");
                _slices.Clear();
                return Error.InvalidParameter;
            }
            var copy = new Image();
            copy.CopyFrom(image);
            _slices.Add(copy);
        }
        return Error.Ok;
    }
}

/// <summary>Colours at offsets from 0 to 1; a new gradient runs from black at 0 to white at 1.</summary>
public partial class Gradient : Resource
{
    private readonly List<(float Offset, Color Color)> _points = new() { (0f, new Color(0, 0, 0)), (1f, new Color(1, 1, 1)) };

    public Gradient() { }

    public float[] Offsets
    {
        get => _points.Select(p => p.Offset).ToArray();
        set
        {
            Resize(value.Length);
            for (int i = 0; i < value.Length; i++) _points[i] = (value[i], _points[i].Color);
        }
    }

    public Color[] Colors
    {
        get => _points.Select(p => p.Color).ToArray();
        set
        {
            Resize(value.Length);
            for (int i = 0; i < value.Length; i++) _points[i] = (_points[i].Offset, value[i]);
        }
    }

    private void Resize(int count)
    {
        while (_points.Count > count) _points.RemoveAt(_points.Count - 1);
        while (_points.Count < count) _points.Add((1f, new Color(1, 1, 1)));
    }

    public void AddPoint(float offset, Color color) => _points.Add((offset, color));
    public void SetColor(int point, Color color) => _points[point] = (_points[point].Offset, color);

    /// <summary>The colour at <paramref name="offset"/>, between the points around it.</summary>
    internal Color Sample(float offset)
    {
        if (_points.Count == 0) return new Color(0, 0, 0, 0);
        var sorted = _points.OrderBy(p => p.Offset).ToList();
        if (offset <= sorted[0].Offset) return sorted[0].Color;
        for (int i = 1; i < sorted.Count; i++)
        {
            if (offset > sorted[i].Offset) continue;
            float span = sorted[i].Offset - sorted[i - 1].Offset;
            return span <= 0 ? sorted[i].Color : sorted[i - 1].Color.Lerp(sorted[i].Color, (offset - sorted[i - 1].Offset) / span);
        }
        return sorted[^1].Color;
    }
}

/// <summary>A gradient laid along a 1-pixel-high strip.</summary>
public partial class GradientTexture1D : Texture2D
{
    public GradientTexture1D() { }

    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 256;

    public override int GetWidth() => Width;
    public override int GetHeight() => 1;

    public override Image GetImage()
    {
        var image = Image.CreateEmpty(Width, 1, false, Image.Format.Rgba8);
        if (Gradient != null)
            for (int x = 0; x < Width; x++) image.SetPixel(x, 0, Gradient.Sample(Width == 1 ? 0 : x / (float)(Width - 1)));
        return image;
    }
}

/// <summary>A gradient filled from FillFrom to FillTo (in 0..1 of the texture), linearly or radially.</summary>
public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear = 0, Radial = 1, Square = 2 }

    public GradientTexture2D() { }

    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;

    public override Image GetImage()
    {
        var image = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
        if (Gradient == null) return image;
        var axis = FillTo - FillFrom;
        float length = axis.Length();
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            var p = new Vector2((x + 0.5f) / Width, (y + 0.5f) / Height) - FillFrom;
            float t = length <= 0 ? 0 : Fill switch
            {
                FillEnum.Radial => p.Length() / length,
                FillEnum.Square => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)) / Math.Max(Math.Abs(axis.X), Math.Abs(axis.Y)),
                _ => p.Dot(axis) / (length * length),
            };
            image.SetPixel(x, y, Gradient.Sample(Math.Clamp(t, 0f, 1f)));
        }
        return image;
    }
}

/// <summary>Noise sampled into a texture of the given size.</summary>
public partial class NoiseTexture2D : Texture2D
{
    public NoiseTexture2D() { }

    public Noise Noise { get; set; }
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool Seamless { get; set; }
    public bool GenerateMipmaps { get; set; } = true;

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;

    public override Image GetImage()
    {
        var image = Image.CreateEmpty(Width, Height, false, Image.Format.L8);
        if (Noise == null) return image;
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            float v = Math.Clamp(Noise.GetNoise2D(x, y) * 0.5f + 0.5f, 0f, 1f);
            image.SetPixel(x, y, new Color(v, v, v));
        }
        return image;
    }
}

public partial class NoiseTexture3D : Texture3D
{
    public NoiseTexture3D() { }

    public Noise Noise { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public int Depth { get; set; } = 64;
    public bool Seamless { get; set; }
    public bool Invert { get; set; }
}

/// <summary>What a viewport shows; with nothing drawn its image is blank, the size of the viewport.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport? _viewport;

    public ViewportTexture() { }
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override int GetWidth() => _viewport?.Size.X ?? 0;
    public override int GetHeight() => _viewport?.Size.Y ?? 0;

    public override Image GetImage()
    {
        if (_viewport == null || GetWidth() <= 0 || GetHeight() <= 0) return null;
        var image = Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
        if (!_viewport.TransparentBg) image.Fill(new Color(0, 0, 0));
        return image;
    }
}

/// <summary>A curve of points (x from 0 to 1), kept in order of x.</summary>
public partial class Curve : Resource
{
    public enum TangentMode { Free = 0, Linear = 1 }

    private readonly List<Vector2> _points = new();

    public Curve() { }

    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int at = _points.FindIndex(p => p.X > position.X);
        if (at < 0) at = _points.Count;
        _points.Insert(at, position);
        return at;
    }

}
