// Stand-in for UI Toolkit's fields: a label line, then the value; changing the value sends a ChangeEvent.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<T> : VisualElement
    {
        private T _value;

        private readonly Label _label = new() { name = "unity-label" };

        protected BaseField(string label)
        {
            hierarchy.Add(_label);
            this.label = label;
        }

        /// <summary>The field's label line (none when null).</summary>
        public string label
        {
            get => _label.text;
            set
            {
                _label.text = value ?? "";
                // Only null hides the label in this stub, whereas Unity's field also takes the
                // label element out when the label is an empty string.
                _label.style.display = value == null ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public virtual T value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                SetValueWithoutNotify(value);
                // This stub sends the ChangeEvent even when the field is on no panel, unlike
                // Unity, which then only stores the value without an event.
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

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label = null) : base(label)
        {
            RegisterCallback<ClickEvent>(_ => value = !value);
        }
    }

    /// <summary>A value from <see cref="lowValue"/> to <see cref="highValue"/>.</summary>
    public abstract class BaseSlider<T> : BaseField<T> where T : System.IComparable<T>
    {
        protected BaseSlider(string label, T low, T high) : base(label)
        {
            lowValue = low;
            highValue = high;
            SetValueWithoutNotify(low);
        }

        public T lowValue { get; }
        public T highValue { get; }

        public override T value
        {
            get => base.value;
            // Clamping happens only in this setter here: SetValueWithoutNotify stores an
            // out-of-range value as given, while Unity's slider clamps it there too.
            set => base.value = value.CompareTo(lowValue) < 0 ? lowValue : value.CompareTo(highValue) > 0 ? highValue : value;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider(string label = null, float start = 0f, float end = 10f) : base(label, start, end)
        {
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt(string label = null, int start = 0, int end = 10) : base(label, start, end)
        {
        }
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
