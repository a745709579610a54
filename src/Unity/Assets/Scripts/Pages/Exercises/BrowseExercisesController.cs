/*
 * Shows the seeded exercise songs in two card grids. Songs that have an exercise kind go to the
 * "portableSongs" list, and the rest go to the "songs" list. Loading runs when the page becomes
 * visible while Songs is still empty. Both grids then filter one flattened list and load at the
 * same time.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.TuneLib;
using Veldetro.Core.Sitemap.Exercises;
using UnityEngine.UIElements;

namespace Pages.Exercises;

public class BrowseExercisesController : ExercisesScreenSubPageController<BrowseExercisesPage> {
    private readonly Components.CardGrid.CardGridController<SongStub> _songSections;
    private readonly Components.CardGrid.CardGridController<SongStub> _portableSections;

    public List<SongStub> Songs { get; private set; } = [];
    public BrowseExercisesController( ExercisesScreen screen, VisualElement root ) : base( screen, root ) {
        _portableSections = new Components.CardGrid.CardGridController<SongStub>( screen, Q<ListView>( "portableSongs" ) ) {
            FitsContent = true
        };
        _songSections = new Components.CardGrid.CardGridController<SongStub>( screen, Q<ListView>( "songs" ) ) {
            FitsContent = true
        };
    }

    private UniTask LoadExercises() {
        // Songs is set before either grid finishes, so a visibility event that arrives during
        // loading does not start a second load. If the seed has no songs, Songs stays empty and
        // every visibility event loads again.
        var all = ExercisesSeed.All.SelectMany( s => s.Songs ).ToList(); Songs = all;
        return UniTask.WhenAll(
            _portableSections.Load( async () => { await UniTask.Delay(10); return all.Where( s => s.ExerciseKind != ExerciseKind.None ).ToList(); } ),
            _songSections.Load( async () => { await UniTask.Delay(10); return all.Where( s => s.ExerciseKind == ExerciseKind.None ).ToList(); } ) );
    }

    protected override void OnBecameVisible() {
        base.OnBecameVisible();
        if ( !Songs.Any() ) LoadExercises().Forget();
    }
}
