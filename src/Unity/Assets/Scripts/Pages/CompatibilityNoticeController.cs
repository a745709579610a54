/*
 * Shows a notice's body as a wrapping label in its own root. The Continue button goes in a
 * separate Footer element for the caller to place.
 */
using System;
using IZ.Core.Contexts;
using Lib;
using Lib.Behaviours;
using UnityEngine.UIElements;

namespace Pages
{
    /// <summary>A compatibility notice's text, and its Continue button (in <see cref="Footer"/>).</summary>
    public class CompatibilityNoticeController : TuneUiController
    {
        public CompatibilityNoticeController(IZContext context, CompatibilityNotice notice) : base(context, new VisualElement())
        {
            var body = new Label(notice.Body) { name = "noticeBody" };
            body.AddToClassList("wrap-label");
            Root.Add(body);
            var next = new Button { name = "continueBtn", text = "Continue" };
            // The lambda reads OnContinue at click time, so it can be assigned after construction.
            // While OnContinue is unset, a click does nothing.
            AddButtonCallback(next, () => OnContinue?.Invoke());
            Footer.Add(next);
        }

        public VisualElement Footer { get; } = new();

        public Action OnContinue { get; set; }
    }
}
