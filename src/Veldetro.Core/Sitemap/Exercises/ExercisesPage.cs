using System.Collections.Generic;
using System.Linq;
using Veldetro.Core.Songs.Seeds.Stubs;
using Veldetro.Core.TuneLib;

namespace Veldetro.Core.Sitemap.Exercises;

/// <summary>A sub page of the exercises.</summary>
public abstract class ExercisesSubPage : TuneSubPage
{
    protected ExercisesSubPage(TuneSitePage page) : base(page) { }
}

/// <summary>The list of exercises ("exercises", no sub page named).</summary>
public class BrowseExercisesPage : ExercisesSubPage
{
    public BrowseExercisesPage(TuneSitePage page) : base(page) { }
    public override string Path => "";
    public override string Title => "Exercises";
}

/// <summary>One exercise song ("exercises/SONG_ID").</summary>
public class SongExercisesPage : ExercisesSubPage
{
    public SongExercisesPage(TuneSitePage page, SongStub data) : base(page)
    {
        Data = data;
    }

    public SongStub Data { get; }
    public override string Path => Data.Id;
    public override string Title => Data.Title;
}

/// <summary>The exercises: a sub page per exercise song; the bare link shows the list.</summary>
public class ExercisesPage : TuneSitePage<ExercisesSubPage>
{
    public ExercisesPage()
    {
        SubPages = ExercisesSeed.All.SelectMany(s => s.Songs).Select(song => (TuneSubPage)new SongExercisesPage(this, song)).Prepend(new BrowseExercisesPage(this)).ToList();
    }

    public override string Path => "exercises";
    public override string Title => "Exercises";
    public override TuneSiteCategory Category => TuneSiteCategory.Exercises;
    public override IReadOnlyList<TuneSubPage> SubPages { get; }
    protected override ExercisesSubPage? DefaultSubPage => null;
}

/// <summary>The titles of the exercise hubs.</summary>
public record HubScreen(string Title, string Subtitle);

public static class HubScreens
{
    public static readonly HubScreen Exercises = new("Piano exercises", "Play along on your keyboard or the on-screen piano");
    public static readonly HubScreen NoInstrumentRequired = new("No instrument required", "Train your ear, your rhythm and your reading anywhere");
}
