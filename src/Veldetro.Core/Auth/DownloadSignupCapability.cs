using IZ.Core.Data;

namespace Veldetro.Core.Auth;

/// <summary>The token of an emailed download sign-up link.</summary>
public class DownloadSignupCapability : TransientObject
{
    public string Token { get; set; } = "";
}
