/*
 * Builds what backs a part. With the other-parts style, it holds the other parts' names and
 * sounded notes, sorted by start tick. Otherwise it is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Scores;

namespace Veldetro.Core.Sounds.Backing;

/// <summary>What backs a part: with <see cref="BackingStyles.OtherParts"/> the score's other parts (their roles, their notes).</summary>
public class BackingPlan {
	public BackingSettings Settings { get; private init; } = new();
	public List<string> Roles { get; private init; } = new();
	public List<Note> Notes { get; private init; } = new();

	public static BackingPlan For(Score score, ScorePart part, BackingSettings settings) {
		// A part is excluded if it is the same object or shares the played part's Id.
		var others = settings.StyleId == BackingStyles.OtherParts ? score.Parts.Where(p => p != part && p.Id != part.Id).ToList() : new List<ScorePart>();
		// Rests and pitchless notes are dropped because BackingSequencer reads each note's Midi.
		return new BackingPlan {
			Settings = new BackingSettings { StyleId = settings.StyleId },
			Roles = others.Select(p => p.Name).ToList(),
			Notes = others.SelectMany(p => p.Notes).Where(n => n.Pitch != null && !n.Flags.HasFlag(NoteFlag.Rest)).OrderBy(n => n.BeatNumber).ToList(),
		};
	}
}
