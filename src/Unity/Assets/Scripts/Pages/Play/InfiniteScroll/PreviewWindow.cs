namespace Pages.Play.InfiniteScroll
{
    /// <summary>One page of a score preview: the ticks it shows.</summary>
    public record PreviewWindow(long BeatStart, long BeatEnd);

    /// <summary>A band of the screen, in pixels from its top.</summary>
    public record ScreenBand(float Top, float Bottom);
}
