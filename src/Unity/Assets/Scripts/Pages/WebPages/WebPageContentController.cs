/*
 * Rebuilds a page's content under the document root on each RenderData call. It adds a contents
 * element, then one element per section of the page's data in Order, then markdown links to every
 * other web page in the context data. Each section gets a WebPageSectionController kept in
 * Sections, where the page controller looks sections up by root name when scrolling.
 */
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine;
using UnityEngine.UIElements;

namespace Pages.WebPages
{
    /// <summary>The sections of a page, each from the section template, after its contents (an entry a shown section
    /// heading, which scrolls to it) and before the links to the app's other pages.</summary>
    public class WebPageContentController : TuneUiController
    {
        public const string SectionTemplate = "UI/Pages/WebPages/WebPageSection";
        private readonly List<WebPageSectionController> _sections = new();

        public WebPageContentController(WebPageController page, VisualElement root) : base(page.Context, root)
        {
            WebPageController = page;
        }

        public WebPageController WebPageController { get; }

        public bool HasHeroVideo => WebPageController.ItemData?.HeroWatchId != null;

        public IReadOnlyList<WebPageSectionController> Sections => _sections;

        public override void RenderData()
        {
            // The old section controllers are disposed and dropped before Root is cleared, so a
            // re-render leaves no previous controllers behind.
            foreach (var section in _sections) section.Dispose();
            _sections.Clear();
            Root.Clear();
            var template = Resources.Load<VisualTreeAsset>(SectionTemplate);
            var toc = new VisualElement { name = "toc" };
            Root.Add(toc);
            // With no page data no sections are built, but the contents element and the related
            // links are still added.
            foreach (var section in WebPageController.ItemData?.Sections.OrderBy(s => s.Order) ?? Enumerable.Empty<Veldetro.Core.WebPages.WebPageSection>())
            {
                var element = template.Instantiate();
                Root.Add(element);
                _sections.Add(new WebPageSectionController(this, element, section));
                var heading = element.Q<Label>("heading");
                // A section whose heading is not displayed gets no contents entry.
                if (heading.resolvedStyle.display == DisplayStyle.None) continue;
                var entry = new Label(heading.text);
                entry.AddToClassList("toc-entry");
                // The entry scrolls by the element's name, which ScrollToSection matches against
                // each section root's name.
                entry.RegisterCallback<ClickEvent>(_ => WebPageController.ScrollToSection(element.name));
                toc.Add(entry);
            }
            var related = new VisualElement { name = "related" };
            // Each other page becomes "[Title](/Id)"; the leading slash makes OpenLink treat it as
            // an in-app path. Blank lines keep each link in its own paragraph. With no page data
            // the Id comparison excludes nothing, so every page is listed.
            related.Add(WebPageController.CreateMarkdown(string.Join("\n\n", Context.Data.Rows<Veldetro.Core.WebPages.WebPage>()
                .Where(p => p.Id != WebPageController.ItemData?.Id).Select(p => $"[{p.Title}](/{p.Id})"))));
            Root.Add(related);
        }
    }
}
