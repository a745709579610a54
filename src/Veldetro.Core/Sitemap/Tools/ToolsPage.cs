/*
 * Sets up the tools section at "tools". Its only sub page is the metronome, created once with this
 * page as its parent.
 */
using System.Collections.Generic;

namespace Veldetro.Core.Sitemap.Tools;

/// <summary>The musician's tools.</summary>
public class ToolsPage : TuneSitePage
{
    public ToolsPage()
    {
        SubPages = new TuneSubPage[] { new MetronomeToolsPage(this) };
    }

    public override string Path => "tools";
    public override string Title => "Tools";
    public override TuneSiteCategory Category => TuneSiteCategory.Tools;
    public override IReadOnlyList<TuneSubPage> SubPages { get; }
}
