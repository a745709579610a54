/*
 * Records the app's analytics events through the ZAnalytics base. The constructor makes the newest
 * instance the static Current, so Emit can record from anywhere without a reference, and does
 * nothing before one exists. Every CTA helper sends one "cta" event whose parameters map "step" to
 * the step name plus the helper's own keys.
 */
using System.Collections.Generic;
using IZ.Core.Analytics;
using Serilog;

namespace Veldetro.Core.Analytics;

/// <summary>The app's usage events, with the calls-to-action the app tracks; <see cref="Current"/> is the running app's.</summary>
public class TuneAnalytics : ZAnalytics {
	public TuneAnalytics(ILogger log) : base(log) {
		Current = this;
	}

	public static TuneAnalytics? Current { get; private set; }

	/// <summary>This run of the app.</summary>
	public string SessionId { get; } = System.Guid.NewGuid().ToString("N");

	public static void Emit(string name, object parameters) => Current?.Record(name, parameters);

	public void CtaSelect(string path) => Cta("select", ("path", path));

	public void CtaPromptPresented(string kind) => Cta("prompt_presented", ("kind", kind));

	public void CtaRoundCompleted(string kind) => Cta("round_completed", ("kind", kind));

	public void CtaDownloadAccepted(string pageId, string path) => Cta("download_accepted", ("page_id", pageId), ("path", path));

	/// <summary>
	/// handed_off comes from bool.ToString(), so it is "True" or "False".
	/// </summary>
	public void CtaDownloadHandoff(string pageId, bool handedOff) => Cta("download_handoff", ("page_id", pageId), ("handed_off", handedOff.ToString()));

	private void Cta(string step, params (string Key, string Value)[] values) {
		var parameters = new Dictionary<string, string> { ["step"] = step };
		// Later keys overwrite earlier ones, so a pair keyed "step" would replace the step.
		foreach (var (key, value) in values) parameters[key] = value;
		Record("cta", parameters);
	}
}
