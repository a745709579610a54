using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldetro.Core.Sitemap;

/// <summary>A page of the app, reached by the first part of a deep link's path.</summary>
public abstract class TuneSitePage
{
    /// <summary>The first part of the page's links, e.g. "tools".</summary>
    public abstract string Path { get; }

    public abstract string Title { get; }

    public abstract TuneSiteCategory Category { get; }

    /// <summary>The page's sub pages, reached by the second part of a link.</summary>
    public virtual IReadOnlyList<TuneSubPage> SubPages => Array.Empty<TuneSubPage>();

    public T GetSubPage<T>() where T : TuneSubPage =>
        SubPages.OfType<T>().FirstOrDefault() ?? throw new KeyNotFoundException($"{GetType().Name} has no {typeof(T).Name}");

    /// <summary>A link to the page, or to <paramref name="part"/> within it.</summary>
    public TuneDeepLink GetTuneDeepLink(string? part = null) => new(this, part == null ? Path : Path + "/" + part);

    public override string ToString() => Path;
}
