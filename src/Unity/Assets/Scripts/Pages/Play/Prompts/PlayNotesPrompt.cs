using System.Linq;
using System.Threading.Tasks;
using Lib.Behaviours;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.Prompts;
using Veldetro.Core.Recording;

namespace Pages.Play.Prompts
{
    public class PlayNotesPrompt: TuneBehaviour, IPlayPrompt
    {
        /// <summary>
        /// Shows the hints synchronously, so the returned task is always already complete.
        /// </summary>
        public Task ShowPrompt(Grader grader)
        {
            var attempt = grader.CurrentAttempt;
            if (attempt.Options.IsImprov)
            {
                // Improv: hint the safe notes of the current bar and the next one.
                var bar = BarNumber(attempt);
                Tune.AppFlow.VirtualKeyboard.ShowImprovHintNotes(
                    attempt.Timer.CurrentKeySignature,
                    attempt.GetSafeNotes(bar).ToArray(),
                    attempt.GetSafeNotes(bar + 1).ToArray());
                return Task.CompletedTask;
            }
            // Otherwise hint the pitches of the notes the timer has pending marks for.
            var grade = attempt.LastGrade;
            // Pitches from every pending mark are flattened into one array without removing
            // duplicates.
            Tune.AppFlow.VirtualKeyboard.ShowHintNotes(grade.Attempt.Timer.CurrentKeySignature,
                grade.Attempt.Timer.PendingMarks.Values.SelectMany(n => n)
                    .Select(n => n.ExpectedNote.Pitch)
                    .ToArray());
            return Task.CompletedTask;
        }

        /// <summary>
        /// The bar the timer is in, measured by the first tempo's bar length.
        /// </summary>
        private static int BarNumber(GradedAttempt attempt)
        {
            // Only the first tempo is used, so bars after a tempo change may be counted with the
            // wrong length.
            var measureBeats = attempt.ExpectedScorePart.GetTempo(0).MeasureBeatDuration;
            // A zero or negative bar length would make the division meaningless, so bar 0 is used.
            if (measureBeats <= 0) return 0;
            var beat = attempt.Timer.CurrentBeat;
            // A negative beat is clamped so the result is never below bar 0. With 4 beats a bar,
            // beat 9.5 gives bar 2.
            if (beat < 0) beat = 0;
            return (int)(beat / measureBeats);
        }

        public void HidePrompt()
        {
            Tune.AppFlow.VirtualKeyboard.ClearHintNotes();
        }

        public bool OnNotePressRelease(PlayedNote note, bool pressed, params PlayedNote[] pressedNotes)
        {
            return false;
        }

        public string ScreenName => "Hint";
    }
}
