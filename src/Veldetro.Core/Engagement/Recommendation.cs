namespace Veldetro.Core.Engagement;

public enum RecommendationKind {
	Playable,
}

/// <summary>Something the server suggests playing next, and the link that opens it.</summary>
public class Recommendation {
	public RecommendationKind Kind { get; set; }
	public string ContentId { get; set; } = "";
	public string Title { get; set; } = "";
	public string? Reason { get; set; }
	public string Path { get; set; } = "";

	/// <summary>Its place in the list it was given in (from 1).</summary>
	public int Slot { get; set; }

	/// <summary>The version of the rule that chose it.</summary>
	public string PolicyVersion { get; set; } = "";
}
