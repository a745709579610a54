using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using Lib.UI;
using UnityEngine.UIElements;
using Veldetro.Core.Api;

namespace Components.CardGrid
{
    /// <summary>A grid of cards in a list view, each made by the screen (its controller factory).</summary>
    public class CardGridController<T> : TuneUiController where T : ICardItem
    {
        private readonly IDataControllerFactory<T, CardItemController<T>> _factory;
        private readonly List<CardItemController<T>> _cards = new();

        public CardGridController(TuneScreen screen, ListView list) : base(screen.Context, list)
        {
            _factory = (IDataControllerFactory<T, CardItemController<T>>)screen;
        }

        /// <summary>Whether the grid takes the height of its cards (rather than scrolling).</summary>
        public bool FitsContent { get; set; }

        public async UniTask Load(Func<UniTask<List<T>>> load)
        {
            var items = await load();
            foreach (var card in _cards) card.Dispose();
            _cards.Clear();
            Root.Clear();
            foreach (var item in items)
            {
                var card = _factory.CreateController(item);
                _cards.Add(card);
                Root.Add(card.Root);
            }
            Root.EnableInClassList("fits-content", FitsContent);
            Root.SetDisplayVisible(items.Count > 0);
        }
    }
}
