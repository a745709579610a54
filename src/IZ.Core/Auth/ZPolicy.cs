namespace IZ.Core.Auth;

/// <summary>Who may call an API method marked [ApiAuthorize].</summary>
public enum ZPolicy
{
    /// <summary>Anyone, signed in or not.</summary>
    None,

    /// <summary>A signed-in account.</summary>
    User,

    /// <summary>An administrator.</summary>
    Admin,
}
