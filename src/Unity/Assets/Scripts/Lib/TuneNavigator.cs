using IZ.Core.Contexts;
using IZ.Core.Navigation;
using Pages;
using Veldetro.Core.Engagement;
using Veldetro.Core.Sitemap;

namespace Lib
{
    /// <summary>The app's navigator: links open through the app flow, and the page shown is kept to restore on the next start.</summary>
    public class TuneNavigator : ZNavigator
    {
        private readonly TuneUnity _tune;

        public TuneNavigator(TuneUnity tune, TuneSitemap sitemap) : base(tune, sitemap)
        {
            _tune = tune;
            Opener = (link, isWebNav) => AppFlow.OpenLink(link, isWebNav).AsTask();
        }

        public AppFlow AppFlow => _tune.AppFlow;

        public void OpenRecommendation(Recommendation recommendation) => OpenDeepLink(TuneDeepLink.FromPath(_tune, recommendation.Path));

        /// <summary>The page the app shows now.</summary>
        public TuneDeepLink CurrentPage { get; private set; }

        public void SetCurrentPage(TuneDeepLink link, SetPageOptions options = null)
        {
            CurrentPage = link;
            if (options?.Save ?? true)
                _tune.Me.Prefs.SaveRestoreLink(link.Path);
            ZContexts.Information(_tune.Log, "[NAV] page {link}", link);
        }
    }
}
