using System;
using System.Linq;
using IZ.Core.Contexts;
using IZ.Core.Utils.Drawing;
using Veldetro.Core.Grading;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Time;

namespace Veldetro.Core.Engraving;

/// <summary>
/// A plain engraver: each staff is five lines, each note a notehead (with a stem) placed by its beat across and its
/// pitch up, each rest a rest glyph, each measure a bar line; the title above.
/// </summary>
public class ScoreEngraver {
	public const float StaffLineGap = 8f;

	public ScoreEngraver(IZContext context, Score score, EngravingOptions options) {
		Context = context;
		Score = score;
		Options = options;
	}

	public IZContext Context { get; }
	public Score Score { get; }
	public EngravingOptions Options { get; }

	/// <summary>Pixels from the part's start to <paramref name="beat"/>.</summary>
	public float PositionOfBeat(ScorePart part, long beat) =>
		(float)(beat / part.GetTempo(0).TicksPerBeat) * Options.PixelsPerBeat;

	/// <summary>Engraves <paramref name="part"/> into <paramref name="target"/>.</summary>
	public void Engrave(IGradedEngraver target, ScorePart part) {
		target.Prepare(false);
		var width = PositionOfBeat(part, part.BeatDuration);
		var container = target.EngraveContainer(EngravingStyle.Part, part.Id, new ZPoint(0, 0),
			new ZSize(width, Options.StaffHeight * Math.Max(1, part.Staves.Count)), new BeatSpan(0, part.BeatDuration), null!, null!, null!);
		target.EngraveText(new EngraverOptions { Container = container, Position = new ZPoint(0, -24) }, Score.Title);
		foreach (var (staff, index) in part.Staves.Select((s, i) => (s, i))) {
			var top = index * Options.StaffHeight + Options.StaffHeight / 2 - 2 * StaffLineGap;
			for (var line = 0; line < 5; line++)
				target.EngraveLine(new EngraverOptions { Container = container, Position = new ZPoint(0, top + line * StaffLineGap), Length = width });
			foreach (var measure in staff.Measures) {
				var x = PositionOfBeat(part, measure.BeatNumber);
				target.EngravePath(new EngraverOptions { Container = container }, new ZPath(new ZPoint(x, top), new ZPoint(x, top + 4 * StaffLineGap)));
				foreach (var note in measure.Marks.SelectMany(m => m.Notes))
					EngraveNote(target, container, part, note, index * Options.StaffHeight + Options.StaffHeight / 2, staff.Number);
			}
		}
		target.CloseContainer(container, true);
		target.FinishEngraving();
	}

	private void EngraveNote(IGradedEngraver target, Engravings.IEngravedContainer container, ScorePart part, Note note, float middle, int staff) {
		var x = PositionOfBeat(part, note.BeatNumber);
		if (note.Pitch == null || note.Flags.HasFlag(NoteFlag.Rest)) {
			target.EngraveGlyph(new EngraverOptions { Container = container, Position = new ZPoint(x, middle), Note = note }, GlyphName.Rest);
			return;
		}
		// The staff's middle line is B4 for the first staff, D3 for the second.
		var y = middle - (note.Pitch.Midi - (staff == 1 ? 71 : 50)) * Options.PixelsPerSemitone;
		target.EngraveGlyph(new EngraverOptions { Container = container, Position = new ZPoint(x, y), Note = note }, GlyphName.NoteheadBlack);
		target.EngravePath(new EngraverOptions { Container = container, Note = note }, new ZPath(new ZPoint(x + 6, y), new ZPoint(x + 6, y - 28)));
	}
}
