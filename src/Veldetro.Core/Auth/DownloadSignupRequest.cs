using IZ.Core.Data;

namespace Veldetro.Core.Auth;

/// <summary>A visitor asks for a download by email: the link that completes the sign-up is emailed.</summary>
public class DownloadSignupRequest : TransientObject
{
    public string Email { get; set; } = "";

    /// <summary>Where the completed sign-up leads (the download's page).</summary>
    public string? Next { get; set; }
}
