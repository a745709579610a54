namespace Veldetro.Core.Sitemap.Home;

/// <summary>The start page: the link with no path.</summary>
public class HomePage : TuneSitePage
{
    public override string Path => "";
    public override string Title => "Home";
    public override TuneSiteCategory Category => TuneSiteCategory.Home;
}

/// <summary>The start page, where a new musician is onboarded: the home page as the app opens it.</summary>
public class StartPage : HomePage
{
}
