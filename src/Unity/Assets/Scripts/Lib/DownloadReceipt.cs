using Veldetro.Core.WebPages;

namespace Lib
{
    /// <summary>A PDF offer opened on a page: its flow (for the usage events) and which attempt at it this is.</summary>
    public record DownloadReceipt(string PageId, PdfOffer Offer, string FlowId, int Attempt);
}
