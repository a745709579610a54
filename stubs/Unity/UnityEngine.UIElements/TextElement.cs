// Stand-in for UI Toolkit's text elements: a TextElement is one line high; a Button fires clicked on a click.
using System;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";

        /// <summary>
        /// The height is fixed whatever the text's length or font size, whereas Unity measures the
        /// text.
        /// </summary>
        internal override float IntrinsicHeight => LineHeight;
    }

    public class Label : TextElement
    {
        public Label(string text = "")
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public Button(Action clickEvent = null)
        {
            if (clickEvent != null) clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => Click());
            RegisterCallback<NavigationSubmitEvent>(_ => Click());
        }

        private void Click()
        {
            if (enabledInHierarchy) clicked?.Invoke();
        }

        public event Action clicked;
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }

        public ScaleMode scaleMode { get; set; }
    }
}
