using System.Linq;

namespace Veldetro.Core.Sitemap;

/// <summary>A page whose sub pages are all <typeparamref name="TSub"/>.</summary>
public abstract class TuneSitePage<TSub> : TuneSitePage where TSub : TuneSubPage
{
    /// <summary>The sub page a link names; <see cref="DefaultSubPage"/> when it names none.</summary>
    public TSub? SubPageFor(TuneDeepLink link) =>
        link.GetPart(1) == null ? DefaultSubPage : SubPages.OfType<TSub>().FirstOrDefault(s => s.Path == link.GetPart(1));

    /// <summary>The sub page of a link that names none: the first.</summary>
    protected virtual TSub? DefaultSubPage => SubPages.OfType<TSub>().FirstOrDefault();
}
