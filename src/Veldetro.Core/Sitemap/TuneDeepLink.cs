/*
 * Splits an app link's path into its parts, query and fragment, and ties it to the sitemap page
 * named by its first part. FromPath cuts the fragment at the first '#' before it looks for the
 * query at the first '?', so a '?' inside the fragment stays in the fragment. Two links are equal
 * when their rebuilt URLs match.
 */
using System;
using IZ.Core.Contexts;

namespace Veldetro.Core.Sitemap;

/// <summary>A place in the app, as the path of a chordzy:// link: "tools/metronome?bpm=90#top".</summary>
public class TuneDeepLink : IEquatable<TuneDeepLink>
{
    public const string Scheme = "chordzy://";

    public TuneDeepLink(TuneSitePage? page, string path, string? queryString = null, string? hash = null)
    {
        Page = page;
        // Leading and trailing slashes are trimmed, so "/tools/metronome/" gives "tools/metronome"
        // and the parts "tools" and "metronome". An empty path gives no parts rather than one
        // empty part.
        Path = path.Trim('/');
        Parts = Path.Length == 0 ? Array.Empty<string>() : Path.Split('/');
        QueryString = string.IsNullOrEmpty(queryString) ? null : queryString;
        Hash = string.IsNullOrEmpty(hash) ? null : hash;
    }

    /// <summary>Reads a link's path (what follows chordzy://) against the app's sitemap.</summary>
    public static TuneDeepLink FromPath(IZContext context, string? path)
    {
        path ??= "";
        string? hash = null, query = null;
        int at = path.IndexOf('#');
        if (at >= 0) (path, hash) = (path[..at], path[(at + 1)..]);
        at = path.IndexOf('?');
        if (at >= 0) (path, query) = (path[..at], path[(at + 1)..]);
        string first = path.Trim('/').Split('/')[0];
        return new TuneDeepLink(context.GetRequiredService<TuneSitemap>().FindPage(first), path, query, hash);
    }

    public string Path { get; }
    public string[] Parts { get; }
    public TuneSitePage? Page { get; }
    public TuneSiteCategory Category => Page?.Category ?? TuneSiteCategory.Unknown;
    public string? QueryString { get; }
    public string? Hash { get; }

    /// <summary>
    /// Past the last part it returns null.
    /// </summary>
    public string? GetPart(int index) => index < Parts.Length ? Parts[index] : null;

    public string ToDeepLinkUrl() => Scheme + Path + (QueryString == null ? "" : "?" + QueryString) + (Hash == null ? "" : "#" + Hash);

    public bool Equals(TuneDeepLink? other) => other != null && ToDeepLinkUrl() == other.ToDeepLinkUrl();
    public override bool Equals(object? obj) => Equals(obj as TuneDeepLink);
    public override int GetHashCode() => ToDeepLinkUrl().GetHashCode();
    public override string ToString() => ToDeepLinkUrl();
}
