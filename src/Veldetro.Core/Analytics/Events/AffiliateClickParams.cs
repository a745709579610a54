namespace Veldetro.Core.Analytics.Events;

/// <summary>A product link on a page followed.</summary>
public class AffiliateClickParams {
	public string ContentId { get; set; } = "";
	public string EntryPath { get; set; } = "";
}
