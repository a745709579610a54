using System.Security.Claims;

namespace IZ.Core.Auth;

/// <summary>Who a request comes from: the claims of its session, and the session itself once signed in.</summary>
public class ZIdentity
{
    public ZIdentity(ClaimsPrincipal principal, object? userSession = null, string? sessionId = null)
    {
        Principal = principal;
        UserSession = userSession;
        SessionId = sessionId;
    }

    /// <summary>Nobody signed in.</summary>
    public static ZIdentity Anonymous => new(new ClaimsPrincipal(new ClaimsIdentity()));

    public ClaimsPrincipal Principal { get; }

    public object? UserSession { get; }

    public string? SessionId { get; }
}
