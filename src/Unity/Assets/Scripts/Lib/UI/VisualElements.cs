using UnityEngine.UIElements;

namespace Lib.UI
{
    public static class VisualElements
    {
        /// <summary>Shows the element (display: flex) or takes it out of the layout (display: none).</summary>
        public static void SetDisplayVisible(this VisualElement element, bool visible) =>
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
