/*
 * Runs a score search from a text field when the search button is clicked and reports results
 * through the callback given at construction. Each search first calls the callback with null.
 * Unless the text is blank, it then logs the query to analytics, requests matching scores and
 * calls the callback again with the list. Results holds an empty list while a search runs, null
 * after a blank search, and the found list once it completes.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using IZ.Core.Api;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Args;
using Veldetro.Core.Songs.Scores;
using UnityEngine.UIElements;

namespace Pages.Account.UserSettings.Search
{
    public class SearchMusicFormController : TuneUiController
    {
        public List<Score> Results { get; private set; }
        private readonly Button _searchBtn;
        private readonly TextField _searchField;
        private readonly Action<List<Score>> _searching;
        private int _search;        // the latest search; an older one's results are dropped
        
        public SearchMusicFormController(IZContext context, VisualElement root,Action<List<Score>> onSearching) : base(context, root)
        {
            _searchBtn = Q<Button>("searchBtn");
            _searchBtn.RegisterCallback<ClickEvent>(_ =>
            {
                BeginSearch().Forget();
            });
            _searchField = Q<TextField>("searchField");
            _searching = onSearching;
        }

        private async UniTask BeginSearch()
        {
            // Example: if search 1 is still waiting when search 2 starts, _search becomes 2, and
            // search 1 returns at the version check without setting Results.
            var search = ++_search;
            Results = new List<Score>();
            _searching.Invoke(null);
            
            if (string.IsNullOrWhiteSpace(_searchField.text))
            {
                Results = null;
                return;
            }

            Context.Analytics?.Search(_searchField.text);
            
            List<Score> songs;
            try
            {
                songs = await ZContexts
                    .BeginRequest<SongsQuery>(Context)
                        .SearchScores(new SearchSongsArgs
                        {
                            Context = Context,
                            Query = _searchField.text
                        })
                    .Execute();
            }
            catch (Exception ex)
            {
                ZContexts.Warning(Log, ex, "[SEARCH] failed");
                // A failed request counts as no matches, so the callback still gets an empty list.
                songs = new List<Score>();
            }
            if (search != _search) return;

            Results = songs;
            _searching.Invoke(Results);
        }
        

        public override void RenderData()
        {
        }
    }
}
