// Stand-in for Unity's RectTransform: where a UI object sits in its parent.
namespace UnityEngine
{
    public class RectTransform : Component
    {
        public Vector2 anchoredPosition { get; set; }
    }
}
