/*
 * Collects a flat geometry snapshot of the live UI Toolkit documents and serializes it to JSON.
 * Build walks every active document's panel tree once, depth first, and records elements that are
 * worth reporting, up to a fixed count. The walk narrows a clip rect as it descends and scales
 * each visible rect from panel units to the render size. Report and ReportJson write the full
 * records. PrivateGeometryJson writes only the boxes of elements flagged private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace Lib.UI
{
    /// <summary>
    /// A geometry snapshot of the live UI Toolkit documents. One element per visual element that
    /// matters: anything with text, a background image, a spinner, a named painted box, a button or
    /// a text field, flattened to screen rects with its resolved font, colours and radius.
    /// Text inside password or credential fields is left out and such elements are flagged as private.
    /// </summary>
    public static class UiTreeReport
    {
        /// <summary>
        /// Any element with a TextField ancestor that carries this class is treated like one inside
        /// a password field by IsCredentialText.
        /// </summary>
        public const string CredentialFieldClass = "smoke-credential-field";

        /// <summary>
        /// Defaults and nulls are kept, so every element in the JSON has the same keys; for
        /// example, "text" is null for a bare button and "radius" is 0 for square corners.
        /// </summary>
        static readonly ZJsonSerializationOpts JsonOpts = new ZJsonSerializationOpts
        {
            IgnoreDefaults = false,
            IgnoreNull = false
        };

        /// <summary>
        /// Box is already clipped and scaled to render pixels when Walk fills it in. Text is null
        /// when the element has no text or is private.
        /// </summary>
        public sealed class Element
        {
            public string Type = "";
            public string Name = "";
            public string Classes = "";
            public string Doc = "";
            public string Text;
            public Rect Box;
            public float FontSize;
            public string Weight = "";
            public string Font = "";
            public string Color = "";
            public string Background = "";
            public float Radius;
            public bool Image;
            public bool Private;

            /// <summary>
            /// Only the box is rounded here. FontSize and Radius are already rounded in Walk.
            /// </summary>
            public Dictionary<string, object> ToJson() => new()
            {
                ["type"] = Type,
                ["name"] = Name,
                ["classes"] = Classes,
                ["text"] = Text,
                ["x"] = Mathf.Round(Box.x),
                ["y"] = Mathf.Round(Box.y),
                ["w"] = Mathf.Round(Box.width),
                ["h"] = Mathf.Round(Box.height),
                ["fontSize"] = FontSize,
                ["weight"] = Weight,
                ["font"] = Font,
                ["color"] = Color,
                ["bg"] = Background,
                ["radius"] = Radius,
                ["image"] = Image,
                ["doc"] = Doc,
                ["redacted"] = Private
            };
        }

        /// <summary>
        /// The element and every ancestor are checked, so the inner text child of a password
        /// TextField is caught as well as the field. A label named welcomeLbl counts as private
        /// once its text differs from the default greeting.
        /// </summary>
        static bool IsCredentialText(VisualElement element)
        {
            for (var ve = element; ve != null; ve = ve.parent)
            {
                if (ve is TextField field && (field.isPasswordField || field.ClassListContains(CredentialFieldClass)))
                    return true;
                if (ve.name == "welcomeLbl" && ve is TextElement label && label.text != "Welcome, stranger...")
                    return true;
            }
            return false;
        }

        public static Dictionary<string, object> Report(Vector2 render, IEnumerable<Element> elements) => new()
        {
            ["width"] = Mathf.RoundToInt(render.x),
            ["height"] = Mathf.RoundToInt(render.y),
            ["elements"] = elements.Select(e => e.ToJson()).ToList()
        };

        public static string ReportJson(Vector2 render, IEnumerable<Element> elements) =>
            ZJson.SerializeObject(Report(render, elements), JsonOpts);

        /// <summary>
        /// Only Private elements contribute boxes. The boxes are left unrounded, unlike ToJson. id,
        /// frame and the padding of 2 are passed through as given.
        /// </summary>
        public static string PrivateGeometryJson(Vector2 render, IEnumerable<Element> elements, int id, int frame) =>
            ZJson.SerializeObject(new Dictionary<string, object>
            {
                ["id"] = id,
                ["frame"] = frame,
                ["width"] = Mathf.RoundToInt(render.x),
                ["height"] = Mathf.RoundToInt(render.y),
                ["padding"] = 2,
                ["boxes"] = elements.Where(e => e.Private).Select(e => new Dictionary<string, object>
                {
                    ["x"] = e.Box.x,
                    ["y"] = e.Box.y,
                    ["w"] = e.Box.width,
                    ["h"] = e.Box.height
                }).ToList()
            }, JsonOpts);

        /// <summary>
        /// max limits the total number of records across all panels. onlyDoc filters what is
        /// recorded, not what is walked, so the whole tree is still visited.
        /// </summary>
        public static List<Element> Build(Vector2 render, int max, string onlyDoc = null)
        {
            var result = new List<Element>();
            // Documents without a live panel are dropped. A null panelSettings sorts as order 0.
            var docs = UnityEngine.Object.FindObjectsByType<UIDocument>()
                .Where(d => d.isActiveAndEnabled && d.rootVisualElement?.panel != null)
                .OrderBy(d => d.panelSettings != null ? d.panelSettings.sortingOrder : 0f)
                .ThenBy(d => d.sortingOrder)
                .ToList();

            // Walk switches its document name when it reaches one of these roots, so elements
            // above every root report an empty doc.
            var roots = new Dictionary<VisualElement, string>();
            foreach (var d in docs)
                roots[d.rootVisualElement] = d.name;

            // Several documents can share one panel. Distinct makes sure each visual tree is
            // walked once, so no element is reported twice.
            foreach (var panel in docs.Select(d => d.rootVisualElement.panel).Distinct())
            {
                var tree = panel.visualTree;
                // Panels with no layout size are skipped, which also keeps the scale division
                // below from dividing by zero.
                if (tree.layout.width <= 0f || tree.layout.height <= 0f) continue;
                // Example: a render of 1920x1080 over a panel laid out at 960x540 gives a scale of
                // (2, 2).
                var scale = new Vector2(render.x / tree.layout.width, render.y / tree.layout.height);
                Walk(tree, new Rect(0f, 0f, tree.layout.width, tree.layout.height), scale, "", roots, onlyDoc, result, max);
            }

            return result;
        }

        static void Walk(VisualElement e, Rect clip, Vector2 scale, string doc,
            Dictionary<VisualElement, string> roots, string onlyDoc, List<Element> seen, int max)
        {
            // This is checked on entry, so the list stops growing exactly at max and the rest of
            // the tree returns immediately.
            if (seen.Count >= max) return;
            if (e.panel == null) return;
            if (roots.TryGetValue(e, out var rootName)) doc = rootName;

            var style = e.resolvedStyle;
            // The element and its whole subtree are skipped; children are never visited.
            if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden || style.opacity <= 0f)
                return;

            var world = e.worldBound;
            // visible can have zero size when the element lies outside the clip. Its children are
            // still walked unless its own clip below turns out empty.
            var visible = Intersect(world, clip);

            // A ScrollView clips its children to its content viewport. Any other element clips to
            // its own bounds only when its inline overflow style is hidden.
            Rect? ownClip = e is ScrollView scroll
                ? scroll.contentViewport.worldBound
                : e.style.overflow.value == Overflow.Hidden ? world : (Rect?)null;
            if (ownClip.HasValue)
            {
                clip = Intersect(ownClip.Value, clip);
                // An empty clip drops the element and all of its descendants.
                if (clip.width <= 0f || clip.height <= 0f) return;
            }

            var isPrivate = IsCredentialText(e);
            var text = !isPrivate && e is TextElement te && !string.IsNullOrWhiteSpace(te.text) ? te.text.Trim() : null;
            var bg = style.backgroundImage;
            var hasImage = e is Image || bg.texture != null || bg.sprite != null || bg.vectorImage != null ||
                           bg.renderTexture != null;
            var isSpinner = e.ClassListContains("spinner");
            var isPainted = !string.IsNullOrEmpty(e.name) && style.backgroundColor.a > 0f;
            // Private elements are kept at any positive visible size so that their boxes can be
            // masked. Other elements need more than half a panel unit in both dimensions.
            var onScreen = isPrivate
                ? visible.width > 0f && visible.height > 0f
                : visible.width > 0.5f && visible.height > 0.5f;

            // Buttons and text fields are recorded even when they have no text, image or
            // background.
            if ((isPrivate || text != null || hasImage || isSpinner || isPainted || e is Button || e is TextField) &&
                onScreen && (onlyDoc == null || doc == onlyDoc))
            {
                var font = style.unityFontDefinition;
                seen.Add(new Element
                {
                    Type = isSpinner ? "Spinner" : e.GetType().Name,
                    Name = e.name ?? "",
                    Classes = string.Join(" ", e.GetClasses().Take(4)),
                    Doc = doc,
                    Text = text != null && text.Length > 120 ? text.Substring(0, 120) : text,
                    Box = new Rect(visible.x * scale.x, visible.y * scale.y, visible.width * scale.x, visible.height * scale.y),
                    FontSize = Mathf.Round(style.fontSize * scale.y * 10f) / 10f,
                    Weight = style.unityFontStyleAndWeight.ToString(),
                    Font = font.fontAsset != null ? font.fontAsset.name : font.font != null ? font.font.name : "",
                    Color = "#" + ColorUtility.ToHtmlStringRGBA(style.color),
                    Background = style.backgroundColor.a > 0f ? "#" + ColorUtility.ToHtmlStringRGBA(style.backgroundColor) : "",
                    Radius = Mathf.Round(style.borderTopLeftRadius * scale.x),
                    Image = hasImage,
                    Private = isPrivate
                });
            }

            // The hierarchy children include the internal parts of composite controls, such as a
            // TextField's inner text element. They inherit the narrowed clip and the current
            // document name.
            foreach (var child in e.hierarchy.Children())
                Walk(child, clip, scale, doc, roots, onlyDoc, seen, max);
        }

        /// <summary>
        /// Returns the overlap of two rects, with size clamped at zero when they don't meet.
        /// Example: (0,0,100,100) and (50,80,100,100) give x=50, y=80, w=50, h=20.
        /// </summary>
        static Rect Intersect(Rect a, Rect b)
        {
            var x = Mathf.Max(a.xMin, b.xMin);
            var y = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x, y,
                Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x),
                Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }
    }
}
