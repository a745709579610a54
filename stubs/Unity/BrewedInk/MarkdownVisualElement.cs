// Stand-in for BrewedInk's markdown element: Markdig parses the text; each heading, paragraph, list item and quote
// becomes a line of Labels, and each link a LinkElement, whose click raises LinkClicked with its address.
using System;
using System.Linq;
using System.Text;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using UnityEngine.UIElements;

namespace BrewedInk.MarkdownSupport
{
    public class MarkdownVisualElement : VisualElement
    {
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().Build();

        public MarkdownVisualElement(string markdown)
        {
            name = "markdown";
            foreach (var block in Markdown.Parse(markdown ?? "", Pipeline).Descendants<LeafBlock>())
                Add(Line(block));
        }

        /// <summary>A link was clicked: its address.</summary>
        public event Action<string> LinkClicked;

        private VisualElement Line(LeafBlock block)
        {
            var line = new VisualElement();
            line.AddToClassList(block is HeadingBlock heading ? "md-h" + heading.Level : block.Parent is ListItemBlock ? "md-li" : "md-p");
            if (block.Inline == null)
            {
                line.Add(new Label(block.Lines.ToString()));
                return line;
            }
            var text = new StringBuilder();
            void Flush()
            {
                if (text.Length == 0) return;
                line.Add(new Label(text.ToString()));
                text.Clear();
            }
            foreach (var inline in block.Inline)
            {
                if (inline is LinkInline { IsImage: false } link)
                {
                    Flush();
                    var element = new LinkElement(string.Concat(link.Descendants<LiteralInline>().Select(l => l.Content.ToString())), link.Url ?? "");
                    element.RegisterCallback<ClickEvent>(_ => LinkClicked?.Invoke(element.href));
                    line.Add(element);
                }
                else if (inline is LineBreakInline)
                    text.Append(' ');
                else
                    text.Append(string.Concat(inline is ContainerInline c ? c.Descendants<LiteralInline>().Select(l => l.Content.ToString()) : new[] { inline is LiteralInline literal ? literal.Content.ToString() : inline is CodeInline code ? code.Content : "" }));
            }
            Flush();
            return line;
        }
    }
}
