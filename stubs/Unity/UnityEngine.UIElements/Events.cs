// Stand-in for UI Toolkit's events: sent to an element, then to its ancestors (unless stopped).
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEvent>(TEvent evt);

    public abstract class EventBase
    {
        public VisualElement target { get; set; }
        internal bool stopped;

        public void StopPropagation() => stopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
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
}
