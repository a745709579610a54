namespace Lib
{
    /// <summary>Something about where the app runs that the musician should know, shown once at the start.</summary>
    public record CompatibilityNotice(string Key, string Title, string Body);
}
