/*
 * Builds a card holding a title label and a subtitle label, and fills both from the item each time
 * the data is rendered; clicking anywhere on the card passes the item to the selection callback.
 */
using System;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Api;

namespace Components.CardGrid
{
    /// <summary>A card of an item: its title and subtitle; clicking it selects the item.</summary>
    public class CardItemController<T> : TuneUiItemController<T> where T : ICardItem
    {
        private readonly Label _title = new() { name = "cardTitle" };
        private readonly Label _subtitle = new() { name = "cardSubtitle" };

        public CardItemController(IZContext context, T data, Action<T> onSelected) : base(context, new VisualElement { name = "card" })
        {
            Root.AddToClassList("card");
            Root.Add(_title);
            Root.Add(_subtitle);
            // The lambda reads ItemData when the click happens, so the card reports whatever item
            // it holds at that moment.
            Root.RegisterCallback<ClickEvent>(_ => onSelected(ItemData));
            ItemData = data;
        }

        public override void RenderData()
        {
            base.RenderData();
            // A null item or a null title leaves the label empty.
            _title.text = ItemData?.CardTitle ?? "";
            _subtitle.text = ItemData?.CardSubtitle ?? "";
        }
    }
}
