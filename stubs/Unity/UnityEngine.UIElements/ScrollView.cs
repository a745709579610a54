// Stand-in for UI Toolkit's ScrollView: its content scrolls inside a viewport the size of the view.
namespace UnityEngine.UIElements
{
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new() { name = "unity-content-container" };

        public ScrollView(ScrollViewMode mode = ScrollViewMode.Vertical)
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(_content);
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }

        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        /// <summary>Its content is clipped to the view: nothing outside it is picked.</summary>
        internal override VisualElement Pick(Vector2 point) => world.Contains(point) ? base.Pick(point) : null;

        /// <summary>Scrolls so that <paramref name="child"/> is at the top of the view.</summary>
        public void ScrollTo(VisualElement child) =>
            scrollOffset = new Vector2(scrollOffset.x, System.Math.Max(0f, child.worldBound.y - _content.worldBound.y));

        internal override float Arrange(float x, float y, float width, float height, float? fixedWidth = null, float? fixedHeight = null)
        {
            var (w, h) = OwnSize(width, height, fixedWidth, fixedHeight);
            float content = _content.Arrange(x, y - scrollOffset.y, w, h ?? height);
            world = new Rect(x, y, w, h ?? content);
            contentViewport.world = world;
            return world.height;
        }
    }
}
