using System;
using System.Collections.Generic;
using IZ.Core.Contexts;
using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>Shows items in a list view, a row controller each; a clicked row is handed to the callback.</summary>
    public abstract class ListController<T, C> : TuneUiController where C : ListItemController<T>
    {
        private readonly ListView _list;
        private readonly Action<T> _callback;
        /// <summary>
        /// Controllers of bound rows. Each is disposed when its row is rebound or the items are
        /// replaced.
        /// </summary>
        private readonly List<C> _rows = new();

        protected ListController(IZContext context, ListView list, Action<T> callback) : base(context, list)
        {
            _list = list;
            _callback = callback;
        }

        /// <summary>Makes the controller of a row, over its element.</summary>
        protected abstract C CreateController(VisualElement container);

        public void SetItems(List<T> items)
        {
            // Old controllers are disposed before the new source is bound.
            foreach (var row in _rows) row.Dispose();
            _rows.Clear();
            _list.itemsSource = items;
            _list.makeItem = () =>
            {
                var row = new VisualElement();
                row.Add(new Label { name = "name" });
                // userData holds the row's current controller, set in bindItem. The click reads it
                // at click time, so it follows recycling.
                row.RegisterCallback<ClickEvent>(_ => _callback(((C)row.userData).Item));
                return row;
            };
            _list.bindItem = (element, index) =>
            {
                if (element.userData is C old && _rows.Remove(old)) old.Dispose();     // a recycled row's controller
                var row = CreateController(element);
                row.ItemData = items[index];
                element.userData = row;
                _rows.Add(row);
            };
            // Rebuilds the rows so they are made and bound with the new callbacks.
            _list.Rebuild();
        }
    }
}
