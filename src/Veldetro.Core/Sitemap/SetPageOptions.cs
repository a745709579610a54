namespace Veldetro.Core.Sitemap;

/// <summary>How a page the app shows is recorded.</summary>
public class SetPageOptions
{
    /// <summary>Whether the page is kept as the one to restore on the next start.</summary>
    public bool Save { get; set; } = true;
}
