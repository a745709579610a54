/*
 * Shows a score's pages as a column of images and draws absolutely positioned boxes over one page,
 * in that page's pixels; each Highlight call replaces the page's earlier boxes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Components.EngravedDocument
{
    /// <summary>A score's document pages as images, with boxes highlighted on them (page pixels).</summary>
    public class EngravedDocument : VisualElement
    {
        public void SetPages(IEnumerable<Texture2D> pages)
        {
            Clear();
            // Names count from 1, so the first page is documentPage-1.
            foreach (var (page, index) in pages.Select((p, i) => (p, i)))
                Add(new Image { name = "documentPage-" + (index + 1), image = page });
        }

        public void Highlight(int pageIndex, IEnumerable<Rect> boxes)
        {
            // A negative index or one past the last page finds no child, and nothing changes.
            if (Children().ElementAtOrDefault(pageIndex) is not { } page) return;
            // ToList copies the query results before any element is removed.
            foreach (var old in page.Query<VisualElement>("documentNoteHighlight").ToList()) old.RemoveFromHierarchy();
            foreach (var box in boxes)
                page.Add(new VisualElement
                {
                    name = "documentNoteHighlight",
                    style = { position = Position.Absolute, left = box.x, top = box.y, width = box.width, height = box.height },
                });
        }
    }
}
