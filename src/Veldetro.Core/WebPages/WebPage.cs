using System.Collections.Generic;
using System.Linq;
using IZ.Core.Data;

namespace Veldetro.Core.WebPages;

/// <summary>A page of the website that the app shows too (help, tools): its sections, in order.</summary>
public class WebPage : ModelId
{
    public string Title { get; set; } = "";
    public string? HeroWatchId { get; set; }
    public List<WebPageSection> Sections { get; set; } = new();

    /// <summary>The disclosure a page with product links carries; null without any.</summary>
    public string? GetAffiliateDisclosure(bool inApp) =>
        Sections.Any(s => s.GetProductCard(inApp) != null) ? "We may earn a commission from product links on this page." : null;
}
