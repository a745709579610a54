using IZ.Core.Contexts;
using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>The controller of one row of a list: <see cref="Item"/> is the row's item.</summary>
    public abstract class ListItemController<T> : TuneUiItemController<T>
    {
        protected ListItemController(IZContext context, VisualElement root) : base(context, root)
        {
        }

        public T Item => ItemData;
    }
}
