/*
 * Places the help page at "help" in the sitemap, under the Help category.
 */
namespace Veldetro.Core.Sitemap.Helps;

/// <summary>How to use the app.</summary>
public class HelpPage : TuneSitePage
{
    public override string Path => "help";
    public override string Title => "Help";
    public override TuneSiteCategory Category => TuneSiteCategory.Help;
}
