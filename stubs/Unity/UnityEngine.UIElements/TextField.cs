// Stand-in for UI Toolkit's TextField: its value is shown by an inner text element, one line high.
namespace UnityEngine.UIElements
{
    public class TextField : VisualElement
    {
        private readonly TextElement _input = new() { name = "unity-text-input" };

        public TextField(string label = null)
        {
            hierarchy.Add(_input);
        }

        public bool isPasswordField { get; set; }

        public string value
        {
            get => _input.text;
            set => _input.text = value ?? "";
        }
    }
}
