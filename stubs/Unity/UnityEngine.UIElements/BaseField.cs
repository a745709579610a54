// Stand-in for UI Toolkit's fields: a label line, then the value; changing the value sends a ChangeEvent.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<T> : VisualElement
    {
        private T _value;

        protected BaseField(string label)
        {
            this.label = label;
            if (label != null) hierarchy.Add(new Label(label) { name = "unity-label" });
        }

        public string label { get; }

        public virtual T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                SetValueWithoutNotify(value);
                SendEvent(new ChangeEvent<T> { newValue = value });
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => _value = newValue;
    }

    public static class INotifyValueChangedExtensions
    {
        public static void RegisterValueChangedCallback<T>(this BaseField<T> field, EventCallback<ChangeEvent<T>> callback) =>
            field.RegisterCallback(callback);

        public static void UnregisterValueChangedCallback<T>(this BaseField<T> field, EventCallback<ChangeEvent<T>> callback) =>
            field.UnregisterCallback(callback);
    }

    /// <summary>A choice among strings; <see cref="index"/> is -1 when nothing is chosen.</summary>
    public class DropdownField : BaseField<string>
    {
        private readonly Label _shown = new() { name = "unity-base-popup-field__text" };

        public DropdownField() : this(null, new List<string>(), -1)
        {
        }

        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            hierarchy.Add(_shown);
            SetValueWithoutNotify(defaultIndex >= 0 && defaultIndex < choices.Count ? choices[defaultIndex] : null);
        }

        public List<string> choices { get; set; }

        public int index
        {
            get => value == null ? -1 : choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _shown.text = newValue ?? "";
        }
    }
}
