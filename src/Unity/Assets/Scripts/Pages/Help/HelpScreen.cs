/*
 * Help screen backed by the sitemap's HelpPage entry.
 */
using Lib.Behaviours;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Helps;

namespace Pages.Help;

public class HelpScreen : WebPageScreen {
    public override TuneSitePage Page => Tune.Sitemap.GetPage<HelpPage>();
}
