using System;
using System.Linq;

namespace Veldetro.Core.Analytics.Events;

/// <summary>A step of a page's PDF offer (offer opened, sign-up started, download started or failed).</summary>
public class PdfSignupParams {
	public string Stage { get; set; } = "";
	public string ActionId { get; set; } = "";
	public string? DesignId { get; set; }
	public string PageId { get; set; } = "";
	public string Surface { get; set; } = "";
	public string Entitlement { get; set; } = "";
	public int Attempt { get; set; }
	public string FlowId { get; set; } = "";

	/// <summary>"free" for a free PDF, "coins" for one paid in coins.</summary>
	public static string EntitlementFor(int coinCost) => coinCost > 0 ? "coins" : "free";

	public static string NewFlowId() => Guid.NewGuid().ToString("N");

	/// <summary>The name of a value that would carry personal data (an email address), or null when none does.</summary>
	public string? Secret() =>
		new (string Name, string? Value)[] { (nameof(ActionId), ActionId), (nameof(DesignId), DesignId), (nameof(PageId), PageId), (nameof(FlowId), FlowId) }
			.FirstOrDefault(v => v.Value?.Contains('@') == true).Name;
}
