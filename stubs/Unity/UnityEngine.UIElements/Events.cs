// Stand-in for UI Toolkit's events: sent to an element, then to its ancestors (unless stopped).
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEvent>(TEvent evt);

    public abstract class EventBase : System.IDisposable
    {
        public VisualElement target { get; set; }

        /// <summary>When the event was made, in milliseconds of the player's clock.</summary>
        public long timestamp { get; } = (long)(Time.realtimeSinceStartupAsDouble * 1000);
        internal bool stopped;

        public void StopPropagation() => stopped = true;

        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Always a new event; Unity takes one from a pool.
        /// </summary>
        public static T GetPooled() => new();
    }

    /// <summary>A click (a press and release) on an element.</summary>
    public class ClickEvent : EventBase<ClickEvent>
    {
    }

    /// <summary>The submit key (Enter, a gamepad's A) on the focused element.</summary>
    public class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
    }

    /// <summary>A field's value changed (not through SetValueWithoutNotify).</summary>
    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        /// <summary>
        /// No previousValue here; Unity's ChangeEvent also carries the old value.
        /// </summary>
        public T newValue { get; internal set; }
    }

    /// <summary>Sent after a layout pass to each element whose box changed.</summary>
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; internal set; }
    }

    /// <summary>Sent to each element of a tree that is added to a panel.</summary>
    public class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel destinationPanel { get; internal set; }
    }

    /// <summary>A key pressed on the focused element.</summary>
    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public char character { get; private set; }
        public KeyCode keyCode { get; private set; }

        public static KeyDownEvent GetPooled(char character, KeyCode keyCode) => new() { character = character, keyCode = keyCode };
    }

    public class KeyUpEvent : EventBase<KeyUpEvent>
    {
        public KeyCode keyCode { get; internal set; }
    }

    /// <summary>The kinds of pointer a pointer event comes from.</summary>
    public static class PointerType
    {
        public const string mouse = "mouse";
        public const string touch = "touch";
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public string pointerType { get; internal set; } = PointerType.mouse;
        /// <summary>
        /// GetPooled(Event) sets only this; Unity's also copies button, modifiers and click count.
        /// </summary>
        public Vector2 position { get; internal set; }

        /// <summary>The pointer event of an IMGUI mouse event, at its position.</summary>
        public static T GetPooled(Event systemEvent) => new() { position = systemEvent.mousePosition };
    }

    /// <summary>The pointer moved. Sent to a panel's root, it goes to the element under the pointer, which the
    /// panel tells it entered (and the one before, that it left).</summary>
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
    }

    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
    }

    public class FocusInEvent : EventBase<FocusInEvent>
    {
    }

    public class FocusOutEvent : EventBase<FocusOutEvent>
    {
    }

    public enum PickingMode { Position, Ignore }
}
