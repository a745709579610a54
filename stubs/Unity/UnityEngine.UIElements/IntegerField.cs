// Stand-in for UI Toolkit's IntegerField and ProgressBar.
namespace UnityEngine.UIElements
{
    public class IntegerField : BaseField<int>
    {
        public IntegerField(string label = null) : base(label)
        {
        }
    }

    /// <summary>A bar filled to <see cref="value"/> of <see cref="highValue"/>, with a title.</summary>
    public class ProgressBar : VisualElement
    {
        private readonly Label _title = new() { name = "unity-progress-bar__title" };

        public ProgressBar()
        {
            hierarchy.Add(_title);
        }

        public float highValue { get; set; } = 100f;
        public float value { get; set; }

        public string title
        {
            get => _title.text;
            set => _title.text = value;
        }
    }
}
