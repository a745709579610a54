/*
 * Reads the shipped pages file and wraps each page as a seed stub; a missing file seeds nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IZ.Core.Data.Seeds;

namespace Veldetro.Core.WebPages;

/// <summary>The pages the app ships (webpages/pages.json): each section knows its page.</summary>
public class WebPageSeed : DataSeed<WebPage, WebPageStub>
{
    public static string PagesJsonResourcePath => Path.Combine("webpages", "pages.json");

    protected override Task<List<WebPageStub>> GetStubs()
    {
        var json = Context.App.Storage.Assets.GetResourceText(PagesJsonResourcePath) ?? "[]";
        var pages = Context.DeserializeObject<List<WebPage>>(json);
        // Each section's PageId is overwritten with its page's id, whatever the file gave.
        foreach (var page in pages)
        foreach (var section in page.Sections)
            section.PageId = page.Id;
        return Task.FromResult(pages.Select(p => new WebPageStub(p)).ToList());
    }
}
