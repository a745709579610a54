namespace Veldetro.Core.Sitemap.SheetMusic;

/// <summary>Sheet music: search, and one score ("sheet-music/ARTIST/SLUG").</summary>
public class SheetMusicPage : TuneSitePage
{
    public override string Path => "sheet-music";
    public override string Title => "Sheet music";
    public override TuneSiteCategory Category => TuneSiteCategory.SheetMusic;
}
