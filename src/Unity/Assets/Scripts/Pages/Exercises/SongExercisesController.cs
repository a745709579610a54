/*
 * Shows a song's title and hands its scores to a card grid bound to the scores list view.
 * RenderData redraws both from ItemData, which must be set before it runs.
 */
using System.Linq;
using Components.CardGrid;
using Cysharp.Threading.Tasks;
using UnityEngine.UIElements;
using Veldetro.Core.Sitemap.Exercises;
using Veldetro.Core.Songs.Seeds.Stubs;

namespace Pages.Exercises
{
    /// <summary>A play-along song: a card per score; a card plays its score.</summary>
    public class SongExercisesController : ExercisesScreenSubPageController<SongExercisesPage>
    {
        private readonly CardGridController<ScoreStub> _scores;

        public SongExercisesController(ExercisesScreen screen, VisualElement root) : base(screen, root)
        {
            _scores = new CardGridController<ScoreStub>(screen, Q<ListView>("scores"));
        }

        public SongStub ItemData { get; set; }

        public override void RenderData()
        {
            base.RenderData();
            Q<Label>("songTitle").text = ItemData?.Title ?? "";
            // The scores are wrapped in an already finished task. With no song the title is empty
            // and the grid receives an empty list.
            _scores.Load(() => UniTask.FromResult(ItemData?.Scores.ToList() ?? new())).Forget();
        }
    }
}
