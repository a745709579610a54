/*
 * Hosts the exercises section. InflateUI fills the browse card labels and creates five sub-page
 * controllers on named elements. SetCurrentSubPageVisible then shows exactly one of them per
 * navigation: a song sub-page picks its controller by the song's ExerciseKind, and no sub-page
 * shows the browse list. The two CreateController factories build card controllers whose picks
 * either navigate to a song's sub-page or play a score. InflateUI must run before
 * SetCurrentSubPageVisible, because the controller fields are only set there.
 */
using Components.CardGrid;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Veldetro.Core.Analytics;
using Veldetro.Core.Songs;
using Veldetro.Core.Sitemap;
using Veldetro.Core.Sitemap.Exercises;
using Veldetro.Core.Skills.Levels;
using Veldetro.Core.Songs.Seeds.Stubs;
using UnityEngine.UIElements;

namespace Pages.Exercises
{
    public class ExercisesScreen : TuneScreen<ExercisesSubPage>, IDataControllerFactory<SongStub,
         CardItemController<SongStub>>, IDataControllerFactory<ScoreStub, CardItemController<ScoreStub>>
    {
        private BrowseExercisesController _browseExercisesController;
        private SongExercisesController _songExercisesController;
        private SightReadingController _sightReadingController;
        private EarTrainingController _earTrainingController;
        private RhythmTrainingController _rhythmTrainingController;
        public override TuneSitePage<ExercisesSubPage> SitePage => Tune.Sitemap.GetPage<ExercisesPage>();

        public CardItemController<SongStub> CreateController(SongStub data)
        {
            // A card click hands the song to OnSelectedSong, which navigates or returns to the
            // root page.
            return new CardItemController<SongStub>(Context, data,
                OnSelectedSong);
        }
        public CardItemController<ScoreStub> CreateController(ScoreStub data)
        {
            // A score card starts playback of that score's id.
            return new CardItemController<ScoreStub>(Context, data,
                 OnSelectedScore);
        }

        protected override void SetCurrentSubPageVisible(TuneDeepLink deepLink)
        {
            // Rhythm and ear training each have their own controller, PlayAlong goes to the song
            // exercises list, and any other kind falls to sight reading; each branch hides the
            // other four controllers.
            if (SubPage is SongExercisesPage songPage)
            {
                var song = songPage.Data;
                if (song.ExerciseKind == ExerciseKind.RhythmTraining)
                {
                    // Rhythm training gets no launch query, unlike ear training and sight reading.
                    _rhythmTrainingController.ItemData = song;
                    _rhythmTrainingController.IsVisible = true;
                    _earTrainingController.IsVisible = false;
                    _sightReadingController.IsVisible = false;
                    _songExercisesController.IsVisible = false;
                    _browseExercisesController.IsVisible = false;
                }
                else if (song.ExerciseKind == ExerciseKind.EarTraining)
                {
                    _earTrainingController.ItemData = song;
                    // The query is applied before showing, so the ear-training controller can
                    // restart its round when the link changed.
                    _earTrainingController.ApplyLaunch(deepLink?.QueryString);
                    _earTrainingController.IsVisible = true;
                    _rhythmTrainingController.IsVisible = false;
                    _sightReadingController.IsVisible = false;
                    _songExercisesController.IsVisible = false;
                    _browseExercisesController.IsVisible = false;
                }
                else if (song.ExerciseKind != ExerciseKind.PlayAlong)
                {
                    _sightReadingController.ItemData = song;
                    _sightReadingController.ApplyLaunch(deepLink?.QueryString);
                    _sightReadingController.IsVisible = true;
                    _earTrainingController.IsVisible = false;
                    _rhythmTrainingController.IsVisible = false;
                    _songExercisesController.IsVisible = false;
                    _browseExercisesController.IsVisible = false;
                }
                else
                {
                    _songExercisesController.ItemData = song;
                    _songExercisesController.IsVisible = true;
                    _sightReadingController.IsVisible = false;
                    _earTrainingController.IsVisible = false;
                    _rhythmTrainingController.IsVisible = false;
                    _browseExercisesController.IsVisible = false;
                }
            }
            else if (SubPage == null)
            {
                _songExercisesController.IsVisible = false;
                _sightReadingController.IsVisible = false;
                _earTrainingController.IsVisible = false;
                _rhythmTrainingController.IsVisible = false;
                _browseExercisesController.IsVisible = true;
            }
            else
            {
                // Any other sub-page type leaves every controller's visibility as it was and only
                // logs its type name.
                Log.Warning("[EXERCISES] handle sub page: {type}", SubPage.GetType().Name);
            }
        }

        protected override void InflateUI()
        {
            // The browse card's two title and subtitle pairs are set here; the first title is
            // fixed text, and the others come from HubScreens.
            var browseCategoryElm = Q<VisualElement>("browseExercises");

            browseCategoryElm.Q<Label>("noInstrumentTitle").text = "No Instrument Required";
            browseCategoryElm.Q<Label>("noInstrumentSubtitle").text = HubScreens.NoInstrumentRequired.Subtitle;

            browseCategoryElm.Q<Label>("pianoTitle").text = HubScreens.Exercises.Title;
            browseCategoryElm.Q<Label>("pianoSubtitle").text = HubScreens.Exercises.Subtitle;

            _browseExercisesController = AddController(new BrowseExercisesController(this, browseCategoryElm));
            _songExercisesController = AddController(new SongExercisesController(this, Q<VisualElement>("playExercises")));
            _sightReadingController = AddController(new SightReadingController(this, Q<VisualElement>("sightReading")));
            // The ear-training constructor moves its own elements into the portable card layout
            // inside the earTraining element.
            _earTrainingController = AddController(new EarTrainingController(this, Q<VisualElement>("earTraining")));
            _rhythmTrainingController = AddController(new RhythmTrainingController(this, Q<VisualElement>("rhythmTraining")));

            // Only the browse controller is registered through AddSubPage.
            AddSubPage(_browseExercisesController);
        }

        private void OnSelectedScore(ScoreStub score)
        {
            PlayPlayableId(score.Id).Forget();
        }
       
        protected override async UniTask<TuneSubPage> GetSubPage(TuneDeepLink link)
        {
         // Deep-link resolution is left entirely to the base screen.
         return  await base.GetSubPage(link);
        }

        private void OnSelectedSong(SongStub song)
        {
            // A null song goes back to the exercises root; otherwise the pick is logged and the
            // song's sub-page opens. RenderData runs after either path.
            if (song != null)
            {
                TuneAnalytics.Current?.CtaSelect($"exercises/{song.Id}");
                Navigator.OpenPage<ExercisesPage, SongExercisesPage>(song.Id);
            }
            else
            {
                Navigator.OpenPage<ExercisesPage>();
            }
            RenderData();
        }

    }
}
