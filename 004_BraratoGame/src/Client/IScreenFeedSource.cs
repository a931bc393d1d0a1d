namespace Brarato.Game.Client;

/// <summary>Fills the screen feed used to build the audio context.</summary>
public interface IScreenFeedSource
{
    /// <summary>
    /// Implementations write into the given feed instead of returning one.
    /// </summary>
    void FillScreenFeed(ScreenFeed f);
}
