namespace Brarato.Core.Display.Textures;

/// <summary>One photographed set: its id, where it is found, the true-metre patch it fills,
/// and its grade.</summary>
public sealed record PhotoSet(
    string Id, string Site, string Page, float Metres,
    float Contrast, float Chroma, float Relief = 1f);
