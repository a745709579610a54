/*
 * Sums seconds over the part's tempos sorted by tick, each span cut at the next tempo or at the
 * target tick.
 */
using System.Linq;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Scores.Changes;

namespace Veldetro.Core.Time;

/// <summary>Converts a part's ticks to seconds through its tempo changes.</summary>
public static class BeatToTime
{
    public static decimal GetTimeOfBeatNumber(ScorePart part, long beat)
    {
        decimal seconds = 0;
        var tempos = part.Tempos.OrderBy(t => t.BeatNumber).ToList();
        // Ticks before the first tempo add nothing. With tempos at 0 and 960, tick 1440 sums 0-960
        // at the first tempo, then 960-1440 at the second.
        for (int i = 0; i < tempos.Count && tempos[i].BeatNumber < beat; i++)
        {
            long end = i + 1 < tempos.Count ? System.Math.Min(beat, tempos[i + 1].BeatNumber) : beat;
            seconds += (end - tempos[i].BeatNumber) / tempos[i].TicksPerBeat * tempos[i].TimePerBeat;
        }
        return seconds;
    }

    public static ScoreTempo GetTempoAtBeatNumber(ScorePart part, long beat) => part.GetTempoAtBeatNumber(beat);
}
