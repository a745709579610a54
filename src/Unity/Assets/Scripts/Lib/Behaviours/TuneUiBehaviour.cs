using UnityEngine.UIElements;

namespace Lib.Behaviours
{
    /// <summary>A script that shows a UI document (a UIDocument beside it).</summary>
    public class TuneUiBehaviour : TuneBehaviour
    {
        public VisualElement Root => GetComponent<UIDocument>().rootVisualElement;

        public T Q<T>(string name) where T : VisualElement => Root.Q<T>(name);
    }
}
