// Stand-in for BrewedInk's link element: link text with its address.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrewedInk.MarkdownSupport
{
    public class LinkElement : TextElement
    {
        public LinkElement(string text, string href)
        {
            this.text = text;
            this.href = href;
            AddToClassList("md-link");
        }

        public string href { get; }

        /// <summary>Every link shown in the window on an enabled document, with what is wrong with it (null when nothing): no text, no
        /// address, or an address that is neither absolute nor a path.</summary>
        public static List<(string Title, string Fault)> InspectShown() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>().Where(d => d.rootVisualElement.panel != null)
                .SelectMany(d => d.rootVisualElement.Query<LinkElement>().ToList())
                .Where(l => l.resolvedStyle.display == DisplayStyle.Flex && l.worldBound.width > 0 && l.worldBound.Overlaps(new Rect(0, 0, Screen.width, Screen.height)))
                .Select(l => (l.text, Fault(l))).ToList();

        private static string Fault(LinkElement link) =>
            string.IsNullOrWhiteSpace(link.text) ? "no text"
            : string.IsNullOrWhiteSpace(link.href) ? "no address"
            : Uri.TryCreate(link.href, UriKind.Absolute, out _) || link.href.StartsWith("/") ? null
            : "address is neither absolute nor a path: " + link.href;
    }
}
