using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Songs.Scores.Changes;

namespace Pages.Play
{
    /// <summary>The band where notes are played: as wide as the timing window, pulsing on each beat.</summary>
    public class TimeBandBehaviour : TuneUiBehaviour
    {
        /// <summary>Ticks per pixel at play's engraving scale (480 ticks, 80 pixels a beat).</summary>
        public const float TicksPerPixel = 6f;

        public int Beats { get; private set; }

        private VisualElement Band => Root.Q<VisualElement>("timeBand") ?? AddBand();

        private VisualElement AddBand()
        {
            var band = new VisualElement { name = "timeBand" };
            Root.Add(band);
            return band;
        }

        public void OnBeat(ScoreTempo tempo)
        {
            Beats++;
            Band.EnableInClassList("beat-even", Beats % 2 == 0);
        }

        /// <summary>Sizes the band to <paramref name="windowBeats"/> ticks at <paramref name="scale"/>.</summary>
        public void UpdateStyles(long windowBeats, float scale) => Band.style.width = windowBeats * scale / TicksPerPixel;
    }
}
