/*
 * Builds the play page's label, grade, beat and pause controls on first use and keeps them
 * current. Each public update method calls OnEnable first, so an update that arrives before the
 * component is enabled still finds its controls created. The pause button flips only the user's
 * pause source and leaves other sources as they are.
 */
using System.Linq;
using Components.Pausing;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Gradings;

namespace Pages.Play
{
    /// <summary>The controls over play: what is played, how it goes, the metronome's beat, and pause.</summary>
    public class PlayUI : TuneUiBehaviour
    {
        private Label _attempt, _grade, _beat;
        private Button _pause;

        private void OnEnable()
        {
            // The null check lets OnEnable run many times, from enables or from the update
            // methods, without adding the controls to Root twice.
            if (_attempt != null) return;
            _attempt = new Label { name = "attemptText" };
            _grade = new Label { name = "grade" };
            _beat = new Label { name = "metronomeBeat" };
            _pause = new Button(() => Tune.AppFlow.SetPausedBy(PauseSource.User, !Tune.AppFlow.IsPausedBy(PauseSource.User))) { name = "pauseBtn", text = "Pause" };
            Root.Add(_attempt);
            Root.Add(_grade);
            Root.Add(_beat);
            Root.Add(_pause);
        }

        public void UpdateGrade(Grader grader)
        {
            OnEnable();
            var attempt = grader.CurrentAttempt;
            _attempt.text = attempt?.AttemptText ?? "";
            // Counts every graded note across all marks and how many were hit; with no current
            // attempt both counts are 0 and the grade label is cleared.
            var notes = attempt?.AllMarks.Sum(m => m.GradedNotes.Count) ?? 0;
            var hit = attempt?.AllMarks.Sum(m => m.GradedNotes.Count(n => n.IsHit)) ?? 0;
            _grade.text = attempt == null ? "" : $"{hit} of {notes} notes, {attempt.Extras.Count} extra";
        }

        public void OnPauseState(PauseSource state, PauseSource source, PauseSource old)
        {
            OnEnable();
            // Only the user's flag decides the label, so while another source holds the pause the
            // button still reads Pause.
            _pause.text = state.HasFlag(PauseSource.User) ? "Resume" : "Pause";
        }

        public void ShowMetronomeBeat(int beat, int numerator, int denominator)
        {
            OnEnable();
            // The beat is zero-based, so beat 0 in 4/4 shows "1/4"; the denominator is not shown.
            _beat.text = $"{beat + 1}/{numerator}";
        }
    }
}
