// Stand-in for the game's server: the website's pages, from the in-process store (seeded from the pages the app ships).
using System.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;

namespace Veldetro.Core.WebPages;

public class WebPagesQuery : ZQueryBase
{
    public WebPagesQuery(IZContext context) : base(context)
    {
    }

    /// <summary>The page of a path ("help"); null when the website has none.</summary>
    public IZResult<WebPage> GetPage(string pageId) => Result<WebPage>(nameof(GetPage), _ => Task.FromResult(Context.Data.Find<WebPage>(pageId)));
}
