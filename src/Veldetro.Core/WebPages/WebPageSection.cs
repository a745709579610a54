using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Diagrams;

namespace Veldetro.Core.WebPages;

/// <summary>A section of a page: heading, markdown body, a diagram, a preview (a playable or a video), actions and a product.</summary>
public class WebPageSection
{
    public string Id { get; set; } = "";
    public string PageId { get; set; } = "";
    public string? Slug { get; set; }
    public string? Heading { get; set; }

    /// <summary>Its place on the page; the first (0) shows no heading.</summary>
    public int Order { get; set; }

    public string? Body { get; set; }
    public bool Faq { get; set; }
    public string? PlayId { get; set; }
    public string? WatchId { get; set; }
    public Diagram? Diagram { get; set; }
    public PreviewImage? PreviewImageFile { get; set; }
    public List<WebPageAction> Actions { get; set; } = new();
    public ProductCard? Product { get; set; }

    public static string YouTubeWatchUrl(string watchId) => "https://www.youtube.com/watch?v=" + watchId;

    public bool IsFaq() => Faq;

    /// <summary>A playable's launch card shows unless the page's hero video already plays it (on the website).</summary>
    public bool ShowsLaunchCard(bool hasHeroVideo, bool web) => PlayId != null && !(web && hasHeroVideo);

    /// <summary>The preview image's address when it is absolute, else null.</summary>
    public string? PreviewImageAbsoluteUrl() =>
        PreviewImageFile?.Url is { } url && (url.StartsWith("http://") || url.StartsWith("https://")) ? url : null;

    /// <summary>Where the playable can be listened to, or null.</summary>
    public string? GetListenPath() => PlayId == null ? null : "listen/" + PlayId;

    public string? GetPosterUrl() => WatchId == null ? null : $"https://img.youtube.com/vi/{WatchId}/hqdefault.jpg";

    public ProductCard? GetProductCard(bool inApp) => Product != null && (!inApp || Product.InApp) ? Product : null;

    public List<WebPageAction> GetOrderedActions() => Actions.OrderBy(a => a.Order).ToList();

    /// <summary>The actions while a PDF is offered: the offered PDF's first, then the others.</summary>
    public List<WebPageAction> GetDisplayedActions(PdfOffer offer) =>
        GetOrderedActions().OrderBy(a => a.Id == offer.ActionId ? 0 : 1).ToList();
}

/// <summary>An image file of a page.</summary>
public class PreviewImage
{
    public string Url { get; set; } = "";
}
