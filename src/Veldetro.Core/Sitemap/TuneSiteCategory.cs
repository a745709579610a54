namespace Veldetro.Core.Sitemap;

/// <summary>The part of the app a page belongs to; each has its screen.</summary>
public enum TuneSiteCategory
{
    Unknown,
    Tools,
    Help,
    Synthesizers,
    Account,
    Auth,
    Install,
    SheetMusic,
    Home,
    Exercises,
    Lessons,
}
