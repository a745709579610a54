using Cysharp.Threading.Tasks;
using Veldetro.Core.Sitemap;

namespace Lib.Behaviours
{
    /// <summary>The screen of a page with sub pages: a link shows one of them.</summary>
    public abstract class TuneScreen<TSub> : TuneScreen where TSub : TuneSubPage
    {
        public abstract TuneSitePage<TSub> SitePage { get; }

        public override TuneSitePage Page => SitePage;

        /// <summary>The sub page the last link showed.</summary>
        public TSub SubPage { get; private set; }

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            Inflate();
            SubPage = (TSub)await GetSubPage(link);
            SetCurrentSubPageVisible(link);
            await base.HandleDeepLink(link, isWebNav);
        }

        /// <summary>The sub page a link shows (none: the page itself).</summary>
        protected virtual UniTask<TuneSubPage> GetSubPage(TuneDeepLink link) => UniTask.FromResult<TuneSubPage>(SitePage.SubPageFor(link));

        /// <summary>Shows the controller of <see cref="SubPage"/> and hides the others.</summary>
        protected abstract void SetCurrentSubPageVisible(TuneDeepLink deepLink);
    }
}
