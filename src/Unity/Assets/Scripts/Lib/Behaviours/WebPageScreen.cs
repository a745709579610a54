using Cysharp.Threading.Tasks;
using Pages.WebPages;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;
using Veldetro.Core.WebPages;

namespace Lib.Behaviours
{
    /// <summary>The screen of a page the website has too: the website's page text (its sections) shows in the
    /// "content" element, scrolled to the section a link's hash names.</summary>
    public abstract class WebPageScreen : TuneScreen, IWebPageDelegate
    {
        /// <summary>The sub page the screen shows, when it shows one.</summary>
        public virtual TuneSubPage CurrentSubPage => null;

        /// <summary>The page text shown, or null when the website has none for the page.</summary>
        public WebPageController CurrentWebPageController { get; private set; }

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            await base.HandleDeepLink(link, isWebNav);
            var page = await Context.BeginRequest<WebPagesQuery>().GetPage(link.GetPart(0) ?? "").Execute();
            if (page == null || Q<VisualElement>("content") is not { } content)
            {
                CurrentWebPageController = null;
                return;
            }
            if (CurrentWebPageController?.ItemData?.Id != page.Id)
            {
                CurrentWebPageController?.Dispose();
                CurrentWebPageController = new WebPageController(Context, content, this) { ItemData = page };
            }
            if (link.Hash != null) ScrollWhenShown(CurrentWebPageController, link.Hash).Forget();
        }

        /// <summary>Scrolls to a section once the screen shows and lays it out: a link opens its screen after handling it.</summary>
        private async UniTask ScrollWhenShown(WebPageController controller, string hash)
        {
            await UniTask.WaitUntil(() => IsVisible);
            await UniTask.Yield();
            controller.ScrollToSection(hash);
        }

        public void OnClickedPlayable(string playId) => PlayPlayableId(playId).Forget();

        public void OnClickedListenable(string playId) => Tune.AppFlow.Play.PlayReviewPlayable(this, playId).Forget();
    }
}
