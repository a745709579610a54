/*
 * Runs a note-naming drill over one song. The notes come from the first part of the first score,
 * and only those whose MIDI pitch has a described staff place are kept; they are then shuffled
 * with a seeded random. Each letter button grades the current note by its step letter, counts
 * right answers and moves on. Once every note has been asked, the prompt shows the score. A round
 * restarts whenever the page becomes visible, and ApplyLaunch forces this by hiding the page when
 * the query changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Exercises;
using Veldetro.Core.Sitemap.Exercises;
using Veldetro.Core.Songs.Scores;
using Veldetro.Core.Songs.Seeds.Stubs;

namespace Pages.Exercises
{
    /// <summary>Sight reading: each note of the song's score is described by its place on the treble staff and named by
    /// its letter; a round asks every note once (in an order drawn from the launch's seed).</summary>
    public class SightReadingController : ExercisesScreenSubPageController<SongExercisesPage>
    {
        /// <summary>
        /// Only these eight MIDI pitches are ever asked. Any other note, such as 61 or 74, is
        /// dropped from the round.
        /// </summary>
        private static readonly Dictionary<int, string> Places = new()
        {
            [60] = "on a ledger line below the staff", [62] = "just below the staff", [64] = "on the bottom line", [65] = "in the first space",
            [67] = "on the second line", [69] = "in the second space", [71] = "on the middle line", [72] = "in the third space",
        };

        private readonly Label _prompt = new() { name = "readingPrompt" }, _feedback = new() { name = "readingFeedback" };
        private List<Note> _notes = new();
        /// <summary>
        /// _index is the note being asked and _right the number answered correctly; both are reset
        /// at the start of each round.
        /// </summary>
        private int _index, _right;
        private string _launchQuery;

        public SightReadingController(ExercisesScreen screen, VisualElement root) : base(screen, root)
        {
            var answers = new VisualElement { name = "readingAnswers" };
            foreach (var letter in "CDEFGAB")
                answers.Add(new Button(() => Answer(letter)) { name = "answer-" + letter, text = letter.ToString() });
            Root.Add(_prompt);
            Root.Add(answers);
            Root.Add(_feedback);
            ComposePortable(ExerciseDefinition.SightReading);
        }

        public SongStub ItemData { get; set; }

        /// <summary>The link's query; another one while the page shows starts its round as the page shows again.</summary>
        public void ApplyLaunch(string query)
        {
            // Hiding the page first means the new query is in place when it shows again, so the
            // next round uses the new seed.
            if (IsVisible && query != _launchQuery) IsVisible = false;
            _launchQuery = query;
        }

        protected override void OnBecameVisible()
        {
            base.OnBecameVisible();
            // When ParseSeed gives null, the tick count seeds the shuffle, so only a link carrying
            // a seed gives a repeatable order.
            var random = new Random(ExercisePreparation.ParseSeed(_launchQuery) ?? Environment.TickCount);
            // Shuffles by sorting on one random draw per note. With no song the round is empty and
            // the prompt goes straight to "0 of 0 right".
            _notes = ItemData?.Scores.First().Data.Parts.First().Notes.Where(n => n.Pitch != null && Places.ContainsKey(n.Pitch.Midi))
                .OrderBy(_ => random.Next()).ToList() ?? new();
            (_index, _right) = (0, 0);
            _feedback.text = "";
            Ask();
        }

        /// <summary>
        /// The prompt is one-based: with 5 notes and _index 2 it reads "Note 3 of 5". Once _index
        /// reaches the count, the result line replaces the question.
        /// </summary>
        private void Ask() => _prompt.text = _index < _notes.Count
            ? $"Note {_index + 1} of {_notes.Count}: the note {Places[_notes[_index].Pitch.Midi]}. Which is it?"
            : $"Round complete: {_right} of {_notes.Count} right.";

        private void Answer(char letter)
        {
            // Presses after the last note are ignored, so _right can never exceed the number of
            // notes.
            if (_index >= _notes.Count) return;
            var pitch = _notes[_index].Pitch;
            // Only the step letter is compared, and the feedback prints the full pitch.
            var right = pitch.Step == letter;
            if (right) _right++;
            _feedback.text = right ? $"Yes, {pitch}." : $"No: it was {pitch}.";
            _index++;
            Ask();
        }
    }
}
