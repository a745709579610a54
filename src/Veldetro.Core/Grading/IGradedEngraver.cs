/*
 * Declares the calls a view of graded play receives. The Engrave calls build the drawn music: a
 * container per span of beats that holds glyphs, lines, paths and text, closed by CloseContainer
 * and finished by FinishEngraving. The On calls cover the stages of a grading session: its start,
 * each attempt's start, incremental grades, goal, finish and server result, and the session's end.
 * The calls returning ZTask can be awaited.
 */
using IZ.Core.Utils.Drawing;
using Veldetro.Core.Engraving;
using Veldetro.Core.Engraving.Engravings;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Recording;
using Veldetro.Core.Time;

namespace Veldetro.Core.Grading;

/// <summary>Shows graded play: the engraved music (drawn through the Engrave calls) and each step of the grading.</summary>
public interface IGradedEngraver {
	void Prepare(bool debug);
	IEngravedContainer EngraveContainer(EngravingStyle style, string uuid, ZPoint pos, ZSize size, IConstrainedBeatSpan range,
		IEngravedContainer existing, IEngravedContainer parentContainer, GradedObject grade);
	IEngravedGlyph EngraveGlyph(EngraverOptions opts, GlyphName glyphName);
	IEngravedLine EngraveLine(EngraverOptions opts);
	IEngravedPath EngravePath(EngraverOptions opts, ZPath path);
	IEngravedText EngraveText(EngraverOptions opts, string text);
	void CloseContainer(IEngravedContainer container, bool done);
	void FinishEngraving();
	void EngraveExtraNote(ZPoint pos);

	ZTask OnSessionBegan(Grader grader);
	ZTask OnAttemptBeginning(Grader grader, GradedAttempt attempt);
	void OnGradeUpdated(Grader grader, IncrementalGrade? grade, bool graded);
	ZTask OnGoalComplete(Grader grader, GradedAttempt attempt);
	void OnAttemptFinished(Grader grader, GradedAttempt attempt);
	void OnAttemptGraded(Grader grader, GradingResult result);
	ZTask OnSessionEnded(Grader grader);

	/// <summary>True when the key is not for grading (the engraver took it).</summary>
	bool OnNotePressRelease(PlayedNote note, bool pressed, params PlayedNote[] pressedNotes);
}
