/*
 * Shows an attempt's grade as labels for accuracy, timing and notes hit. Each render clears the
 * root first, so the root stays empty when there is no attempt or the attempt has no grade.
 */
using IZ.Core.Contexts;
using Lib.Behaviours;
using UnityEngine.UIElements;
using Veldetro.Core.Grading.Graded;
using Veldetro.Core.Grading.Gradings;

namespace Components.Skills
{
    /// <summary>An attempt's grade: accuracy, timing and notes hit.</summary>
    public class AttemptScoreController : TuneUiItemController<GradedAttempt>
    {
        public AttemptScoreController(IZContext context, VisualElement root) : base(context, root)
        {
        }

        public override void RenderData()
        {
            Root.Clear();
            if (ItemData?.Grade is not { } grade) return;
            Root.Add(new Label($"Accuracy {Bips.BipPct(grade.Accuracy, 0)}%") { name = "attemptAccuracy" });
            Root.Add(new Label($"Timing {Bips.BipPct(grade.Timing, 0)}%") { name = "attemptTiming" });
            // For example, it shows "12/20 notes" when 12 of 20 notes were hit.
            Root.Add(new Label($"{grade.NotesHit}/{grade.NoteCount} notes") { name = "attemptNotes" });
        }
    }
}
