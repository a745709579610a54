// Stand-in for UI Toolkit's TextField: its value is shown by an inner text element, one line high.
namespace UnityEngine.UIElements
{
    public class TextField : BaseField<string>
    {
        private readonly TextElement _input = new() { name = "unity-text-input" };

        public TextField(string label = null) : base(label)
        {
            hierarchy.Add(_input);
            SetValueWithoutNotify("");
        }

        public bool isPasswordField { get; set; }

        public bool isReadOnly { get; set; }

        /// <summary>The text typed (the value).</summary>
        public string text
        {
            get => value;
            set => this.value = value;
        }

        public int maxLength { get; set; } = -1;

        public override string value
        {
            get => base.value;
            set => base.value = maxLength >= 0 && value?.Length > maxLength ? value[..maxLength] : value ?? "";
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _input.text = newValue ?? "";
        }
    }
}
