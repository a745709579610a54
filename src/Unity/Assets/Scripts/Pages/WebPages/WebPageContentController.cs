using System.Collections.Generic;
using System.Linq;
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine;
using UnityEngine.UIElements;

namespace Pages.WebPages
{
    /// <summary>The sections of a page, each from the section template.</summary>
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
            foreach (var section in _sections) section.Dispose();
            _sections.Clear();
            Root.Clear();
            var template = Resources.Load<VisualTreeAsset>(SectionTemplate);
            foreach (var section in WebPageController.ItemData?.Sections.OrderBy(s => s.Order) ?? Enumerable.Empty<Veldetro.Core.WebPages.WebPageSection>())
            {
                var element = template.Instantiate();
                Root.Add(element);
                _sections.Add(new WebPageSectionController(this, element, section));
            }
        }
    }
}
