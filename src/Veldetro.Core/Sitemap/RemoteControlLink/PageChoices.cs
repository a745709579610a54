namespace Veldetro.Core.Sitemap.RemoteControlLink;

/// <summary>A pager button of the score preview, as a remote-control link names it.</summary>
public enum PageChoices
{
    Previous,
    Next,
}
