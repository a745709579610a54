/*
 * Shows a web page in a scroll view that replaces whatever the root held, and hands rendering to
 * its WebPageContentController. Markdown elements made here send clicked links to OpenLink. Links
 * with the deep-link scheme or a leading slash navigate inside the app, and anything else opens
 * through Application.OpenURL. Both remote-control scrolling and contents entries find sections by
 * the name of their root element among the content controller's sections.
 */
using System.Linq;
using BrewedInk.MarkdownSupport;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Clients;
using Veldetro.Core.Sitemap;
using Veldetro.Core.WebPages;

namespace Pages.WebPages
{
    /// <summary>A page of the website shown in the app: its sections in a scrolling document; its links open in the app
    /// (chordzy:// and paths) or the browser.</summary>
    public class WebPageController : TuneUiItemController<WebPage>
    {
        private readonly ScrollView _document;

        public WebPageController(IZContext context, VisualElement root, IWebPageDelegate @delegate) : base(context, root)
        {
            Delegate = @delegate;
            _document = new ScrollView { name = "document" };
            Root.Clear();
            Root.Add(_document);
            // Content is created after _document because it builds into that scroll view.
            Content = new WebPageContentController(this, _document);
        }

        public IWebPageDelegate Delegate { get; }

        public WebPageContentController Content { get; }

        /// <summary>The PDF the page offers now (its sign-up is open), or null.</summary>
        public PdfOffer PdfOffer { get; set; }

        public override void RenderData() => Content.RenderData();

        public MarkdownVisualElement CreateMarkdown(string markdown)
        {
            var element = new MarkdownVisualElement(markdown);
            element.LinkClicked += OpenLink;
            return element;
        }

        private void OpenLink(string href)
        {
            ZContexts.Information(Log, "[WEB-PAGE] link {href}", href);
            // The scheme prefix is cut off and the rest goes to FromPath, as for a path link.
            if (href.StartsWith(TuneDeepLink.Scheme))
                Navigator.OpenDeepLink(TuneDeepLink.FromPath(Context, href[TuneDeepLink.Scheme.Length..]));
            else if (href.StartsWith("/"))
                Navigator.OpenDeepLink(TuneDeepLink.FromPath(Context, href));
            else
                Application.OpenURL(href);
        }

        /// <summary>Scrolls the document to its top, its bottom, or a section (by its slug).</summary>
        public (string Result, string Rejection) ScrollDocument(RemoteControlLink link)
        {
            var sections = Content.Sections.Select(s => s.Root).ToList();
            // "top" targets the document's first child, which is the contents element after a
            // render. "bottom" targets the last section, not the related links after it. Any other
            // value is matched against section names.
            var target = link.ScrollTo switch
            {
                "top" => _document.Children().FirstOrDefault(),
                "bottom" => sections.LastOrDefault(),
                _ => sections.FirstOrDefault(s => s.name == link.ScrollTo),
            };
            // An unmatched name, or top or bottom on an empty page, gives a null result and a
            // rejection. Otherwise the result carries the vertical offset read right after
            // ScrollTo.
            if (target == null)
                return (null, "the page has no section " + link.ScrollTo);
            _document.ScrollTo(target);
            return ($"scrolled to {link.ScrollTo} (offset {_document.scrollOffset.y:0})", null);
        }

        public void ScrollToSection(string slug)
        {
            // An unknown slug is ignored and the document does not move.
            if (Content.Sections.FirstOrDefault(s => s.Root.name == slug) is { } section)
                _document.ScrollTo(section.Root);
        }
    }
}
