/*
 * Holds one item for a controller: each assignment stores the item and immediately calls
 * RenderData, which also renders the visible child controllers.
 */
using IZ.Core.Contexts;
using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>A controller showing one item: setting <see cref="ItemData"/> renders it.</summary>
    public abstract class TuneUiItemController<T> : TuneUiController
    {
        private T _item;

        protected TuneUiItemController(IZContext context, VisualElement root) : base(context, root)
        {
        }

        public T ItemData
        {
            get => _item;
            set
            {
                _item = value;
                // Renders on every set, even when the same value or null is assigned.
                RenderData();
            }
        }
    }
}
