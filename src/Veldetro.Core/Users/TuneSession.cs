using IZ.Core.Data;
using Veldetro.Core.Users.Installs;

namespace Veldetro.Core.Users;

/// <summary>A signed-in session: its account, its tokens, and the install it runs on.</summary>
public class TuneSession : TransientObject
{
    public string Id { get; set; } = "";

    public TuneUser User { get; set; }

    /// <summary>Sent with each request.</summary>
    public string AccessToken { get; set; } = "";

    /// <summary>Renews the access token.</summary>
    public string RefreshToken { get; set; } = "";

    public UserInstall? Install { get; set; }
}
