using System.Collections.Generic;
using IZ.Core.Json;
using Serilog;

namespace IZ.Core.Analytics;

/// <summary>
/// The app's usage events. They are optional collection: recorded only while the musician allows it. Sending them on
/// to an analytics service is the host's part; here they are written to the log.
/// </summary>
public class ZAnalytics
{
    private readonly ILogger _log;

    public ZAnalytics(ILogger log)
    {
        _log = log;
    }

    public bool OptionalCollectionAllowed { get; set; }

    public void Record(string name, object parameters)
    {
        if (!OptionalCollectionAllowed) return;
        _log.Information("[EVENT] {name} {json:l}", name, ZJson.SerializeObject(parameters));
    }

    public void Search(string text) => Record("search", new Dictionary<string, string> { ["search_term"] = text });

    public void ScreenView(string screenName, string screenClass) =>
        Record("screen_view", new Dictionary<string, string> { ["screen_name"] = screenName, ["screen_class"] = screenClass });
}
