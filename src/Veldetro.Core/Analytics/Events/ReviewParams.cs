namespace Veldetro.Core.Analytics.Events;

/// <summary>A listening (review) of a playable.</summary>
public class ReviewParams {
	public string ContentId { get; set; } = "";
	public double Minutes { get; set; }
}
