// Stand-in for UI Toolkit's ListView: one element per item of itemsSource, made by makeItem and bound by bindItem when
// rebuilt.
using System;
using System.Collections;

namespace UnityEngine.UIElements
{
    public class ListView : VisualElement
    {
        public IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }

        public void Rebuild()
        {
            Clear();
            if (itemsSource == null || makeItem == null) return;
            for (var i = 0; i < itemsSource.Count; i++)
            {
                var item = makeItem();
                Add(item);
                bindItem?.Invoke(item, i);
            }
        }
    }
}
