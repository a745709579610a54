/*
 * Lists the rhythm-training stage ids in order. Any id other than "eighths" is titled "Quarter
 * notes".
 */
using System.Collections.Generic;

namespace Veldetro.Core.Songs.Seeds.Exercises;

/// <summary>The stages of rhythm training, in order.</summary>
public static class RhythmTrainingSeed
{
    public static readonly IReadOnlyList<string> StageIds = new[] { "quarter-pulses", "eighths" };

    public static string TitleFor(string stageId) => stageId == "eighths" ? "Eighth notes" : "Quarter notes";
}
