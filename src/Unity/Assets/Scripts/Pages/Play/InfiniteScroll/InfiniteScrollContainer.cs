using Pages.Play.Engraving;

namespace Pages.Play.InfiniteScroll
{
    /// <summary>The strip's music renderer as the scene holds it: what other views find to make document stages from.</summary>
    public class InfiniteScrollContainer : MusicRenderer
    {
    }
}
