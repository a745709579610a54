// Stand-in for Unity's IMGUI input events and key codes: the ones the app makes to drive its UI.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, KeyDown and KeyUp are 3 and 4 here, as MouseDrag is absent.
    /// </summary>
    public enum EventType { MouseDown, MouseUp, MouseMove, KeyDown, KeyUp }

    public enum KeyCode { None = 0, Return = 13, Space = 32 }

    public class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
    }
}
