// Stand-in for UI Toolkit's UIDocument and PanelSettings: an enabled document's root fills its panel (and, as in
// Unity, is not picked itself, so documents on one panel do not hide each other's elements).
namespace UnityEngine.UIElements
{
    public class PanelSettings : Object
    {
        private Panel _panel;

        public float sortingOrder { get; set; }

        internal Panel panel => _panel ??= new Panel();
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualElement _root;
        private VisualTreeAsset _visualTreeAsset;

        public PanelSettings panelSettings { get; set; }

        /// <summary>The UXML the root is made from; setting it rebuilds the root's content.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                rootVisualElement.Clear();
                value?.CloneTree(rootVisualElement);
            }
        }
        public float sortingOrder { get; set; }

        public VisualElement rootVisualElement => _root ??= new VisualElement
        {
            name = gameObject?.name + "-container",
            pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, left = 0f, top = 0f, right = 0f, bottom = 0f },
        };

        private void OnEnable()
        {
            panelSettings ??= new PanelSettings();
            panelSettings.panel.visualTree.hierarchy.Add(rootVisualElement);
        }

        private void OnDisable() => panelSettings?.panel.visualTree.hierarchy.Remove(rootVisualElement);
    }
}
