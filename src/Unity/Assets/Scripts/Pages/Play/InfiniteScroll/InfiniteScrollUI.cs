/*
 * Builds the preview and review controls in code during InflateUI, and play drives them through
 * show and hide calls. The preview wires caller actions into its buttons, one action per button.
 * The pager calls a page callback with the page before or after the current one, and a refusal
 * reason drops the pager callback and the mode switch. The page and page count come from
 * SetPreviewPage. ShowDocument and HideDocument swap between the strip band and the document. The
 * review rebuilds its controls on each call and reports the speed and hand choices back through
 * one callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components.EngravedDocument;
using Cysharp.Threading.Tasks;
using Lib.Behaviours;
using Lib.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.RemoteControlLink;

namespace Pages.Play.InfiniteScroll
{
    /// <summary>
    /// The controls around play's strip: a score preview (title, pager, page counter, the strip/document switch,
    /// confirm and cancel, a refusal's reason), its document pages, and the review (listening) controls.
    /// </summary>
    public class InfiniteScrollUI : TuneUiBehaviour
    {
        /// <summary>
        /// The speed percentages offered in the review. The speed dropdown's index points into this
        /// array.
        /// </summary>
        public static readonly int[] ReviewSpeeds = { 50, 75, 100 };

        private VisualElement _preview, _band, _review;
        private EngravedDocument _document;
        private Label _title, _counter, _reason, _reviewComplete;
        private Button _previous, _next, _mode, _confirm, _cancel;
        private Toggle _loop;
        /// <summary>
        /// _page is zero-based. _pages is the count last set, which ShowPreview reuses for a
        /// preview that is not refused.
        /// </summary>
        private int _page, _pages;
        /// <summary>
        /// The pager's page callback. It is null while no preview is open or during a refusal, so
        /// the pager buttons then do nothing.
        /// </summary>
        private Action<int> _showPage;

        public bool DocumentShown { get; private set; }

        public bool LoopReviewChunk => _loop?.value ?? false;

        protected override void InflateUI()
        {
            _preview = Add(Root, new VisualElement { name = "preview" });
            _title = Add(_preview, new Label { name = "previewTitle" });
            _reason = Add(_preview, new Label { name = "previewReason" });
            _band = Add(_preview, new VisualElement { name = "previewBand" });
            // The band's height is fixed at half the screen height read during inflation.
            _band.style.height = Screen.height / 2f;
            _document = Add(_preview, new EngravedDocument { name = "document" });
            var pager = Add(_preview, new VisualElement { name = "pager" });
            _previous = Add(pager, new Button(() => _showPage?.Invoke(_page - 1)) { name = "previousPage", text = "Previous" });
            _counter = Add(pager, new Label { name = "pageCounter" });
            _next = Add(pager, new Button(() => _showPage?.Invoke(_page + 1)) { name = "nextPage", text = "Next" });
            _mode = Add(pager, new Button { name = "previewMode", text = "Document" });
            _confirm = Add(pager, new Button { name = "confirmPreview", text = "Play it" });
            _cancel = Add(pager, new Button { name = "cancelPreview", text = "Cancel" });
            _review = Add(Root, new VisualElement { name = "review" });
            _reviewComplete = Add(Root, new Label { name = "reviewComplete" });
            // Everything starts hidden; ShowPreview and ShowReview reveal their parts.
            HidePreview();
        }

        private static T Add<T>(VisualElement parent, T child) where T : VisualElement
        {
            parent.Add(child);
            return child;
        }

        /// <summary>Shows the preview's controls; a refusal shows its reason and no pages.</summary>
        public UniTask ShowPreview(string title, Action<int> showPage, Action toggleMode, Action confirm, Action cancel, string reason = null)
        {
            Inflate();
            _title.text = title;
            _reason.text = reason ?? "";
            _reason.SetDisplayVisible(reason != null);
            // A refusal drops the page callback and hides the mode button, while confirm and
            // cancel still get the caller's actions.
            _showPage = reason == null ? showPage : null;
            Rebind(_mode, reason == null ? toggleMode : null);
            Rebind(_confirm, confirm);
            Rebind(_cancel, cancel);
            // Each preview opens in strip mode, with the band shown and the document hidden.
            HideDocument();
            _preview.SetDisplayVisible(true);
            // Resets to the first page. A refusal passes 0 pages, which blanks the counter and
            // disables both pager buttons. Otherwise the count kept from before is reused; for
            // example, 4 pages reads "1/4".
            SetPreviewPage(0, reason == null ? _pages : 0);
            return UniTask.CompletedTask;
        }

        /// <summary>Makes <paramref name="action"/> the button's only one; no action hides it.</summary>
        private static void Rebind(Button button, Action action)
        {
            // The current action is kept in userData so it can be unsubscribed. Without this, each
            // preview would add its handler on top of the last, and one click would run them all.
            if (button.userData is Action old) button.clicked -= old;
            button.userData = action;
            if (action != null) button.clicked += action;
            button.SetDisplayVisible(action != null);
        }

        /// <summary>The band the strip is fitted into, in screen pixels; null before it is laid out.</summary>
        public ScreenBand PreviewBand()
        {
            var box = _band?.worldBound ?? default;
            // A zero height means the band has not been laid out, or it does not exist yet and the
            // default rectangle is used. In that case null is returned rather than an empty band.
            return box.height > 0 ? new ScreenBand(box.y, box.yMax) : null;
        }

        public void SetPreviewPage(int page, int pages)
        {
            (_page, _pages) = (page, pages);
            // The counter is one-based: page 0 of 3 reads "1/3".
            _counter.text = pages == 0 ? "" : $"{page + 1}/{pages}";
            _previous.SetEnabled(page > 0);
            // Next is enabled only below the last page: with 3 pages, page 2 tests 3 < 3 and is
            // disabled.
            _next.SetEnabled(page + 1 < pages);
        }

        public void ShowDocument(IEnumerable<Texture2D> pages)
        {
            DocumentShown = true;
            _band.SetDisplayVisible(false);
            _document.SetPages(pages);
            _document.SetDisplayVisible(true);
            _mode.text = "Strip";
        }

        public void HideDocument()
        {
            DocumentShown = false;
            _document.SetDisplayVisible(false);
            _band.SetDisplayVisible(true);
            _mode.text = "Document";
        }

        /// <summary>Shows the document's page <paramref name="page"/> alone.</summary>
        public void ScrollDocumentTo(int page)
        {
            // Pairs each document child with its position. A page outside the range 0 to count
            // minus 1 hides every child.
            foreach (var (image, index) in _document.Children().Select((e, i) => (e, i)))
                image.SetDisplayVisible(index == page);
        }

        /// <summary>Presses a pager button as a tap would; false when it is not on screen and enabled.</summary>
        public bool PressPagerButton(PageChoices to) => (to == PageChoices.Next ? _next : _previous).Submit();

        public void HidePreview()
        {
            _showPage = null;
            _preview.SetDisplayVisible(false);
            _review.SetDisplayVisible(false);
            _reviewComplete.SetDisplayVisible(false);
            HideDocument();
        }

        /// <summary>The listening controls: speed, hands (melody 1, bass 2, both 0), loop, and "Try it".</summary>
        /// <param name="hand">The hands playing: 1 the melody, 2 the bass, anything else both.</param>
        public void ShowReview(Action tryIt, int speedPercent, bool hasMelody, bool hasBass, Action<int, int> applySettings, int hand = 0)
        {
            Inflate();
            _review.Clear();
            // A speed not in the list makes IndexOf return -1, which is clamped to index 0, so the
            // dropdown shows 50%.
            var speed = new DropdownField("Speed", ReviewSpeeds.Select(s => s + "%").ToList(), Math.Max(0, Array.IndexOf(ReviewSpeeds, speedPercent))) { name = "reviewSpeed" };
            var handChoices = new List<string> { "Both hands" };
            if (hasMelody) handChoices.Add("Melody");
            if (hasBass) handChoices.Add("Bass");
            // A hand without a matching choice falls back to Both hands. Hand 1 with no melody
            // looks up "Melody", finds -1 and is clamped to 0. Any hand other than 1 or 2 looks up
            // an empty string, which also lands on index 0.
            var hands = new DropdownField("Hands", handChoices, Math.Max(0, handChoices.IndexOf(hand == 1 ? "Melody" : hand == 2 ? "Bass" : ""))) { name = "reviewHands" };
            // Both dropdowns report through this one function, so each change sends the full pair.
            // A speed index of -1 maps to the first speed. For example, choosing 75% and Bass
            // calls applySettings(75, 2).
            void Apply() => applySettings(ReviewSpeeds[Math.Max(0, speed.index)], hands.value == "Melody" ? 1 : hands.value == "Bass" ? 2 : 0);
            speed.RegisterValueChangedCallback(_ => Apply());
            hands.RegisterValueChangedCallback(_ => Apply());
            // Each call replaces the Toggle, so LoopReviewChunk reads the newest one, which starts
            // unticked. Before any review exists, LoopReviewChunk is false.
            _loop = new Toggle("Loop") { name = "reviewLoop" };
            _review.Add(speed);
            _review.Add(hands);
            _review.Add(_loop);
            _review.Add(new Button(tryIt) { name = "tryIt", text = "Try it" });
            _review.SetDisplayVisible(true);
            _reviewComplete.SetDisplayVisible(false);
        }

        public void ShowReviewComplete(double minutes)
        {
            // Minutes are shown with one decimal: 2.36 reads "2.4".
            _reviewComplete.text = $"You listened for {minutes:0.0} minutes";
            _reviewComplete.SetDisplayVisible(true);
        }
    }
}
