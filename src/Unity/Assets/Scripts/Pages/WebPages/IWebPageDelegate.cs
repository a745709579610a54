namespace Pages.WebPages
{
    /// <summary>The screen showing a page: it plays, or lets the musician listen to, a section's playable.</summary>
    public interface IWebPageDelegate
    {
        void OnClickedPlayable(string playId);

        void OnClickedListenable(string playId);
    }
}
