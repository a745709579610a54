using System.IO;
using System.Linq;

namespace Veldetro.Core.WebPages;

/// <summary>A PDF action's address, "/pdf/PAGE_ID/FILE_ID", and the API path that downloads it.</summary>
public static class PdfPurchaseRoute
{
    public static bool TryParse(string url, out string pageId, out string fileId)
    {
        var parts = (url ?? "").Trim('/').Split('/');
        (pageId, fileId) = parts.Length == 3 && parts[0] == "pdf" && parts[1].Length > 0 && parts[2].Length > 0 ? (parts[1], parts[2]) : ("", "");
        return pageId.Length > 0;
    }

    public static string? RequestPathFor(string url) => TryParse(url, out var pageId, out var fileId) ? $"/downloads/pdf/{pageId}/{fileId}" : null;

    /// <summary>The name without characters a file system would refuse.</summary>
    public static string SafeFileName(string name)
    {
        var safe = new string((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '-' : c).ToArray()).Trim('.', ' ');
        return safe.Length == 0 ? "download" : safe;
    }
}
