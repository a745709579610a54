using System;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Veldetro.Core.Sitemap;

namespace IZ.Core.Navigation;

/// <summary>Moves the app between pages: a link opened here is handed to whoever shows pages (the app's flow).</summary>
public class ZNavigator
{
    private readonly IZContext _context;

    public ZNavigator(IZContext context, TuneSitemap sitemap)
    {
        _context = context;
        Sitemap = sitemap;
    }

    public TuneSitemap Sitemap { get; }

    /// <summary>Shows a link's page; set by the app when it starts.</summary>
    public Func<TuneDeepLink, bool, Task>? Opener { get; set; }

    /// <summary>Opens a URL outside the app (the browser); set by the app when it starts.</summary>
    public Action<string>? UrlOpener { get; set; }

    /// <summary>Opens a page of the app's website, by its path.</summary>
    public void OpenWebPage(string path)
    {
        string url = _context.App.Url.TrimEnd('/') + "/" + path.TrimStart('/');
        _context.Log.Information("[NAV] web page {url}", url);
        (UrlOpener ?? throw new InvalidOperationException("No web page can be opened before the app has started."))(url);
    }

    public void OpenPage<T>() where T : TuneSitePage => OpenDeepLink(Sitemap.GetPage<T>().GetTuneDeepLink());

    public void OpenPage<T, TSub>() where T : TuneSitePage where TSub : TuneSubPage =>
        OpenDeepLink(Sitemap.GetPage<T>().GetSubPage<TSub>().GetTuneDeepLink());

    /// <summary>Opens the sub page of <typeparamref name="T"/> at <paramref name="path"/> (a sub page of type <typeparamref name="TSub"/>).</summary>
    public void OpenPage<T, TSub>(string path) where T : TuneSitePage where TSub : TuneSubPage =>
        OpenDeepLink(Sitemap.GetPage<T>().GetTuneDeepLink(path));

    public void OpenDeepLink(TuneDeepLink link, bool isWebNav = false)
    {
        if (Opener == null) throw new InvalidOperationException("No page can be shown before the app has started.");
        Opener(link, isWebNav).ContinueWith(t => _context.Log.Warning(t.Exception, "[NAV] {link} did not open", link),
            TaskContinuationOptions.OnlyOnFaulted);
    }
}
