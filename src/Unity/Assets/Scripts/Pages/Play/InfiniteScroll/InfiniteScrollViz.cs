/*
 * Turns the engraver's callbacks into UI Toolkit elements on the renderer's content, each placed
 * absolutely at the engraver's position and tagged with a beat in its userData, which
 * MusicRenderer.HideForNewBeatRange reads to show a beat range. Each placed element is also kept
 * in a list with its beat and X, so preview pages can be shown or hidden without engraving again.
 * BeginPreview engraves one part and splits it into screen-wide pages of whole measures.
 * ShowPreviewPage then shows one page at a time, and EndPreview clears everything.
 */
using System.Collections.Generic;
using System.Linq;
using IZ.Core.Utils.Drawing;
using Lib.UI;
using Pages.Play.Engraving;
using UnityEngine;
using UnityEngine.UIElements;
using Veldetro.Core.Engraving;
using Veldetro.Core.Engraving.Engravings;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Time;

namespace Pages.Play.InfiniteScroll
{
    /// <summary>
    /// Play's music as one long strip scrolling past the time band: each engraved thing is an element of the renderer's
    /// document, placed where the engraver put it and tagged with its beat. It also holds a score open for preview, a page
    /// (a screen's width of measures) at a time.
    /// </summary>
    public class InfiniteScrollViz : PlayVisualization
    {
        [SerializeField] public MusicRenderer Renderer;

        /// <summary>
        /// Kept in placement order; cleared whenever the content is cleared, so it always matches
        /// what the renderer holds.
        /// </summary>
        private readonly List<(VisualElement Element, long Beat, float X)> _engraved = new();
        private ScoreEngraver _previewEngraver;
        private ScorePart _previewPart;
        /// <summary>
        /// The beat of the last placed element, used for glyphs and paths that carry no note.
        /// </summary>
        private long _lastBeat;

        public MusicRenderer MusicContainer => Renderer;

        public List<PreviewWindow> PreviewWindows { get; } = new();

        protected override bool IsPreviewing => _previewEngraver != null;

        public override IEngravedContainer EngraveContainer(EngravingStyle style, string uuid, ZPoint pos, ZSize size, IConstrainedBeatSpan range,
            IEngravedContainer existing, IEngravedContainer parentContainer, GradedObject grade)
        {
            Root = Renderer;
            // Engraved implements every engraved interface, so any element made here is handed
            // back as it is rather than placed twice.
            if (existing is Engraved same) return same;
            if (parentContainer == null)        // a part's container starts the music anew; a nested one keeps it
            {
                Renderer.Content.Clear();
                _engraved.Clear();
            }
            // A container is tagged with the first beat of its range, so the beat-range hiding
            // treats it like the notes it starts with.
            var element = Place(new VisualElement { name = uuid }, pos, range.BeatNumber);
            element.style.width = size.Width;
            element.style.height = size.Height;
            element.AddToClassList(style == EngravingStyle.Part ? "part" : "staff");
            return new Engraved(element);
        }

        public override IEngravedGlyph EngraveGlyph(EngraverOptions opts, GlyphName glyphName)
        {
            // A note without a pitch gets an empty label.
            var glyph = new Label(glyphName == GlyphName.Rest ? "rest" : opts.Note?.Pitch?.ToString() ?? "") { name = "glyph" };
            glyph.AddToClassList(glyphName == GlyphName.Rest ? "rest" : "notehead");
            return new Engraved(Place(glyph, opts.Position, opts.Note?.BeatNumber ?? _lastBeat));
        }

        public override IEngravedLine EngraveLine(EngraverOptions opts)
        {
            // A line with no note falls on beat 0, which ShowPreviewPage's framing rule keeps
            // shown anyway.
            var line = Place(new VisualElement { name = "line" }, opts.Position, opts.Note?.BeatNumber ?? 0);
            line.style.width = opts.Length;
            line.style.height = 1f;
            return new Engraved(line);
        }

        public override IEngravedPath EngravePath(EngraverOptions opts, ZPath path)
        {
            var first = path.Points.First();
            var element = Place(new VisualElement { name = "path" }, first, opts.Note?.BeatNumber ?? _lastBeat);
            // Width runs from the first point to the rightmost point, and height is the largest
            // vertical distance from the first point. Both are at least 1 pixel, so a flat or
            // single-point path still takes up space.
            element.style.width = System.Math.Max(1f, path.Points.Max(p => p.X) - first.X);
            element.style.height = System.Math.Max(1f, path.Points.Max(p => System.Math.Abs(p.Y - first.Y)));
            return new Engraved(element);
        }

