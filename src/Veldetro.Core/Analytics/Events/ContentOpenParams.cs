namespace Veldetro.Core.Analytics.Events;

/// <summary>Content opened from a recommendation or a list.</summary>
public class ContentOpenParams {
	public string ContentType { get; set; } = "";
	public string ContentId { get; set; } = "";
	public string Source { get; set; } = "";
	public int Slot { get; set; }
	public string? PolicyVersion { get; set; }
}
