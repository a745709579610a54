// Stand-in for UI Toolkit's VisualElement: a tree of named elements with classes and an inline style, laid
// out simply: a panel is Screen.width × Screen.height; children stack top to bottom at their parent's
// width, or side by side in equal shares of it in a row (flex-direction: row); a text, button or field is
// one line high; an element with a set width or height keeps it; an absolutely positioned one is placed
// by left/top/right/bottom and takes no room.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        /// <summary>The height of one line of text, in pixels.</summary>
        public const float LineHeight = 24f;

        private readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly List<(System.Type Type, System.Action<EventBase> Callback, System.Delegate Original)> _callbacks = new();
        internal Rect lastReported;
        internal Panel ownPanel;
        internal Rect world;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; } = "";
        public object userData { get; set; }
        public string tooltip { get; set; } = "";
        public VisualElement parent { get; private set; }
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle { get; }

        /// <summary>Where <see cref="Add"/> puts children.</summary>
        public virtual VisualElement contentContainer => this;

        public Hierarchy hierarchy => new(this);

        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.ownPanel;
            }
        }

        /// <summary>The element's box in its parent's space.</summary>
        public Rect layout
        {
            get
            {
                if (!Arranged()) return default;
                var origin = parent?.world ?? default;
                return new Rect(world.x - origin.x, world.y - origin.y, world.width, world.height);
            }
        }

        /// <summary>The element's box on the panel.</summary>
        public Rect worldBound => Arranged() ? world : default;

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent?.enabledInHierarchy ?? true);

        public void SetEnabled(bool value) => enabledSelf = value;

        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        /// <summary>Drawn (style visibility); a hidden element keeps its place in the layout.</summary>
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool focusable { get; set; }

        /// <summary>Makes this the panel's focused element: the one before gets FocusOut, this one FocusIn.</summary>
        public void Focus()
        {
            if (panel is not Panel p || p.focused == this) return;
            var old = p.focused;
            p.focused = this;
            old?.Notify(new FocusOutEvent { target = old });
            Notify(new FocusInEvent { target = this });
        }

        /// <summary>Moves the element to the end of its parent's children: drawn, and picked, on top.</summary>
        public void BringToFront()
        {
            if (parent is { } p) p.hierarchy.Insert(p._children.Count, this);
        }

        /// <summary>Every element of type <typeparamref name="T"/> in this tree (this one included), by name and/or class.</summary>
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new(All<T>(name, className).ToList());

        private IEnumerable<T> All<T>(string name, string className) where T : VisualElement
        {
            if (this is T match && (name == null || this.name == name) && (className == null || ClassListContains(className))) yield return match;
            foreach (var child in _children.ToList())
            foreach (var found in child.All<T>(name, className))
                yield return found;
        }

        /// <summary>The topmost displayed, pickable element of this tree under <paramref name="point"/>.</summary>
        internal virtual VisualElement Pick(Vector2 point)
        {
            if (resolvedStyle.display == DisplayStyle.None) return null;
            for (var i = _children.Count - 1; i >= 0; i--)
                if (_children[i].Pick(point) is { } picked) return picked;
            return pickingMode == PickingMode.Position && visible && world.Contains(point) ? this : null;
        }

        /// <summary>Runs this element's own callbacks for the event, without passing it on.</summary>
        internal void Notify(EventBase e)
        {
            foreach (var (type, callback, _) in _callbacks.ToList())
                if (type.IsInstanceOfType(e)) callback(e);
        }

        public void Add(VisualElement child) => contentContainer.hierarchy.Add(child);

        public void Insert(int index, VisualElement child) => contentContainer.hierarchy.Insert(index, child);

        public void Clear()
        {
            foreach (var child in contentContainer._children.ToList()) contentContainer.hierarchy.Remove(child);
        }

        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);

        public IEnumerable<VisualElement> Children() => contentContainer._children.ToList();

        public int childCount => contentContainer._children.Count;

        public void RemoveFromHierarchy() => parent?.hierarchy.Remove(this);

        public void RemoveAt(int index) => contentContainer.hierarchy.Remove(contentContainer._children[index]);

        public void RegisterCallback<TEvent>(EventCallback<TEvent> callback) where TEvent : EventBase =>
            _callbacks.Add((typeof(TEvent), e => callback((TEvent)e), callback));

        public void UnregisterCallback<TEvent>(EventCallback<TEvent> callback) where TEvent : EventBase =>
            _callbacks.RemoveAll(c => c.Type == typeof(TEvent) && Equals(c.Original, callback));

        /// <summary>Runs the event's callbacks on this element, then on each ancestor, until one stops it.</summary>
        public void SendEvent(EventBase e)
        {
            if (e is PointerMoveEvent move && e.target == null && panel is Panel p && p.visualTree == this)
            {
                p.MovePointer(move);
                return;
            }
            e.target ??= this;
            for (var at = this; at != null && !e.stopped; at = at.parent)
                foreach (var (type, callback, _) in at._callbacks.ToList())
                    if (type.IsInstanceOfType(e)) callback(e);
        }

        private void Attached(IPanel to)
        {
            var attached = new AttachToPanelEvent { destinationPanel = to, target = this, stopped = true };
            foreach (var (type, callback, _) in _callbacks.ToList())
                if (type == typeof(AttachToPanelEvent)) callback(attached);
            foreach (var child in _children.ToList()) child.Attached(to);
        }

        /// <summary>Sends <see cref="GeometryChangedEvent"/> to the elements of this tree whose box changed since last asked.</summary>
        internal void ReportGeometry()
        {
            if (!world.Equals(lastReported))
            {
                var changed = new GeometryChangedEvent { newRect = world, target = this, stopped = true };
                lastReported = world;
                foreach (var (type, callback, _) in _callbacks.ToList())
                    if (type == typeof(GeometryChangedEvent)) callback(changed);
            }
            foreach (var child in _children.ToList()) child.ReportGeometry();
        }

        public IEnumerable<string> GetClasses() => _classes;
        public bool ClassListContains(string className) => _classes.Contains(className);
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }
        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className)) _classes.Add(className);
        }

        private bool Arranged()
        {
            if (panel is not Panel p) return false;
            p.Arrange();
            return true;
        }

        /// <summary>Places the element at (x, y) in a parent <paramref name="width"/> wide and <paramref name="height"/>
        /// tall (unless its size is fixed), then its children; returns the height it takes.</summary>
        internal virtual float Arrange(float x, float y, float width, float height, float? fixedWidth = null, float? fixedHeight = null)
        {
            var (w, h) = OwnSize(width, height, fixedWidth, fixedHeight);
            world = new Rect(x, y, w, h ?? 0f);
            float content = ArrangeChildren(_children, x, y, w, h ?? height, style.flexDirection.isSet && style.flexDirection.value == FlexDirection.Row);
            float minimum = style.minHeight.isSet ? style.minHeight.value.Resolve(height) : 0f;
            world = new Rect(x, y, w, h ?? System.Math.Max(System.Math.Max(content, IntrinsicHeight), minimum));
            return world.height;
        }

        /// <summary>The width, and the height when it is set rather than taken from the content.</summary>
        internal (float Width, float? Height) OwnSize(float width, float height, float? fixedWidth, float? fixedHeight) =>
            (fixedWidth ?? (style.width.isSet ? style.width.value.Resolve(width) : width),
             fixedHeight ?? (style.height.isSet ? style.height.value.Resolve(height) : null));

        internal virtual float IntrinsicHeight => 0f;

        internal static float ArrangeChildren(IEnumerable<VisualElement> children, float x, float y, float width, float height, bool row = false)
        {
            float cursor = 0f, across = 0f;
            float share = width / System.Math.Max(1, children.Count(c => c.resolvedStyle.display != DisplayStyle.None &&
                                                                         !(c.style.position.isSet && c.style.position.value == Position.Absolute)));
            foreach (var child in children)
            {
                if (child.resolvedStyle.display == DisplayStyle.None)
                {
                    child.ArrangeHidden(x, y + cursor);
                    continue;
                }
                var s = child.style;
                if (s.position.isSet && s.position.value == Position.Absolute)
                {
                    float left = s.left.isSet ? s.left.value.Resolve(width) : 0f, top = s.top.isSet ? s.top.value.Resolve(height) : 0f;
                    float? w = s.right.isSet && !s.width.isSet ? width - left - s.right.value.Resolve(width) : null;
                    float? h = s.bottom.isSet && !s.height.isSet ? height - top - s.bottom.value.Resolve(height) : null;
                    child.Arrange(x + left, y + top, width - left, height - top, w, h);
                    continue;
                }
                if (!row) cursor += child.Arrange(x, y + cursor, width, height);
                else cursor = System.Math.Max(cursor, child.Arrange(x + across, y, share, height, share));
                across += share;
            }
            return cursor;
        }

        private void ArrangeHidden(float x, float y)
        {
            world = new Rect(x, y, 0f, 0f);
            foreach (var child in _children) child.ArrangeHidden(x, y);
        }

        public readonly struct Hierarchy
        {
            private readonly VisualElement _owner;

            internal Hierarchy(VisualElement owner)
            {
                _owner = owner;
            }

            public int childCount => _owner._children.Count;

            public IEnumerable<VisualElement> Children() => _owner._children.ToList();

            public void Add(VisualElement child) => Insert(_owner._children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                child.parent?._children.Remove(child);
                child.parent = _owner;
                _owner._children.Insert(System.Math.Min(index, _owner._children.Count), child);
                if (_owner.panel is { } panel) child.Attached(panel);
            }

            public void Remove(VisualElement child)
            {
                if (_owner._children.Remove(child)) child.parent = null;
            }
        }
    }
}