        /// <summary>
        /// Text is tagged beat 0 and does not update _lastBeat's meaning for notes beyond that
        /// call.
        /// </summary>
        public override IEngravedText EngraveText(EngraverOptions opts, string text) =>
            new Engraved(Place(new Label(text) { name = "text" }, opts.Position, 0));

        private VisualElement Place(VisualElement element, ZPoint at, long beat)
        {
            _lastBeat = beat;
            element.userData = beat;
            // Ignored for picking, so engraved elements never take pointer events from the
            // controls above them.
            element.pickingMode = PickingMode.Ignore;
            element.style.position = Position.Absolute;
            element.style.left = at.X;
            element.style.top = at.Y;
            Renderer.Content.Add(element);
            _engraved.Add((element, beat, at.X));
            return element;
        }

        /// <summary>Engraves the score for preview; its pages are a screen's width of measures each. Returns that width.</summary>
        public float BeginPreview(ScoreEngraver engraver, ScreenBand band)
        {
            gameObject.SetActive(true);
            Renderer.gameObject.SetActive(true);
            _previewEngraver = engraver;
            // Uses the part played by the engraver's instrument, or else the first part.
            _previewPart = engraver.Score.Parts.FirstOrDefault(p => p.Instrument == engraver.Options.Instrument) ?? engraver.Score.Parts.First();
            // Engraving calls back into the Engrave methods above, which fills _engraved before
            // the pages are measured.
            engraver.Engrave(this, _previewPart);
            float viewport = Screen.width;
            PreviewWindows.Clear();
            // Page breaks fall only on measure starts of the first staff. With no staff there are
            // no pages.
            var starts = _previewPart.Staves.FirstOrDefault()?.Measures.Select(m => m.BeatNumber).Distinct().OrderBy(b => b).ToList() ?? new List<long>();
            long End(int measure) => measure + 1 < starts.Count ? starts[measure + 1] : _previewPart.BeatDuration;
            float Width(long from, long to) => engraver.PositionOfBeat(_previewPart, to) - engraver.PositionOfBeat(_previewPart, from);
            for (var i = 0; i < starts.Count;)
            {
                var last = i;
                // Each page takes measures for as long as their width fits the screen, and always
                // takes at least one. For example, with 400-pixel measures and a 1000-pixel
                // screen, a page holds two measures, since three would need 1200 pixels.
                while (last + 1 < starts.Count && Width(starts[i], End(last + 1)) <= viewport)
                    last++;
                PreviewWindows.Add(new PreviewWindow(starts[i], End(last)));
                i = last + 1;
            }
            return viewport;
        }

        /// <summary>Shows one page: the engraved things in its ticks. Returns how many notes and rests it has and how many are on screen.</summary>
        public (int Issued, int Drawn) ShowPreviewPage(PreviewWindow window)
        {
            JumpToBeat(window.BeatStart);
            int issued = 0, drawn = 0;
            var left = _previewEngraver.PositionOfBeat(_previewPart, window.BeatStart);
            foreach (var (element, beat, x) in _engraved)
            {
                // Lines, text and top-level part containers frame every page and stay shown
                // whatever their beat.
                var framing = element.name is "line" or "text" || element.parent == Renderer.Content && element.ClassListContains("part");
                var shown = framing || (beat >= window.BeatStart && beat < window.BeatEnd);
                element.SetDisplayVisible(shown);
                if (framing || !shown || element.name != "glyph") continue;
                issued++;
                // A glyph is counted as drawn when its X, measured from the page's first beat,
                // falls within the screen's width.
                if (x - left >= 0 && x - left <= Screen.width) drawn++;
            }
            return (issued, drawn);
        }

        /// <summary>Places the strip in the band; null without a band to place it in.</summary>
        public string FitPreview(float top, float bottom, PreviewWindow window)
        {
            if (bottom <= top) return null;
            // Only the vertical position changes. MusicRenderer.Update copies the anchored
            // position to the content every frame.
            Renderer.RectTransform.anchoredPosition = new Vector2(Renderer.RectTransform.anchoredPosition.x, top);
            return $"band {top:0}-{bottom:0}, beats {window.BeatStart}-{window.BeatEnd}";
        }

        protected override Vector2 GetBeatPosition(long beat) =>
            IsPreviewing ? new Vector2(-_previewEngraver.PositionOfBeat(_previewPart, beat), 0) : base.GetBeatPosition(beat);

        public void EndPreview()
        {
            _previewEngraver = null;
            _previewPart = null;
            PreviewWindows.Clear();
            Renderer.Content.Clear();
            _engraved.Clear();
            ReleaseSession();
        }

        private sealed class Engraved : IEngravedContainer, IEngravedGlyph, IEngravedLine, IEngravedPath, IEngravedText
        {
            public Engraved(VisualElement element)
            {
                Element = element;
            }

            public VisualElement Element { get; }
        }
    }
}
