/*
 * The metronome tool, a sub page at "metronome" under its parent page.
 */
namespace Veldetro.Core.Sitemap.Tools;

public class MetronomeToolsPage : TuneSubPage
{
    public MetronomeToolsPage(TuneSitePage page) : base(page)
    {
    }

    public override string Path => "metronome";
    public override string Title => "Metronome";
}
