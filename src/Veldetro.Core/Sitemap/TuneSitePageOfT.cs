using System.Linq;

namespace Veldetro.Core.Sitemap;

/// <summary>A page whose sub pages are all <typeparamref name="TSub"/>.</summary>
public abstract class TuneSitePage<TSub> : TuneSitePage where TSub : TuneSubPage
{
    /// <summary>The sub page a link names; its first sub page when it names none.</summary>
    public TSub? SubPageFor(TuneDeepLink link) =>
        SubPages.OfType<TSub>().FirstOrDefault(s => s.Path == link.GetPart(1)) ?? (link.GetPart(1) == null ? SubPages.OfType<TSub>().FirstOrDefault() : null);
}
