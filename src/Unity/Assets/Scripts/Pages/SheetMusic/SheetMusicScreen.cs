/*
 * Shows one of two views, chosen by the deep link. With a slug part it loads that score and shows
 * the score view; otherwise it shows the search view. Return in the query field runs a search that
 * fills the result list, and choosing a result opens that score's deep link, which comes back
 * through HandleDeepLink. The play and preview buttons act on the last score HandleDeepLink
 * loaded.
 */
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Lib.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.SheetMusic;
using Pages.Account.UserSettings.Lists;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Args;
using Veldetro.Core.Songs.Scores;

namespace Pages.SheetMusic
{
    /// <summary>Sheet music: a search (Return in the query field), and one score ("sheet-music/ARTIST/SLUG") to play or preview.</summary>
    public class SheetMusicScreen : WebPageScreen
    {
        private TextField _query;
        private ScoreListController _results;
        private Label _noResults;
        private Score _score;

        public override TuneSitePage Page => Tune.Sitemap.GetPage<SheetMusicPage>();

        protected override void InflateUI()
        {
            _query = Q<TextField>("query");
            _results = new ScoreListController(Context, Q<ListView>("results"),
                score => Navigator.OpenDeepLink(TuneDeepLink.FromPath(Context, $"sheet-music/{score.ArtistId}/{score.Slug}")));
            _noResults = Q<Label>("noResults");
            _query.RegisterCallback<KeyDownEvent>(e =>
            {
                // Search runs fire-and-forget, so a later Return can start another search while
                // one is still awaiting, and whichever finishes last fills the list.
                if (e.keyCode == KeyCode.Return) Search(_query.value).Forget();
            });
            AddButtonCallback(Q<Button>("playBtn"), () => Tune.AppFlow.Play.PlaySheetMusic(this, _score.ArtistId, _score.Slug).Forget());
            // The dismiss callback makes this screen visible again when the preview closes.
            AddButtonCallback(Q<Button>("previewBtn"), () => Tune.AppFlow.Play.PreviewScore(_score, _score.Slug, onDismiss: () => IsVisible = true).Forget());
        }

        public override async UniTask HandleDeepLink(TuneDeepLink link, bool isWebNav)
        {
            await base.HandleDeepLink(link, isWebNav);
            // Part 1 is the artist and part 2 the slug. A link with no slug leaves the score null,
            // which shows the search view and hides the score view.
            _score = link.GetPart(2) is { } slug ? await Tune.Me.Cache.LoadSheetMusic(link.GetPart(1), slug) : null;
            Q<VisualElement>("search").SetDisplayVisible(_score == null);
            Q<VisualElement>("score").SetDisplayVisible(_score != null);
            Q<Label>("scoreTitle").text = _score?.Title ?? "";
        }

        private async UniTask Search(string text)
        {
            var found = await Context.BeginRequest<SongsQuery>().SearchScores(new SearchSongsArgs { Context = Context, Query = text }).Execute();
            ZContexts.Information(Log, "[SHEET-MUSIC] {query}: {count} found", text, found.Count);
            _results.SetItems(found);
            // The message is cleared whenever a search finds anything, so an earlier "Nothing
            // found" does not linger.
            _noResults.text = found.Count == 0 ? "Nothing found for " + text : "";
        }
    }
}
