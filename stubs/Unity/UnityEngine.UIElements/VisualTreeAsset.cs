// Stand-in for UI Toolkit's VisualTreeAsset: a UXML document, cloned into elements by tag (the UIElements
// type of that name) with their name, class, text and label attributes; other attributes and style sheets are
// not read.
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Builds elements by reflection, where each tag names a type in the VisualElement assembly's
    /// UIElements namespace, made with its fewest-parameter constructor; Unity builds them through
    /// registered UXML factories.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        private readonly XElement _document;

        internal VisualTreeAsset(XElement document)
        {
            _document = document;
        }

        public VisualElement CloneTree()
        {
            // Unity's CloneTree returns a TemplateContainer; this stub returns a plain
            // VisualElement named after the asset.
            var container = new VisualElement { name = name };
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            foreach (var child in _document.Elements()) Add(target, child);
        }

        public VisualElement Instantiate() => CloneTree();

        private static void Add(VisualElement parent, XElement node)
        {
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + node.Name.LocalName);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type)) return;
            var constructor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
            var element = (VisualElement)constructor.Invoke(constructor.GetParameters().Select(p => p.DefaultValue).ToArray());
            element.name = (string)node.Attribute("name") ?? "";
            foreach (var className in ((string)node.Attribute("class") ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                element.AddToClassList(className);
            if (element is TextElement text && node.Attribute("text") is { } value) text.text = value.Value;
            if (node.Attribute("label") is { } label) type.GetProperty("label")?.SetValue(element, label.Value);
            parent.Add(element);
            foreach (var child in node.Elements()) Add(element, child);
        }
    }
}
