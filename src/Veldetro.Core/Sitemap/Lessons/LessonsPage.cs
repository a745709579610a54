namespace Veldetro.Core.Sitemap.Lessons;

/// <summary>A lesson ("lessons/{id}"): its text and its challenges to play.</summary>
public class LessonsPage : TuneSitePage
{
    public override string Path => "lessons";
    public override string Title => "Lessons";
    public override TuneSiteCategory Category => TuneSiteCategory.Lessons;
}
