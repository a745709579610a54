namespace Veldetro.Core.Auth;

/// <summary>Completes a download sign-up: the emailed token, and the new account's name and password.</summary>
public class DownloadSignupCompletion : DownloadSignupCapability
{
    public string Username { get; set; } = "";

    public string Password { get; set; } = "";

    /// <summary>The terms version the visitor accepted.</summary>
    public string? TermsVersion { get; set; }
}
