/*
 * Wraps a page as a seed stub keyed by the page's own id.
 */
using IZ.Core.Data.Seeds;

namespace Veldetro.Core.WebPages;

public class WebPageStub : DataStubId<WebPage>
{
    public WebPageStub(WebPage page) : base(page.Id, page) { }
}
