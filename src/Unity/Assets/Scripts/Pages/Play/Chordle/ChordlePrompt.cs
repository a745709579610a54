/*
 * Turns an attempt's chunk into a chord target: the pitch classes of the expected part's notes on
 * the chunk's beat. Presses and releases update a set of held keys. The prompt is solved when the
 * held keys' pitch classes equal the target exactly, and every grade update counts as a guess.
 * BeginAttempt resets this state and shows the prompt, EndAttempt writes the result while the
 * attempt is active, and HidePrompt deactivates it without a result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Gradings;
using Veldetro.Core.Grading.PracticePlanning;
using Veldetro.Core.Grading.Prompts;
using Veldetro.Core.Recording;

namespace Pages.Play.Chordle
{
    /// <summary>Find the chord: the player holds keys until they sound the chord of the music at the attempt's chunk
    /// (its pitch classes), each graded press counting as a guess.</summary>
    public class ChordlePrompt : TuneUiBehaviour, IPlayPrompt
    {
        /// <summary>
        /// _held stores the MIDI numbers of keys currently down, while _target stores pitch classes
        /// from 0 to 11.
        /// </summary>
        private readonly HashSet<int> _held = new();
        private HashSet<int> _target = new();

        public string ScreenName => "Chordle";
        public bool IsActive { get; private set; }
        public bool ShowKeyboard => IsActive && !Solved;
        public bool Solved { get; private set; }
        public int Guesses { get; private set; }

        private Label Text => Root.Q<Label>("chordleText") ?? AddText();

        private Label AddText()
        {
            var text = new Label { name = "chordleText" };
            Root.Add(text);
            return text;
        }

        public Task BeginAttempt(Grader grader, GradedAttempt attempt, ChordleChunk chunk)
        {
            // The pitch class is the MIDI number mod 12, so octave is ignored: MIDI 60, 64 and 67
            // give the target {0, 4, 7}. Notes without a pitch are skipped.
            _target = attempt.ExpectedScorePart.Notes.Where(n => n.BeatNumber == chunk.BeatNumber && n.Pitch != null)
                .Select(n => n.Pitch.Midi % 12).ToHashSet();
            _held.Clear();
            Solved = false;
            Guesses = 0;
            IsActive = true;
            IsHidden = false;
            Text.text = "Find the chord and play it";
            return Task.CompletedTask;
        }

        public Task ShowPrompt(Grader grader)
        {
            IsHidden = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Every grade update counts, right or wrong, so Guesses is the number of updates since
        /// BeginAttempt.
        /// </summary>
        public void OnGradeUpdated(Grader grader, IncrementalGrade grade) => Guesses++;

        public bool OnNotePressRelease(PlayedNote note, bool pressed, params PlayedNote[] pressedNotes)
        {
            if (pressed) _held.Add(note.Midi);
            else _held.Remove(note.Midi);
            // The sets must match exactly. Holding 48, 64, 67 and 72 gives {0, 4, 7} and solves
            // that target, but any extra key of another class does not. An empty target can never
            // be solved. The method returns false in every case.
            if (IsActive && !Solved && _target.Count > 0 && _held.Select(m => m % 12).ToHashSet().SetEquals(_target))
            {
                Solved = true;
                Text.text = "You found it!";
            }
            return false;
        }

        public Task EndAttempt(Grader grader, GradedAttempt attempt)
        {
            // Only an active attempt writes a result, so a second EndAttempt, or one after
            // HidePrompt, leaves the text unchanged.
            if (IsActive)
                Text.text = Solved ? $"Found in {Guesses} guesses" : "Not found this time";
            IsActive = false;
            return Task.CompletedTask;
        }

        public void HidePrompt()
        {
            IsActive = false;
            IsHidden = true;
        }
    }
}
