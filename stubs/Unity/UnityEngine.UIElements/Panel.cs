// Stand-in for a UI Toolkit panel: the visual tree one set of PanelSettings draws, Screen-sized.
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }

        /// <summary>The topmost pickable element under the point, or null.</summary>
        VisualElement Pick(Vector2 point);

        FocusController focusController { get; }
    }

    /// <summary>The panel's focus: the element focused last.</summary>
    public sealed class FocusController
    {
        private readonly Panel _panel;

        internal FocusController(Panel panel)
        {
            _panel = panel;
        }

        public VisualElement focusedElement => _panel.focused;
    }

    internal sealed class Panel : IPanel
    {
        internal static readonly System.Collections.Generic.List<Panel> All = new();

        public Panel()
        {
            visualTree = new VisualElement { name = "panel-root", ownPanel = this, pickingMode = PickingMode.Ignore };
            All.Add(this);
        }

        public VisualElement visualTree { get; }

        internal VisualElement focused;

        public FocusController focusController => new(this);
        private VisualElement _hovered;

        public VisualElement Pick(Vector2 point)
        {
            Arrange();
            return visualTree.Pick(point);
        }

        /// <summary>Sends the move to the element under the pointer, after telling the one it left and the one it entered.</summary>
        internal void MovePointer(PointerMoveEvent move)
        {
            var picked = Pick(move.position);
            if (picked != _hovered)
            {
                _hovered?.Notify(new PointerLeaveEvent { target = _hovered, pointerType = move.pointerType, position = move.position });
                _hovered = picked;
                picked?.Notify(new PointerEnterEvent { target = picked, pointerType = move.pointerType, position = move.position });
            }
            if (picked == null) return;
            move.target = picked;
            picked.SendEvent(move);
        }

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
