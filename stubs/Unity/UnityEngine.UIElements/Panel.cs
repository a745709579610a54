// Stand-in for a UI Toolkit panel: the visual tree one set of PanelSettings draws, Screen-sized.
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    internal sealed class Panel : IPanel
    {
        internal static readonly System.Collections.Generic.List<Panel> All = new();

        public Panel()
        {
            visualTree = new VisualElement { name = "panel-root", ownPanel = this };
            All.Add(this);
        }

        public VisualElement visualTree { get; }

        /// <summary>Lays the whole tree out again (cheap enough to do on every question).</summary>
        public void Arrange() => visualTree.Arrange(0f, 0f, Screen.width, Screen.height, Screen.width, Screen.height);

        /// <summary>The frame's layout pass: lays the tree out and tells the elements whose box changed.</summary>
        internal static void LayoutAll()
        {
            foreach (var panel in All.ToArray())
            {
                panel.Arrange();
                panel.visualTree.ReportGeometry();
            }
        }
    }
}
