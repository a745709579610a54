using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Lib.UI;
using Pages.Play;
using Veldetro.Core.Grading.Training.Trainers;
using Veldetro.Core.Users;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;

namespace Lib.Behaviours
{
    /// <summary>The screen of one page of the sitemap: it opens the page's deep links and holds a controller per sub page.</summary>
    public abstract class TuneScreen : TuneView, IPlayBehaviourDelegate
    {
        private readonly List<TuneUiController> _subPages = new();

        public abstract TuneSitePage Page { get; }

        /// <summary>Shown: switched on and in the layout; setting it takes the screen in or out of the layout.</summary>
        public bool IsVisible
        {
            get => isActiveAndEnabled && Root.resolvedStyle.display == DisplayStyle.Flex;
            set => Root.SetDisplayVisible(value);
        }

        private readonly List<TuneUiController> _controllers = new();
        private TuneDeepLink _playedFrom;

        /// <summary>A sub page: rendered with the screen while it is shown.</summary>
        protected T AddSubPage<T>(T controller) where T : TuneUiController
        {
            _subPages.Add(controller);
            return controller;
        }

        /// <summary>A controller of the screen, disposed with it.</summary>
        protected T AddController<T>(T controller) where T : TuneUiController
        {
            _controllers.Add(controller);
            return controller;
        }

        /// <summary>Disposes a controller of the screen; returns null (for the field that held it).</summary>
        protected T RemoveController<T>(T controller) where T : TuneUiController
        {
            if (controller != null && _controllers.Remove(controller)) controller.Dispose();
            _subPages.Remove(controller);
            return null;
        }

        private void OnDestroy()
        {
            foreach (var controller in _controllers.Concat(_subPages).Distinct()) controller.Dispose();
        }

        /// <summary>Shows the link's place on this page.</summary>
        public virtual UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            Inflate();
            IsVisible = true;
            RenderData();
            Navigator.SetCurrentPage(link);
            return UniTask.CompletedTask;
        }

        /// <summary>Renders the visible sub pages again.</summary>
        protected override void RenderData()
        {
            foreach (var subPage in _subPages)
                if (subPage.IsVisible) subPage.RenderData();
        }

        /// <summary>Plays a playable from this screen; the screen comes back when play ends.</summary>
        public UniTask<bool> PlayPlayableId(string playableId) => Tune.AppFlow.Play.PlayPlayable(this, playableId);

        public virtual void OnBeginningToPlay(IPlayableTrainer trainer)
        {
            _playedFrom = Navigator.CurrentPage;
            IsVisible = false;
        }

        public virtual void CaptureAttemptCtaOutcome(UserScoreSession scoreSession) => Tune.Events.CtaRoundCompleted(Page.Path);

        /// <summary>Play ended: the screen comes back, unless play opened another page.</summary>
        public virtual void OnPlayFinished() => Tune.AppFlow.OnReturnedToScreenAfterPlaying(this, Navigator.CurrentPage == _playedFrom);

        protected virtual void Update()
        {
        }
    }
}
