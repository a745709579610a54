using System.Collections.Generic;
using IZ.Core.Contexts;

namespace IZ.Client;

/// <summary>What a client's own web requests to the API carry.</summary>
public static class ZQueries
{
    /// <summary>The caller's session, when there is one.</summary>
    public static Dictionary<string, string> GetHeaders(IZContext context)
    {
        var headers = new Dictionary<string, string>();
        if (context.CurrentIdentity?.SessionId is { } session)
            headers["X-Session-Id"] = session;
        return headers;
    }
}
