namespace Veldetro.Core.Sitemap;

/// <summary>A part of a page, reached by the second part of a deep link's path.</summary>
public abstract class TuneSubPage
{
    protected TuneSubPage(TuneSitePage page)
    {
        Page = page;
    }

    public TuneSitePage Page { get; }

    public abstract string Path { get; }

    public abstract string Title { get; }

    public TuneDeepLink GetTuneDeepLink() => Page.GetTuneDeepLink(Path);
}
