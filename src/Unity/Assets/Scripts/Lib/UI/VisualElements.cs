using UnityEngine;
using UnityEngine.UIElements;

namespace Lib.UI
{
    public static class VisualElements
    {
        /// <summary>Shows the element (display: flex) or takes it out of the layout (display: none).</summary>
        public static void SetDisplayVisible(this VisualElement element, bool visible) =>
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

        public static void SetDisplayHidden(this VisualElement element, bool hidden) => element.SetDisplayVisible(!hidden);

        /// <summary>True when the element is on a panel, enabled, displayed and visible up to its root, and inside the screen.</summary>
        public static bool IsOnScreenAndEnabled(this VisualElement element)
        {
            if (element.panel == null || !element.enabledInHierarchy)
                return false;
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || !e.visible)
                    return false;
            var box = element.worldBound;
            return box.width > 0f && box.height > 0f && box.Overlaps(new Rect(0, 0, Screen.width, Screen.height));
        }

        /// <summary>Presses the button as the submit key would; false when it is not on screen and enabled.</summary>
        public static bool Submit(this Button button)
        {
            if (button == null || !button.IsOnScreenAndEnabled())
                return false;
            using var press = NavigationSubmitEvent.GetPooled();
            press.target = button;
            button.SendEvent(press);
            return true;
        }
    }
}
