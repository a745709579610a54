using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lib.UI;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;

namespace Lib.Behaviours
{
    /// <summary>The screen of one page of the sitemap: it opens the page's deep links and holds a controller per sub page.</summary>
    public abstract class TuneScreen : TuneView
    {
        private readonly List<TuneUiController> _subPages = new();

        public abstract TuneSitePage Page { get; }

        /// <summary>Shown: switched on and in the layout; setting it takes the screen in or out of the layout.</summary>
        public bool IsVisible
        {
            get => isActiveAndEnabled && Root.resolvedStyle.display == DisplayStyle.Flex;
            set => Root.SetDisplayVisible(value);
        }

        protected T AddSubPage<T>(T controller) where T : TuneUiController
        {
            _subPages.Add(controller);
            return controller;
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

        protected virtual void Update()
        {
        }
    }
}
